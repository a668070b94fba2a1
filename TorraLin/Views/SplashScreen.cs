/*
 * Builds a full-screen loading page: the navigation bar is hidden and a splash image fills the
 * screen. Over the image, a grid holds a running activity indicator and the fixed text "Connecting
 * to server ...". Everything is built in the constructor, and nothing in this class updates the
 * label or stops the indicator.
 */
using TorraLin.Model;
using Xamarin.Forms;

namespace TorraLin.Views
{
	public class SplashScreen : ContentPage
	{
		public SplashScreen()
		{
			NavigationPage.SetHasNavigationBar(this, false);
			// Solid background behind the image, showing wherever the image does not cover the
			// page.
			BackgroundColor = Color.FromHex("#0F069F");

			var activityIndicator = new ActivityIndicator
			{
				IsRunning = true,
				IsVisible = true,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.End,
				Color = Color.White
			};

			var loadingLabel = new Label
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
				FontFamily = global.fontFamilyBold,
				TextColor = Color.White,
				HorizontalTextAlignment = TextAlignment.Center,
				Text = "Connecting to server ..."
			};

			Content = new StackLayout()
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Children =
				{
					   new AbsoluteLayout()
						{
							VerticalOptions = LayoutOptions.FillAndExpand,
							HorizontalOptions = LayoutOptions.FillAndExpand,
							Children =
							{
								{
									new StackLayout()
									{
										VerticalOptions = LayoutOptions.FillAndExpand,
										HorizontalOptions = LayoutOptions.FillAndExpand,
										Children =
											{
											   new Image()
												{
													Source = "splash.png"
												}
										    }
									},
									new Rectangle(0, 0, 1, 1),
									AbsoluteLayoutFlags.All
								},
								{
									new Grid()
									{
										VerticalOptions = LayoutOptions.FillAndExpand,
										HorizontalOptions = LayoutOptions.FillAndExpand,
										RowDefinitions =
										{
											new RowDefinition{ Height = new GridLength(9, GridUnitType.Star) },
											new RowDefinition{ Height = new GridLength(1, GridUnitType.Star) },
											new RowDefinition{ Height = new GridLength(1, GridUnitType.Star) }
										},
										ColumnDefinitions =
										{
											new ColumnDefinition{ Width = new GridLength(1, GridUnitType.Star ) }
										},
										Children =
										{
											{activityIndicator, 0, 1},
											{loadingLabel, 0, 2}
										}
									},
									new Rectangle(0, 0, 1, 1),
									AbsoluteLayoutFlags.All
								}
							}	
						}
				}
			};
		}
	}
}
