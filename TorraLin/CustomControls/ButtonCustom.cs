/*
 * Button subclass carrying a name and a reference to another Button.
 */
using Xamarin.Forms;

namespace TorraLin.CustomControls
{
    public class ButtonCustom : Button
    {
        public Button ButtonRef { get; set; }
        public string Name { get; set; }
    }
}
