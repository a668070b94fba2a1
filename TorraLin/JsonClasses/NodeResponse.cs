/*
 * nid and uuid value lists; NodeResponse has no access modifier, so it is internal.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace TorraLin.JsonClasses
{
	class NodeResponse
	{
		public List<NodeResponseDetails> nid { get; set; }
		public List<NodeResponseDetails> uuid { get; set; }
	}

	public class NodeResponseDetails
	{
		public string value { get; set; }
	}

}
