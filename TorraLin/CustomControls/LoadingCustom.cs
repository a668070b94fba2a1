/*
 * Builds a full-screen dimming overlay with a message and a spinner, and shows or hides it on a
 * page. Create builds and returns a new, hidden LoadingCustom: a dark top band, a centred
 * three-column grid whose wide middle panel holds the label above the spinner, and a dark bottom
 * band. Show and Hide act on the instance they are called on, so they must be called on the object
 * Create returned. On the instance Create was called on, lblLoading, activityLoading and
 * parentPage stay null. Show also hides the page's navigation back button, and Hide turns it back
 * on only on iOS.
 */
using Xamarin.Forms;

namespace TorraLin.CustomControls
{
	public class LoadingCustom : StackLayout
    {
        public Label lblLoading { get; set; }
        public ActivityIndicator activityLoading { get; set; }
		/// <summary>
		/// On the instance Create is called on, this refers to the overlay built most recently; on
		/// the built overlay itself, it stays null.
		/// </summary>
		public LoadingCustom loadingCustom;

        /// <summary>
        /// Page whose back button Show and Hide switch off and on.
        /// </summary>
        public ContentPage parentPage;

		public LoadingCustom Create(ContentPage _parentPage)
		{
			loadingCustom = new LoadingCustom();
            loadingCustom.parentPage = _parentPage;

			loadingCustom.BackgroundColor = Color.Transparent;
			// Hidden until Show runs.
			loadingCustom.IsVisible = false;
			loadingCustom.HorizontalOptions = LayoutOptions.FillAndExpand;
			loadingCustom.VerticalOptions = LayoutOptions.FillAndExpand;
			loadingCustom.Spacing = 0;

            loadingCustom.lblLoading = new Label
            {
                Text = "",
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = global.colorBlueText,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontFamily = global.fontFamilyRegular
            };

            loadingCustom.activityLoading = new ActivityIndicator
            {
				IsRunning = false,
				VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Color = global.colorBlueText
			};

            // Top dark band; it and the bottom band both fill and expand, so they share the height
            // left around the centred grid.
            StackLayout slOverlayBackground = new StackLayout
            { 
                HorizontalOptions = LayoutOptions.FillAndExpand, 
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Black,
                Opacity = 0.7
            };

            StackLayout slMiddleBackground = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Black,
                Opacity = 0.7
            };

            // The centre panel is fully opaque so the message stays readable over the dimmed page.
            StackLayout slLoadingBackground = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Black,
                Opacity = 1,
                Children = { loadingCustom.lblLoading, loadingCustom.activityLoading },
                Padding = 10
            };

            StackLayout slBottomBackground = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Black,
                Opacity = 0.7
            };

            // The star widths below split the row 1:4:1; on a 360-unit width that gives 60, 240
            // and 60.
            var loadingGrid = new Grid
            {
                BackgroundColor = Color.Transparent,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                ColumnSpacing = 0,
                RowSpacing = 0
            };

            // An auto-height row takes its height from the message panel's label, spinner and
            // padding.
            loadingGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            loadingGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            loadingGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
            loadingGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            loadingGrid.Children.Add(slMiddleBackground, 0, 0);
            loadingGrid.Children.Add(slLoadingBackground, 1, 0);
            loadingGrid.Children.Add(slBottomBackground, 2, 0);

            StackLayout slOverlayBackground2 = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Black,
                Opacity = 0.7
            };

            // Child order sets the vertical order: top band, message row, bottom band.
            loadingCustom.Children.Add(slOverlayBackground);
            loadingCustom.Children.Add(loadingGrid);
            loadingCustom.Children.Add(slOverlayBackground2);
			
			return loadingCustom;
		}

        /// <summary>
        /// Passing false for _showActivityIndicator shows the text without a spinner.
        /// </summary>
        public void Show(string _loadingText, bool _showActivityIndicator = true)
        {
            lblLoading.Text = _loadingText;
            activityLoading.IsRunning = _showActivityIndicator;
            activityLoading.IsVisible = _showActivityIndicator;

            this.IsVisible = true;
            // The back button stays hidden while the overlay covers the page; the title on the
            // next line is attached to this overlay, not to parentPage.
            NavigationPage.SetHasBackButton(this.parentPage, false);
            NavigationPage.SetBackButtonTitle(this, "");
        }

        public void Hide()
        {
            // Text and spinner are reset, so the next Show starts from a clean state.
            lblLoading.Text = "";
            activityLoading.IsRunning = false;
            activityLoading.IsVisible = false;

            this.IsVisible = false;
            // On any platform other than "iOS" this also sets false, so the back button stays
            // hidden after Hide.
            NavigationPage.SetHasBackButton(parentPage, Device.RuntimePlatform == "iOS" ? true : false);
            NavigationPage.SetBackButtonTitle(this, "");
        }
	}
}
