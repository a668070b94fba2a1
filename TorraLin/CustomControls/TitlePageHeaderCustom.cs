/*
 * Builds a page title bar: a single-cell grid with a fixed 80-unit row and one star-width column,
 * holding a centred, bold title label.
 */
namespace TorraLin.CustomControls {
	using Xamarin.Forms;

	class TitlePageHeaderCustom : Grid {
		public Grid Create(string titleString) {
			var grid = new Grid {
				Padding = new Thickness(20, 0, 20, 0),
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			grid.RowDefinitions.Add(new RowDefinition { Height = 80 });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

			try {
				// A null title yields the empty padded grid, so the 80-unit row height is kept
				// either way.
				if (titleString != null) {
					var titleLabel = new Label {
						Text = titleString,
						TextColor = global.colorBlueText,
						FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
						FontFamily = global.fontFamilyBold,
						HorizontalOptions = LayoutOptions.CenterAndExpand,
						VerticalOptions = LayoutOptions.CenterAndExpand
					};
					grid.Children.Add(titleLabel, 0, 0);
				}
			} catch (System.Exception) {

			}

			return grid;
		}
	}
}
