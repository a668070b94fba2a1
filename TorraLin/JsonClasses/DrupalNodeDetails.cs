/*
 * A plain value and target_id string pair.
 */
using Newtonsoft.Json;

namespace TorraLin.JsonClasses
{
	public class DrupalNodeDetails
	{
		public string value { get; set; }
		public string target_id { get; set; }
	}
}
