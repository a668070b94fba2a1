/*
 * One entry of a hierarchy: name, tid, a parent string, an integer depth and a title.
 */
namespace TorraLin.Model
{
	public class Hierarchical
	{
		public string name { get; set; }
		public string tid { get; set; }
		public string parent { get; set; }
		public int depth { get; set; }
		public string title { get; set; }
	}
}
