/*
 * Builds a form field around a slider from a ControlNew configuration. The field is a caption from
 * LabelCustom, a row holding the slider and a label with its rounded value, and an optional
 * description, all inside one white container that Create returns. Create is called on one
 * instance and builds a new SliderCustom, stored in the sliderCustom field together with its
 * container, value label, page and collection position. After building, the field's starting
 * visibility is set once through ShowHideFieldBasedOnDependee, but only when the page's
 * conditionedControlList already names this field, so a dependee that registers its targets has to
 * be created first.
 */
using System;
using System.Linq;
using TorraLin.Views;
using TorraLin.JsonClasses;
using Xamarin.Forms;

namespace TorraLin.CustomControls
{
    /// <summary>
    /// A Slider that carries the form data it was built from: name, configuration, page and, inside
    /// a field collection, the collection name and index that ShowHideFieldBasedOnDependee reads.
    /// </summary>
    class SliderCustom : Slider
    {
        /// <summary>
        /// Set by Create to the slider it builds; on the instance Create is called on, this is the
        /// way to reach the new control.
        /// </summary>
        public SliderCustom sliderCustom;
        /// <summary>
        /// Shows the slider's value as a whole number; both Create and the ValueChanged handler
        /// write it.
        /// </summary>
        public Label lblSliderValue;
        /// <summary>
        /// Outer container returned by Create; visibility changes act on it, so the caption and
        /// description hide together with the slider.
        /// </summary>
        public StackLayout mainContainer;
        public ContentPage parentPage;
        /// <summary>
        /// Position within a field collection; 0 means the field stands alone and its Name is used
        /// unchanged as the condition key.
        /// </summary>
        public int fieldCollectionIndex;

        public string Name { get; set; }
        public ControlNew customControl { get; set; }
        public string fieldCollectionName { get; set; }

        /// <summary>
        /// Range, start value and description come from the first settings and default_value
        /// entries of _control; a non-empty _name replaces the configured field name. Any exception
        /// is caught, its message is added to the container, and the container is returned either
        /// way.
        /// </summary>
        public StackLayout Create(ControlNew _control, string _name = "", ContentPage _parentPage = null, string _fieldCollectionName = null, int _fieldCollectionIndex = 0)
        {
            try
            {
                sliderCustom = new SliderCustom
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                };

                sliderCustom.parentPage = _parentPage;
                sliderCustom.fieldCollectionName = _fieldCollectionName;
                sliderCustom.fieldCollectionIndex = _fieldCollectionIndex;

                sliderCustom.mainContainer = new StackLayout
                {
                    BackgroundColor = global.colorWhiteWatermark,
                    Padding = new Thickness(10, 12, 10, 10),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                };

                sliderCustom.mainContainer.Children.Add(new LabelCustom().Create(_control, _index: 0));

                StackLayout horizontalStackLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center
                };

                sliderCustom.lblSliderValue = new Label
                {
                    TextColor = global.colorBlackText,
                    FontFamily = global.fontFamilyRegular,
                    FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.Center
                };

                // An empty _name falls back to field_name, the same name checked against
                // conditionedControlList further down.
                sliderCustom.Name = (_name != string.Empty) ? _name : _control.ConfigDetails.field_name;
                if (sliderCustom.customControl == null)
                {
                    sliderCustom.customControl = _control;
                }

                // Maximum is set before Minimum; a configured minimum above the slider's default
                // maximum would throw, and the catch below would then return a half-built
                // container that shows the error.
                if (_control.HasMaxValue())
                {
                    // Only the first settings entry is read; with no max configured the range
                    // keeps the Xamarin.Forms default of 0 to 1.
                    sliderCustom.Maximum = Convert.ToDouble(_control.ConfigDetails.settings[0].max);
                }

                if (_control.HasMinValue())
                {
                    sliderCustom.Minimum = Convert.ToDouble(_control.ConfigDetails.settings[0].min);
                }

                // Start value is the configured default, else the configured minimum, else 0.
                if (_control.HasDefaultValue())
                {
                    double sliderValue = Convert.ToDouble(_control.ConfigDetails.default_value[0].value);
                    sliderCustom.Value = sliderValue;
                    // The label reads Value back rather than sliderValue, so it shows the value
                    // after the slider has fitted it into Minimum to Maximum; the format rounds to
                    // a whole number, e.g. 7.6 shows "8".
                    sliderCustom.lblSliderValue.Text = string.Format("{0:0}", sliderCustom.Value);
                }
                else if (_control.HasMinValue())
                {
                    sliderCustom.Value = Convert.ToDouble(_control.ConfigDetails.settings[0].min);
                    sliderCustom.lblSliderValue.Text = string.Format("{0:0}", sliderCustom.Value);
                }
                else
                {
                    sliderCustom.Value = 0;
                    sliderCustom.lblSliderValue.Text = "0";
                }

                // Keeps the label in step while dragging, using the same rounding, so 42.4 shows
                // "42".
                sliderCustom.ValueChanged += (sender, e) =>
                {
                    sliderCustom.lblSliderValue.Text = string.Format("{0:0}", e.NewValue);
                };

                // The slider goes first so it fills the row, and the value label sits at its end.
                horizontalStackLayout.Children.Add(sliderCustom);
                horizontalStackLayout.Children.Add(sliderCustom.lblSliderValue);
                sliderCustom.mainContainer.Children.Add(horizontalStackLayout);

                if (_control.HasDescriptionValue())
                {
                    Label lblDescription = new Label
                    {
                        Text = _control.ConfigDetails.description,
                        TextColor = global.colorPurpleText,
                        FontFamily = global.fontFamilyRegular,
                        FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                    };
                    sliderCustom.mainContainer.Children.Add(lblDescription);
                }

                // The cast assumes the parent page is a ControlListPage; with the default null
                // page it throws and the catch returns the container, with the error, without
                // visibility rules applied.
                if (((ControlListPage)_parentPage).conditionedControlList.Contains(_control.ConfigDetails.field_name))
                {
                    // Hides the field unless its dependee's current state meets one of the
                    // conditions written for it.
                    ShowHideFieldBasedOnDependee(sliderCustom, _parentPage);
                }
            }
            catch (Exception ex)
            {
                // The field shows why it could not be built.
                sliderCustom.mainContainer.Children.Add(new Label { Text = ex.Message, TextColor = global.customInvalidTextColor });
            }

            return sliderCustom.mainContainer;
        }

        /// <summary>
        /// Takes the field's Name and removes any trailing collection index to get the name
        /// conditions use. It then asks global.IsConditionedFromMainForm for the control on the
        /// page that conditions the field, and compares that control's current state with each of
        /// its conditions for this name. The container is hidden first and turned visible when any
        /// matching condition holds, so several conditions act as an OR. A dependee of another
        /// type, or none found, leaves the field hidden.
        /// </summary>
        public static void ShowHideFieldBasedOnDependee(SliderCustom fieldCustom, ContentPage _parentPage)
        {
            if (_parentPage is ControlListPage)
            {
                string controlNameNoSuffix = fieldCustom.Name;
                // Fields inside a collection carry their index as a name suffix; e.g. Name
                // "size12" with index 12 has its last 2 characters removed, giving "size".
                if (fieldCustom.fieldCollectionIndex > 0)
                {
                    int fieldCollectionIndexNumberOfDigits = fieldCustom.fieldCollectionIndex.ToString().ToCharArray().Count();
                    controlNameNoSuffix = fieldCustom.Name.Remove(fieldCustom.Name.Length - fieldCollectionIndexNumberOfDigits);
                }

                object conditionedObject = global.IsConditionedFromMainForm(((ControlListPage)_parentPage).controlsContainer, ((ControlListPage)_parentPage).controlsList, controlNameNoSuffix);
                if (conditionedObject != null)
                {
                    fieldCustom.mainContainer.IsVisible = false;

                    if (conditionedObject is SwitchCustom)
                    {
                        SwitchCustom switchCustom = (SwitchCustom)conditionedObject;
                        // Switch conditions are read as an integer, and any non-zero number means
                        // on.
                        foreach (var cd in switchCustom.customControl.ConditionalDetails)
                        {
                            bool switchBoolValue = Convert.ToBoolean(Convert.ToInt32(cd.FirstOrDefault().Value));
                            if (cd.FirstOrDefault().Key == controlNameNoSuffix && switchCustom.IsToggled == switchBoolValue)
                            {
                                fieldCustom.mainContainer.IsVisible = true;
                            }
                        }
                    }

                    else if (conditionedObject is EntryCustom)
                    {
                        EntryCustom entryCustom = (EntryCustom)conditionedObject;
                        foreach (var cd in entryCustom.customControl.ConditionalDetails)
                        {
                            if (cd.FirstOrDefault().Key == controlNameNoSuffix)
                            {
                                // Entry text is compared ignoring letter case.
                                if (entryCustom.Text.ToUpper() == cd.FirstOrDefault().Value.ToUpper())
                                {
                                    fieldCustom.mainContainer.IsVisible = true;
                                }
                            }
                        }
                    }
                    else if (conditionedObject is EditorCustom)
                    {
                        EditorCustom editorCustom = (EditorCustom)conditionedObject;
                        foreach (var cd in editorCustom.customControl.ConditionalDetails)
                        {
                            if (cd.FirstOrDefault().Key == controlNameNoSuffix)
                            {
                                // Editor text must match exactly, case included.
                                if (editorCustom.Text == cd.FirstOrDefault().Value)
                                {
                                    fieldCustom.mainContainer.IsVisible = true;
                                }
                            }
                        }
                    }
                    else if (conditionedObject is ComboCustom)
                    {
                        ComboCustom comboCustom = (ComboCustom)conditionedObject;
                        foreach (var cd in comboCustom.customControl.ConditionalDetails)
                        {
                            if (cd.FirstOrDefault().Key == controlNameNoSuffix)
                            {
                                // Combo conditions compare the term id of the selected entry; with
                                // nothing selected none matches.
                                if (comboCustom.SelectedIndex >= 0 && comboCustom.tidTerms[comboCustom.SelectedIndex] == cd.FirstOrDefault().Value)
                                {
                                    fieldCustom.mainContainer.IsVisible = true;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // No dependee was found, so the field stays hidden.
                    fieldCustom.mainContainer.IsVisible = false;
                    return;
                }
            }
            else
            {
                // Without the list page no dependee can be looked up, so the field is hidden.
                fieldCustom.mainContainer.IsVisible = false;
            }
        }
    }
}
