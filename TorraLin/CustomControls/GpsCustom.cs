/*
 * Builds a location-capture panel made of an empty map area, a Capture/Stop button, and a grid
 * with a heading, an info label and a busy indicator. Create builds a second GpsCustom, stored in
 * the gpsCustom field, places every control on it and returns its container. The click handler
 * stays on the outer instance and reaches the controls through that field. A click either cancels
 * the running search, or starts one that gets the device position, shows a map around it, looks up
 * addresses and writes the coordinates and first address into the label. The button's text serves
 * as the flag between the two modes.
 */
using TorraLin.JsonClasses;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Plugin.Geolocator;
using System.Threading;
using System.Linq;

namespace TorraLin.CustomControls
{
    public class GpsCustom : StackLayout
    {
        /// <summary>
        /// Inner instance that owns every control Create builds; the click handler reads and writes
        /// the controls through this reference, not through the outer instance's own members.
        /// </summary>
        public GpsCustom gpsCustom;
        /// <summary>
        /// Enum.GetName turns these names into the button's text, so a caption of "Capture" or
        /// "Stop" tells the handler which mode it is in.
        /// </summary>
        private enum CurrentLocationButtonText{ Stop, Capture }

        // components
        public StackLayout mainContainer;
        public StackLayout mapContainer;
        public Label lblLocationInfo { get; set; }
        public Button btnCurrentLocation { get; set; }
        public ContentPage parentPage;
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string Address { get; set; }
        public string Name { get; set; }
        public ActivityIndicator searchIndicator { get; set; }
        /// <summary>
        /// Replaced by a new source at the start of each capture, and disposed in that capture's
        /// finally block.
        /// </summary>
        public CancellationTokenSource cts { get; set; }

        // action components
        public StackLayout Create(ContentPage _parentPage = null)
        {
            // container
            mainContainer = new StackLayout();
            try
            {
                gpsCustom = new GpsCustom();
                gpsCustom.parentPage = _parentPage;

                gpsCustom.BackgroundColor = global.colorWhiteWatermark;
                gpsCustom.Padding = new Thickness(10, 12, 10, 10);

                gpsCustom.mainContainer = new StackLayout()
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = global.colorWhiteWatermark,
                    Padding = new Thickness(10, 10, 10, 10),
                };

                // mapContainer
                this.gpsCustom.mapContainer = new StackLayout()
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                };

                // button
                this.gpsCustom.btnCurrentLocation = new ButtonCustom
                {
                    BackgroundColor = global.colorOrangeTertiary,
                    FontFamily = global.fontFamilyBold,
                    Text = Enum.GetName(typeof(CurrentLocationButtonText), CurrentLocationButtonText.Capture),
                    TextColor = Color.White,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    CornerRadius = 0,
                };
                // The handler is bound to the outer instance, which is why it works through
                // this.gpsCustom.
                this.gpsCustom.btnCurrentLocation.Clicked += BtnCurrentLocation_Clicked;
                

                // indicator
                this.gpsCustom.searchIndicator = new ActivityIndicator { IsRunning = false, IsVisible = false };

                // info
                var grid = new Grid()
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    RowDefinitions =
                    {
                        new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                        new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                        new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                    },
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    }
                };
                grid.Children.Add(new Label() { Text = "GPS Information", FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), FontFamily = global.fontFamilyRegular }, 0, 0);
                this.gpsCustom.lblLocationInfo = new Label() { Text = "N/A", FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), FontFamily = global.fontFamilyRegular, TextColor = global.colorPurpleText };
                grid.Children.Add(this.gpsCustom.lblLocationInfo, 0, 1);
                // Rows from top to bottom are the heading, the info label and the indicator; the
                // indicator stays hidden until a search starts.
                grid.Children.Add(this.gpsCustom.searchIndicator, 0, 2);

                // add to mainContainer
                gpsCustom.mainContainer.Children.Add(this.gpsCustom.mapContainer);
                gpsCustom.mainContainer.Children.Add(this.gpsCustom.btnCurrentLocation);
                // The container's final order is map area, then button, then info grid.
                gpsCustom.mainContainer.Children.Add(grid);
            }
            catch (Exception exec)
            {
            }
            // The returned layout is the inner instance's container, the one the click handler
            // updates.
            return gpsCustom.mainContainer;
        }

        private async void BtnCurrentLocation_Clicked(object sender, EventArgs e)
        {
            // A Stop caption means a search is running and its source is live, so this click
            // cancels that search instead of starting a second one.
            if(this.gpsCustom.btnCurrentLocation.Text == Enum.GetName(typeof(CurrentLocationButtonText), CurrentLocationButtonText.Stop))
            {
                // When the pending request ends through this cancellation, that capture's catch
                // and finally blocks report it and reset the button.
                this.gpsCustom.cts.Cancel();
            }
            else
            {
                try
                {
                    // init
                    this.gpsCustom.lblLocationInfo.Text = "N/A";
                    // Removes the map from any earlier capture, so only one map is shown.
                    this.gpsCustom.mapContainer.Children.Clear();
                    this.gpsCustom.btnCurrentLocation.Text = Enum.GetName(typeof(CurrentLocationButtonText), CurrentLocationButtonText.Stop);
                    // A fresh source is needed each time because the previous capture disposed its
                    // own.
                    this.gpsCustom.cts = new CancellationTokenSource();
                    this.gpsCustom.searchIndicator.IsRunning = true;
                    this.gpsCustom.searchIndicator.IsVisible = true;

                    // get current location
                    var locator = CrossGeolocator.Current;
                    // Plugin.Geolocator takes this accuracy in meters.
                    locator.DesiredAccuracy = 100;
                    // A null timeout passes no time limit; the search ends only on a fix, an error
                    // or cancellation.
                    var position = await locator.GetPositionAsync(null, this.gpsCustom.cts.Token, false);
                    Position p = new Position(position.Latitude, position.Longitude);

                    // show map
                    var map = new Map(MapSpan.FromCenterAndRadius(p, Distance.FromMiles(0.3))) { IsShowingUser = true, HeightRequest = 200, WidthRequest = 200, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
                    // The map spans 0.3 miles, about 483 meters, around the fix and also marks the
                    // user's position.
                    this.gpsCustom.mapContainer.Children.Add(map);

                    // show address
                    var addresses = await new Geocoder().GetAddressesForPositionAsync(p);
                    // FirstOrDefault yields null when the geocoder finds no address, and
                    // concatenation turns that into an empty string, so the text then ends in
                    // "Address: ". For example, a fix at 1.5, 103.8 gives three lines: "Latitude:
                    // 1.5", "Longitude: 103.8" and the address. The numbers are formatted with the
                    // current culture.
                    this.gpsCustom.lblLocationInfo.Text = "Latitude: " + p.Latitude + Environment.NewLine + "Longitude: " + p.Longitude + Environment.NewLine + "Address: " + addresses.FirstOrDefault();
                }
                catch (Exception exec)
                {
                    // Any failure, including a search that ended through cancellation, replaces
                    // the info text with the exception's message; a map added before the failure
                    // stays in place.
                    this.gpsCustom.lblLocationInfo.Text = exec.Message;
                }
                finally
                {
                    // set default btnCurrentLocation's text
                    this.gpsCustom.btnCurrentLocation.Text = Enum.GetName(typeof(CurrentLocationButtonText), CurrentLocationButtonText.Capture);

                    // hide indicator
                    this.gpsCustom.searchIndicator.IsRunning = false;
                    // The finally block runs after success, error or cancellation, so the button
                    // always goes back to Capture, the indicator is hidden and this capture's
                    // source is disposed.
                    this.gpsCustom.searchIndicator.IsVisible = false;

                    // dispose
                    this.gpsCustom.cts.Dispose();
                }
            }
        }
    }
}
