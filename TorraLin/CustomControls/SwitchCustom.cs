/*
 * Builds a form field around a Switch from a ControlNew configuration and drives the visibility of
 * other fields from its state. Create makes a new SwitchCustom with a caption, optional on/off
 * text, the switch and an optional description. It registers the field names its conditions target
 * in the page's conditionedControlList, and sets its own visibility from a dependee when it is
 * itself listed there. Each toggle updates the on/off text, then ManipulateConditionals and
 * ChangeConditionalsVisibilityState show the targets whose condition value matches the new state
 * and hide the others. They do this across the page, or, for a switch inside a collection, among
 * that collection's fields with the same index.
 */
using System;
using Xamarin.Forms;
using TorraLin.JsonClasses;
using System.Linq;
using TorraLin.Views;
using System.Collections.Generic;

namespace TorraLin.CustomControls
{
    /// <summary>
    /// A Switch that keeps its configuration, page, container and collection position, which the
    /// toggle handler needs to find the fields it controls.
    /// </summary>
    public class SwitchCustom : Switch
    {
        /// <summary>
        /// Set by Create to the switch it builds; the returned container belongs to that switch.
        /// </summary>
        public SwitchCustom switchCustom;

        public string Name { get; set; }
        public ControlNew customControl { get; set; }
        public ContentPage parentPage;
        public StackLayout mainContainer;

        /// <summary>
        /// Set when the configuration has on/off labels; lblOnOff is created only then.
        /// </summary>
        private bool isOnOffLabel;
        /// <summary>
        /// Start state taken from default_value; stays false when none is configured.
        /// </summary>
        private bool defaultValue;
        private Label lblOnOff;

        //Only used for fields from field collections.
        public int fieldCollectionIndex;
        public string fieldCollectionName { get; set; }

        /// <summary>
        /// The Toggled handler is attached to the new switch stored in switchCustom, not to the
        /// instance Create is called on.
        /// </summary>
        public StackLayout Create(ControlNew _control, string _name = "", ContentPage _parentPage = null, string _fieldCollectionName = null, int _fieldCollectionIndex = 0)
        {
            try
            {
                switchCustom = new SwitchCustom();
                switchCustom.parentPage = _parentPage;
                switchCustom.fieldCollectionName = _fieldCollectionName;
                switchCustom.fieldCollectionIndex = _fieldCollectionIndex;

                switchCustom.mainContainer = new StackLayout
                {
                    BackgroundColor = global.colorWhiteWatermark,
                    Padding = new Thickness(10, 12, 10, 10)
                };

                switchCustom.mainContainer.Children.Add(new LabelCustom().Create(_control, _index: 0));

                StackLayout horizontalStackLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                };

                switchCustom.Name = (_name != string.Empty) ? _name : _control.ConfigDetails.field_name;
                if (switchCustom.customControl == null)
                {
                    switchCustom.customControl = _control;
                }

                if (_control.HasOnOffLabel())
                {
                    switchCustom.isOnOffLabel = true;
                }

                if (_control.HasDefaultValue())
                {
                    // The default text is read as a 16-bit integer and any non-zero value means
                    // on, e.g. "1" gives true.
                    switchCustom.defaultValue = Convert.ToBoolean(Convert.ToInt16(_control.ConfigDetails.default_value[0].value));
                }

                if (switchCustom.isOnOffLabel)
                {
                    switchCustom.lblOnOff = new Label
                    {
                        TextColor = global.colorBlackText,
                        FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                        FontFamily = global.fontFamilyRegular,
                        VerticalOptions = LayoutOptions.Center
                    };

                    // On/off text comes from the first settings entry and matches the start state.
                    switchCustom.lblOnOff.Text = switchCustom.defaultValue ? _control.ConfigDetails.settings[0].on_label : _control.ConfigDetails.settings[0].off_label;

                    // Added before the switch, so the text sits to its left.
                    horizontalStackLayout.Children.Add(switchCustom.lblOnOff);
                }


                // Set before Toggled is subscribed, so the start state runs neither the text
                // update nor ManipulateConditionals; targets are not shown or hidden for it here.
                switchCustom.IsToggled = switchCustom.defaultValue;

                switchCustom.Toggled += SwitchCustom_Toggled;

                horizontalStackLayout.Children.Add(switchCustom);

                switchCustom.mainContainer.Children.Add(horizontalStackLayout);

                if (_control.HasDescriptionValue())
                {
                    Label lblDescription = new Label
                    {
                        Text = _control.ConfigDetails.description,
                        TextColor = global.colorPurpleText,
                        FontFamily = global.fontFamilyRegular,
                        FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                    };
                    switchCustom.mainContainer.Children.Add(lblDescription);
                }

                // Registers each field this switch conditions by the first key of every condition;
                // fields built later check this list to set their own starting visibility.
                if (_control.HasConditionalDetails())
                {
                    ((ControlListPage)_parentPage).conditionedControlList.AddRange(_control.ConditionalDetails.Select(cd => cd.Keys.First()));
                }

                // With no ControlListPage the cast or member access throws here, after the field
                // is built, and the catch returns the full container without visibility applied.
                if (((ControlListPage)_parentPage).conditionedControlList.Contains(_control.ConfigDetails.field_name))
                {
                    ShowHideFieldBasedOnDependee(switchCustom, _parentPage);
                }
            }
            catch (Exception ex) { }
            return switchCustom.mainContainer;
        }

        /// <summary>
        /// sender is the switch raising the event, so the work is done on the instance that was
        /// toggled; the text comes from settings[0] as in Create.
        /// </summary>
        private void SwitchCustom_Toggled(object sender, ToggledEventArgs e)
        {
            SwitchCustom sc = sender as SwitchCustom;

            if (sc.isOnOffLabel)
            {
                sc.lblOnOff.Text = e.Value ? sc.customControl.ConfigDetails.settings[0].on_label : sc.customControl.ConfigDetails.settings[0].off_label;
            }
            ManipulateConditionals(sc);
        }

        /// <summary>
        /// Applies the same rules as the slider's version: strip the collection index from Name,
        /// find the dependee, hide the field, then show it when any condition for this name holds
        /// against the dependee's current state.
        /// </summary>
        public static void ShowHideFieldBasedOnDependee(SwitchCustom fieldCustom, ContentPage _parentPage)
        {
            if (_parentPage is ControlListPage)
            {
                string controlNameNoSuffix = fieldCustom.Name;
                // e.g. Name "flag3" with index 3 drops one trailing character, giving "flag".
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
                        foreach (var cd in switchCustom.customControl.ConditionalDetails)
                        {
                            bool switchBoolValue = Convert.ToBoolean(Convert.ToInt32(cd.FirstOrDefault().Value));
                            // The switch dependee must be in the state the condition names, any
                            // non-zero number meaning on.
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
                                // A combo with nothing selected has SelectedIndex -1, so the check
                                // keeps tidTerms from being read out of range; otherwise the
                                // selected entry's term id must equal the condition value.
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
                    fieldCustom.mainContainer.IsVisible = false;
                    return;
                }
            }
            else
            {
                fieldCustom.mainContainer.IsVisible = false;
            }
        }

        /// <summary>
        /// Runs on each toggle. Each condition is one key/value pair: the target field name and the
        /// switch state that shows it, "1" for on and "0" for off.
        /// </summary>
        private void ManipulateConditionals(SwitchCustom _switchCustom)
        {
            try
            {
                if (_switchCustom.customControl.HasConditionalDetails())
                {
                    // Convert.ToInt32 on a bool gives 1 or 0, so on becomes "1" for comparison
                    // with condition values.
                    string switchStringValue = Convert.ToInt32(_switchCustom.IsToggled).ToString();

                    //Get the conditions that match the switch's current enabled/disabled value
                    List<string> conditionedFieldsToShow = _switchCustom.customControl.ConditionalDetails
                                                                                   .Where(cd => cd.Values.First() == switchStringValue)
                                                                                   .Select(cd => cd.Keys.First()).ToList();

                    //Make all the others invisible, but to avoid the case where we have more than 1 condition to make visible
                    //and one is matching the other not matching we won't find any fields with the list below.
                    List<string> conditionedFieldsToHide = _switchCustom.customControl.ConditionalDetails
                                                                                   .Where(cd => cd.Values.First() != switchStringValue && conditionedFieldsToShow.Contains(cd.Keys.First()) == false)
                                                                                   .Select(cd => cd.Keys.First()).ToList();

                    // e.g. conditions {A:"1"}, {A:"0"}, {B:"0"} with the switch on: A is shown and
                    // only B is hidden, since A already has a matching condition.
                    ChangeConditionalsVisibilityState(_switchCustom, conditionedFieldsToShow, true);
                    ChangeConditionalsVisibilityState(_switchCustom, conditionedFieldsToHide, false);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// An empty list does nothing. A switch outside a collection passes the names to
        /// global.ChangeFieldVisibility for the whole page. A switch inside one finds the
        /// AutocompleteTagsCustom named by fieldCollectionName and changes each target within it,
        /// named with this switch's index appended.
        /// </summary>
        private void ChangeConditionalsVisibilityState(SwitchCustom _switchCustom, List<string> _conditionedFields, bool _visibleState)
        {
            try
            {
                if (_conditionedFields.Count() == 0)
                    return;

                ControlListPage page = (ControlListPage)_switchCustom.parentPage;

                // CollectionControlName tells whether the switch belongs to a field collection.
                if (_switchCustom.customControl.CollectionControlName == null)
                {
                    global.ChangeFieldVisibility(page, _conditionedFields, _visibleState);
                }
                else
                {
                    object autocompleteObject = global.FindCustomObjectByName(page.controlsContainer, _switchCustom.fieldCollectionName);
                    if (autocompleteObject != null)
                    {
                        // The cast expects the found object to be an AutocompleteTagsCustom; any
                        // other type throws and is caught before any target changes.
                        AutocompleteTagsCustom autocompleteTags = (AutocompleteTagsCustom)autocompleteObject;
                        foreach (string conditionedFieldName in _conditionedFields)
                        {
                            // Targets are looked up by name plus index, e.g. "size" with index 2
                            // becomes "size2", so only fields carrying the same index change.
                            global.ShowOrHideCustomControl(global.FindCustomObjectByName(autocompleteTags.mainContainer, conditionedFieldName + _switchCustom.fieldCollectionIndex.ToString()), _visibleState);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
    }
}
