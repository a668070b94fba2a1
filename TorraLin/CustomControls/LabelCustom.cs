/*
 * Builds the caption row for one form field described by a ControlNew. Create returns a
 * StackLayout that stays empty when the control is hidden or its label is empty; otherwise the
 * StackLayout holds a grid with a new inner LabelCustom. That inner label shows the caption, an
 * optional ordinal suffix and a required marker. In debug mode, a "[i]" button in an auto-width
 * left column toggles the inner label between field details and the saved caption. Create fills
 * customControl, simpleLabel and lblText, and InfoButtonClicked reads them, so the handler depends
 * on Create having reached the label branch.
 */
using System;

using Xamarin.Forms;
using TorraLin;
using TorraLin.JsonClasses;

namespace TorraLin.CustomControls
{
	public class LabelCustom : Label
	{
        /// <summary>
        /// Stored before the visibility check, so it is set even when Create returns an empty
        /// container; the info toggle reads field_name and SectionDetails from it.
        /// </summary>
        ControlNew customControl;
        /// <summary>
        /// The label actually placed on screen; Create returns the container, never this instance,
        /// so all visible text goes through this field.
        /// </summary>
        LabelCustom simpleLabel;
        /// <summary>
        /// Kept after Create so the info toggle can put the caption back.
        /// </summary>
        FormattedString lblText;
        /// <summary>
        /// False means the caption is showing, true means the field details are showing.
        /// </summary>
        bool infoDisplayed = false;

        public Label LabelRef { get; set; }
		public string Name { get; set; }

		/// <summary>
		/// _index is zero-based and only values above zero add a number; with label "Tree", index 0
		/// gives "Tree" and index 2 gives "Tree 3".
		/// </summary>
		public StackLayout Create(ControlNew _control, int _index = 0)
		{
			StackLayout labelContainer = new StackLayout();
			try
			{
                customControl = _control;

                // Set visibility
                if (!_control.IsVisible())
                {
                    return labelContainer;
                }

                // With an empty label no controls are built, and the returned container keeps its
                // default vertical orientation with no children.
                if (_control.ConfigDetails.label != string.Empty)
                {
                    labelContainer.Orientation = StackOrientation.Horizontal;

                    ButtonCustom helpDetails = new ButtonCustom
                    {
                        HorizontalOptions = LayoutOptions.Start,
                        VerticalOptions = LayoutOptions.Start,
                        Text = "[i]",
                        FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                        FontFamily = global.fontFamilyBold,
                        TextColor = Color.White,
                        HeightRequest = 40,
                        WidthRequest = 40,
                        CornerRadius = 0,
                        BackgroundColor = global.colorOrangeTertiary,
                        Margin = new Thickness(0)
                    };

                    // Wired on every pass, but the button is placed only in debug mode, so only
                    // then can this handler run.
                    helpDetails.Clicked += InfoButtonClicked;

                    simpleLabel = new LabelCustom
                    {
                        VerticalOptions = LayoutOptions.Center,
                        Name = "lbl" + _control.ConfigDetails.field_name,
                        FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                        FontFamily = global.fontFamilyRegular,
                        TextColor = global.colorBlackText
                    };

                    lblText = new FormattedString();
                    lblText.Spans.Add(new Span { Text = _control.ConfigDetails.label + (_index > 0 ? " " + (_index + 1) : "") });

                    // Required fields get a bold blue " *" span after the caption.
                    if (_control.ConfigDetails.required)
                    {
                        lblText.Spans.Add(new Span
                        {
                            Text = " *",
                            FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                            ForegroundColor = global.colorBlueText,
                            FontAttributes = FontAttributes.Bold
                        });
                    }

                    // Hide Coded values if format is [xyz]
                    int startIndex = lblText.ToString().IndexOf("[");
                    // FormattedString.ToString joins all span texts, so the search covers the
                    // suffix and asterisk too; for "Height [HT] *", start is 7 and end is 10, and
                    // four characters are removed, leaving "Height  *".
                    int endIndex = lblText.ToString().IndexOf("]");
                    // Runs only when a "[" exists before the first "]"; a lone "]" or a "]"
                    // preceding "[" leaves the caption unchanged.
                    if (startIndex < endIndex && startIndex >= 0)
                    {
                        // The string is converted back into a single-span FormattedString, so
                        // after removal the asterisk keeps its characters but no longer has its
                        // own colour or bold.
                        lblText = (FormattedString)lblText.ToString().Remove(startIndex, endIndex + 1 - startIndex);
                    }

                    simpleLabel.FormattedText = lblText;

                    Grid gridInfo;

                    // Debug layout: an auto-width column 0 for the info button and a star column 1
                    // that gives the caption the remaining width.
                    if (global.debugMode)
                    {
                        gridInfo = new Grid
                        {
                            HorizontalOptions = LayoutOptions.FillAndExpand
                        };

                        gridInfo.RowDefinitions.Add(new RowDefinition
                        {
                            Height = new GridLength(1, GridUnitType.Star)
                        });
                        gridInfo.ColumnDefinitions.Add(new ColumnDefinition
                        {
                            Width = new GridLength(1, GridUnitType.Auto)
                        });
                        gridInfo.ColumnDefinitions.Add(new ColumnDefinition
                        {
                            Width = new GridLength(1, GridUnitType.Star)
                        });

                        gridInfo.Children.Add(simpleLabel, 1, 0);

                        if (global.debugMode)
                        {
                            gridInfo.Children.Add(helpDetails, 0, 0);
                        }
                    }
                    else
                    {
                        // Normal layout: one star column holding only the caption, so the info
                        // button is never shown.
                        gridInfo = new Grid
                        {
                            HorizontalOptions = LayoutOptions.FillAndExpand
                        };

                        gridInfo.RowDefinitions.Add(new RowDefinition
                        {
                            Height = new GridLength(1, GridUnitType.Star)
                        });
                        gridInfo.ColumnDefinitions.Add(new ColumnDefinition
                        {
                            Width = new GridLength(1, GridUnitType.Star)
                        });

                        gridInfo.Children.Add(simpleLabel, 0, 0);
                    }

                    labelContainer.Children.Add(gridInfo);
                }
			}
			catch(Exception e )
			{
				// Any failure is swallowed and the container is returned as far as it was built.
				e.ToString();
			}
			return labelContainer;
		}

        /// <summary>
        /// Each click flips between the two texts, so an even number of clicks ends on the caption.
        /// </summary>
        void InfoButtonClicked(object sender, EventArgs e)
        {
            if (!infoDisplayed)
            {
                infoDisplayed = true;
                // SectionDetails is joined through its string form, for example "height [" +
                // details + "]".
                simpleLabel.Text = customControl.ConfigDetails.field_name + " [" + customControl.SectionDetails + "]";
            }
            else
            {
                infoDisplayed = false;
                // Restores the FormattedString saved by Create, including any spans it still
                // holds.
                simpleLabel.FormattedText = lblText;
            }
        }
	}
}
