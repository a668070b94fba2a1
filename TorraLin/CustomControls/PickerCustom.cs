/*
 * Builds a section filter as a padded white-watermark container holding a new Picker. Create
 * stores that Picker in sectionPicker, so callers fill its items and read its selection through
 * that property rather than through this instance. The Picker's Title acts as the prompt until a
 * section is chosen.
 */
using Xamarin.Forms;

namespace TorraLin.CustomControls
{
    class PickerCustom : Picker
    {
        /// <summary>
        /// A separate Picker created by Create, not this PickerCustom instance; each call to Create
        /// replaces it.
        /// </summary>
        public Picker sectionPicker{ get; set; }
        public string Name { get; set; }

        public StackLayout Create()
        {
            // Padding is 10 at the sides and bottom and 12 at the top, and the top margin of 20
            // separates the filter from content above it.
            var pickerContainer = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = global.colorWhiteWatermark,
                Padding = new Thickness(10, 12, 10, 10),
                Margin = new Thickness(0, 20, 0, 0)
                
            };
            var gridInfo = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition {Width = new GridLength(1, GridUnitType.Auto)},
                    new ColumnDefinition {Width = new GridLength(1, GridUnitType.Auto)}
                },

                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            var lblHeader = new Label
            {
               Text = "Select Section",
               TextColor = Color.White,
               FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
            };

            var lblDropDownIndicator = new Label
            {
                Text = "▼",
                TextColor = Color.White,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                Margin = new Thickness(0,0,5,0)
            };

            // Title is shown as the prompt while nothing is selected.
            sectionPicker = new Picker
            {
                Title = "Filter by sections",
                BackgroundColor = Color.White,
                TextColor = global.colorBlackText,
            };
                
            
            gridInfo.Children.Add(lblHeader, 0, 0);
            gridInfo.Children.Add(lblDropDownIndicator, 1, 0);

            pickerContainer.Children.Add(sectionPicker);
            // Callers place the returned container on the page and work with sectionPicker for
            // items and selection.
            return pickerContainer;
        }
    }
}
