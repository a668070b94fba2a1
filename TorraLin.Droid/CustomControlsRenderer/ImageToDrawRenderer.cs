/*
 * Maps each ImageToDraw element to a DrawView native control, which is built once, from the
 * element, when the renderer first receives one.
 */
using Android.Content;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using TorraLin.Classes;
using TorraLin.Droid.CustomControlsRenderer;

[assembly: ExportRenderer(typeof(ImageToDraw), typeof(ImageToDrawRenderer))]
namespace TorraLin.Droid.CustomControlsRenderer
{
    /// <summary>
    /// Shows an ImageToDraw as a DrawView, where the finger draws on the photo.
    /// </summary>
    public class ImageToDrawRenderer : ViewRenderer<ImageToDraw, DrawView>
    {
        public ImageToDrawRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<ImageToDraw> e)
        {
            base.OnElementChanged(e);

            // The Control check stops a later element change from replacing a view that already
            // exists. A null NewElement means the element is being detached, so nothing is built.
            if (Control == null && e.NewElement != null)
            {
                SetNativeControl(new DrawView(Context, e.NewElement));
            }
        }
    }
}
