/*
 * Builds the header section for a form field from its ControlNew configuration: a title, an
 * optional description and a thin separator line, stacked vertically. Create returns the same
 * layout on every path, so callers get a padded container even when nothing is added to it.
 */
namespace TorraLin.CustomControls {
	using JsonClasses;
	using Xamarin.Forms;

	class TextCustom {
		public Label LabelRef { get; set; }
		public string Name { get; set; }

		public StackLayout Create(ControlNew _control) {

			StackLayout stackLayout = new StackLayout {
				Orientation = StackOrientation.Vertical,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Padding = new Thickness(0, 10, 0, 0)
			};

			try {
				// Hidden controls still get the padded, empty layout rather than null.
				if (!_control.IsVisible()) {
					return stackLayout;
				}

				if (_control.ConfigDetails.label != string.Empty) {

					var titleLabel = new LabelCustom {
						Name = "lbl" + _control.ConfigDetails.field_name,
						FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
						FontFamily = global.fontFamilyBold,
						TextColor = global.colorBlueText,
						Margin = new Thickness(0, 0, 0, 4)
					};

					var labelSeparator = new BoxView {
						Color = global.colorBlueText,
						HeightRequest = 1,
						HorizontalOptions = LayoutOptions.FillAndExpand,
						VerticalOptions = LayoutOptions.FillAndExpand
					};
					// label_info must have at least one entry; if it is empty, this throws and the
					// catch below returns the layout with no children.
					titleLabel.FormattedText = _control.ConfigDetails.label_info[0].field_description;
					stackLayout.Children.Add(titleLabel);

					// Only the exact lowercase strings "yellow" and "red" recolour both the title
					// and the separator; any other value keeps the blue default.
					if (_control.ConfigDetails.label_info[0].label_color == "yellow") {
						titleLabel.TextColor = global.customInvalidBackgroundColor;
						labelSeparator.Color = global.customInvalidBackgroundColor;
					} else if (_control.ConfigDetails.label_info[0].label_color == "red") {
						titleLabel.TextColor = global.customInvalidTextColor;
						labelSeparator.Color = global.customInvalidTextColor;
					}

					if (_control.HasDescriptionValue()) {
						var descriptionLabel = new Label {
							Text = _control.ConfigDetails.description,
							TextColor = global.colorPurpleText,
							FontFamily = global.fontFamilyRegular,
							FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
						};
						stackLayout.Children.Add(descriptionLabel);
					}
					// The separator is added last, so it sits under the description when there is
					// one and directly under the title otherwise.
					stackLayout.Children.Add(labelSeparator);
				}
			} catch (System.Exception) {

			}
			return stackLayout;
		}

	}
}
