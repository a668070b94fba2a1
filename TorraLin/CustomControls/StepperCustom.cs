/*
 * Builds a form field around a Stepper from a ControlNew configuration: a caption from
 * LabelCustom, a row with the stepper and a label of its whole-number value, and an optional
 * description, in one container that Create returns. Create is called on one instance and builds a
 * separate StepperCustom. Unlike the slider and switch fields, it takes no page, keeps no
 * collection position and applies no conditional visibility.
 */
using System;
using Xamarin.Forms;
using TorraLin.JsonClasses;

namespace TorraLin.CustomControls
{
    /// <summary>
    /// Marked Obsolete without a message, so every use of the class compiles with a warning.
    /// </summary>
    [Obsolete]
    class StepperCustom : Stepper
    {
        /// <summary>
        /// Lives on the instance Create is called on, not on the stepper it builds; the
        /// ValueChanged handler writes to this field.
        /// </summary>
        public Label lblStepperValue;

        public Stepper StepperRef { get; set; }
        public string Name { get; set; }
        public ControlNew customControl { get; set; }

        /// <summary>
        /// Range and start value come from the first settings and default_value entries, and an
        /// empty _name uses the configured field name. Exceptions are caught and their message is
        /// appended, and the container is returned either way.
        /// </summary>
        public StackLayout Create(ControlNew _control, string _name = "")
        {
            StackLayout mainContainer = new StackLayout
            {
                BackgroundColor = global.colorWhiteWatermark,
                Padding = new Thickness(10, 12, 10, 10)
            };

            try
            {
                mainContainer.Children.Add(new LabelCustom().Create(_control, 0));

                StackLayout horizontalStackLayout = new StackLayout
                {
                    BackgroundColor = global.colorWhiteWatermark,
                    Orientation = StackOrientation.Horizontal,
                    VerticalOptions = LayoutOptions.Center
                };

                lblStepperValue = new Label
                {
                    TextColor = global.colorBlackText,
                    FontFamily = global.fontFamilyRegular,
                    FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };

                StepperCustom stepper = new StepperCustom();
                stepper.BackgroundColor = global.colorWhiteWatermark;
                stepper.Name = (_name != string.Empty) ? _name : _control.ConfigDetails.field_name;
                if (stepper.customControl == null)
                {
                    stepper.customControl = _control;
                }

                // As for the slider, Maximum is set before Minimum, so a configured minimum above
                // the default maximum of 100 fits in the configured range.
                if (_control.HasMaxValue())
                {
                    stepper.Maximum = Convert.ToDouble(_control.ConfigDetails.settings[0].max);
                }

                if (_control.HasMinValue())
                {
                    stepper.Minimum = Convert.ToDouble(_control.ConfigDetails.settings[0].min);
                }


                // Each tap changes the value by 1, matching the whole-number label.
                stepper.Increment = 1;

                // Start value is the configured default, else the configured minimum, else 0; the
                // label reads Value back so it shows the value as the stepper kept it inside its
                // range.
                if (_control.HasDefaultValue())
                {
                    double stepperValue = Convert.ToDouble(_control.ConfigDetails.default_value[0].value);
                    stepper.Value = stepperValue;
                    lblStepperValue.Text = string.Format("{0:0}", stepper.Value);
                }
                else if (_control.HasMinValue())
                {
                    stepper.Value = Convert.ToDouble(_control.ConfigDetails.settings[0].min);
                    lblStepperValue.Text = string.Format("{0:0}", stepper.Value);
                }
                else
                {
                    stepper.Value = 0;
                    lblStepperValue.Text = "0";
                }

                // Updates the label on each change, rounded to a whole number, e.g. 3.6 shows "4".
                stepper.ValueChanged += (sender, e) =>
                {
                    lblStepperValue.Text = string.Format("{0:0}", e.NewValue);
                };

                // The stepper sits to the left of its value label.
                horizontalStackLayout.Children.Add(stepper);
                horizontalStackLayout.Children.Add(lblStepperValue);

                mainContainer.Children.Add(horizontalStackLayout);

                if (_control.HasDescriptionValue())
                {
                    Label lblDescription = new Label
                    {
                        Text = _control.ConfigDetails.description,
                        TextColor = global.colorPurpleText,
                        FontFamily = global.fontFamilyRegular,
                        FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                    };
                    mainContainer.Children.Add(lblDescription);
                }
            }
            catch (Exception ex)
            {
                // The field shows why it could not be built.
                mainContainer.Children.Add(new Label { Text = ex.Message, TextColor = global.customInvalidTextColor });
            }

            return mainContainer;
        }
    }
}
