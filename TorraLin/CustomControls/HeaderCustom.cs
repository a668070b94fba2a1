/*
 * Builds a fixed-height header: a one-cell grid holding a horizontal strip with an optional
 * form-title label on the left and a logo image on the right. Exceptions during building are
 * swallowed, so a grid is returned either way.
 */
using TorraLin.Model;
using System;
using Xamarin.Forms;

namespace TorraLin.CustomControls
{
    public class HeaderCustom : Grid
    {
        /// <summary>
        /// Passing null for the form type leaves only the logo in the strip.
        /// </summary>
        public Grid Create(FormTypes _formTypeDetails)
        {
            // The single row is fixed at 80 units, so the header does not grow with its content.
            var header = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                RowDefinitions =
                {
                    new RowDefinition { Height = 80 },
                }
            };
            try
            {
                // labels
                Label lbAppTitle = new Label
                {
                    Text = "TorraLin",
                    TextColor = Color.White,
                    FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                    FontAttributes = FontAttributes.Bold,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    FontFamily = global.fontFamilyRegular
                };

                // formType title
                Label formTypeTitle = null;
                if (_formTypeDetails != null)
                {
                    // StartAndExpand on the title and EndAndExpand on the logo push the title to
                    // the strip's left edge and the logo to its right.
                    formTypeTitle = new Label
                    {
                        Text = _formTypeDetails.Title,
                        TextColor = Color.White,
                        FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                        HorizontalOptions = LayoutOptions.StartAndExpand,
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        FontFamily = global.fontFamilyRegular
                    };
                }

                // logo
                Image headerTitleImage = new Image
                {
                    Aspect = Aspect.AspectFit,
                    Source = "logoTorralinWhiteSmall.png",
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                };

                // stackLayout
                StackLayout headerContainer = new StackLayout
                {
                    BackgroundColor = global.colorWhiteWatermark,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Padding = new Thickness(20, 10, 20, 10),
                    Orientation = StackOrientation.Horizontal,
                };
                if (formTypeTitle != null)
                {
                    headerContainer.Children.Add(formTypeTitle);
                }
                // Added after the title so it sits to the right; with no title it is the strip's
                // only child.
                headerContainer.Children.Add(headerTitleImage);

                // add
                header.Children.Add(headerContainer, 0, 0);
            }
            catch (Exception ex)
            {
            }
            // If building failed partway, this grid comes back without the strip.
            return header;
        }
    }
}
