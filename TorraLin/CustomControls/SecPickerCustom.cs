/*
 * A Picker that carries a name, a parent name, a positional Tag and a tid list kept parallel to
 * Items. Create returns a separate layout holding a label and the inner pickerCustom, not this
 * picker.
 */
using Xamarin.Forms;
using System.Collections.Generic;

namespace TorraLin.CustomControls
{
    class SecPickerCustom : Picker
    {
        public string Name = "";
        public string ParentName = "";
        public int Tag;
        public List<string> tidTerms = new List<string>();
        public Label label = new Label() { FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), FontFamily = global.fontFamilyRegular, TextColor = global.colorBlueText };
        public Picker pickerCustom = new Picker();

        /// <summary>
        /// Name is copied into the label when Create runs, so it must be set first.
        /// </summary>
        public StackLayout Create()
        {
            // stackLayout
            var layout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical
            };

            // controlLabel
            label.Text = Name;
            layout.Children.Add(label);

            // picker
            layout.Children.Add(this.pickerCustom);

            return layout;
        }
    }
}
