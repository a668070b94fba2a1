using System;

using Xamarin.Forms;

namespace TorraLin.Classes
{
    /// <summary>
    /// The content to add onto the base image to get a fully complete image.
    /// Extends Image Control to allow easier modification of the content
    /// </summary>
    public class ImageToDraw : Image
    {
        /// <summary>
        /// Name of the imported object
        /// </summary>
        public string imageName { get; set; }
        /// <summary>
        /// Order within the List of Images imported -- used by Interface for UI/UX
        /// </summary>
        public int imageIndex { get; set; }
        /// <summary>
        /// String Representing path on storage for retrieving
        /// </summary>
        public string imagePath { get; set; }

        /// <summary>
        /// Holds the Current Selected Line Color in the settings
        /// </summary>
        public Color CurrentLineColor
        {
            // The cast is needed because GetValue returns object; the stored value is always a
            // Color since the property is created with typeof(Color) and a Color default.
            get { return (Color)GetValue(CurrentLineColorProperty); }
            // Going through SetValue rather than a field lets bindings and change notifications
            // see the new colour, and with the TwoWay default a bound source is updated too.
            set { SetValue(CurrentLineColorProperty, value); }
        }
        /// <summary>
        /// Holds the name for the CurrentLineColor Property Type
        /// </summary>
        public static readonly BindableProperty CurrentLineColorProperty =
            BindableProperty.Create(
                "CurrentLineColor",
                typeof(Color),
                typeof(ImageToDraw),
                Color.Default,
                BindingMode.TwoWay);

        /// <summary>
        /// Default Constructor for ImageToDraw object, descends from Image (Xamarin)
        /// </summary>
        public ImageToDraw() : base()
        {
        }
    }
}
