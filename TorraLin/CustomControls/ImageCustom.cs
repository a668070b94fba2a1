/*
 * Extends Image with two string fields, ImageBase64 and ImagePath, both starting empty.
 */
using TorraLin.JsonClasses;
using Xamarin.Forms;

namespace TorraLin.CustomControls
{
    public class ImageCustom : Image
    {
        public ImageCustom() { }

        public string ImageBase64 = "";
        public string ImagePath = "";
    }
}
