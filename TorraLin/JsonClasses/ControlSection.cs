/*
 * A StackLayout that also carries a sectionName string.
 */
using Xamarin.Forms;

namespace TorraLin.JsonClasses
{
	public class ControlSection : StackLayout
	{
		public string sectionName { get; set; }
		public ControlSection()
		{

		}
	}
}
