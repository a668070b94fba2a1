/*
 * Builds a labelled text field for a form page and lets its text drive the visibility of other
 * fields. Create makes a separate inner EntryCustom that holds all the state and wraps it with a
 * label and an optional description in a StackLayout. It records the field names its conditions
 * target on the ControlListPage and sets its own starting visibility from its parent's current
 * value. Each text change runs ManipulateConditionals, which shows or hides target fields on the
 * main form or inside the same collection copy. IsValid combines the required rule with the text
 * colour set by subclasses such as the email field, and pressing return moves focus to the next
 * field in the page's list.
 */
using System;
using Xamarin.Forms;
using TorraLin.JsonClasses;
using System.Linq;
using TorraLin.Views;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TorraLin.CustomControls
{
    public class EntryCustom : Entry
    {
        /// <summary>
        /// The entry actually shown; Create puts all field state on it rather than on the outer
        /// object.
        /// </summary>
        public EntryCustom entryCustom;
        /// <summary>
        /// Holds the label, the entry and the description. Conditional visibility is switched on
        /// this container, so the whole field hides at once.
        /// </summary>
        public StackLayout mainContainer;
        public ContentPage parentPage;
        /// <summary>
        /// Position of this copy inside a field collection, 0 on the main form. It is appended to
        /// target names to pick the fields of the same copy.
        /// </summary>
        public int fieldCollectionIndex;

        public Entry EntryRef { get; set; }
        public string Name { get; set; }
        public ControlNew customControl { get; set; }
        public string fieldCollectionName { get; set; }

        public virtual StackLayout Create(ControlNew _control, string _name = "", ContentPage _parentPage = null, string _fieldCollectionName = null, int _fieldCollectionIndex = 0)
        {
            try
            {
                this.entryCustom = new EntryCustom();
                this.entryCustom.parentPage = _parentPage;
                this.entryCustom.fieldCollectionName = _fieldCollectionName;
                this.entryCustom.fieldCollectionIndex = _fieldCollectionIndex;

                this.entryCustom.BackgroundColor = Color.White;
                this.entryCustom.TextColor = global.colorBlackText;
                this.entryCustom.FontFamily = global.fontFamilyRegular;
                this.entryCustom.HorizontalOptions = LayoutOptions.FillAndExpand;
                this.entryCustom.Keyboard = Keyboard.Text;

                StackLayout stackLayoutResult = new StackLayout();
                stackLayoutResult.HorizontalOptions = LayoutOptions.FillAndExpand;
                stackLayoutResult.BackgroundColor = global.colorWhiteWatermark;
                stackLayoutResult.Padding = new Thickness(10, 12, 10, 10);
                this.entryCustom.mainContainer = stackLayoutResult;
                // Children are added in display order, so the label sits above the entry.
                this.entryCustom.mainContainer.Children.Add(new LabelCustom().Create(_control, 0));
                // The inner entry was just created, so this always stores _control.
                if (this.entryCustom.customControl == null)
                {
                    this.entryCustom.customControl = _control;
                }
                // An empty _name falls back to the configured field name.
                this.entryCustom.Name = _name != string.Empty ? _name : _control.ConfigDetails.field_name;
                this.entryCustom.Placeholder = _control.HasGeneralSettings() ? _control.settings[0].placeholder : "";
                // The default text is set before the text-changed handler is attached, so filling
                // it does not run the conditionals. Targets take their starting state from this
                // value when they are created.
                this.entryCustom.Text = _control.HasDefaultValue() ? _control.ConfigDetails.default_value[0].value : "";
                this.entryCustom.TextChanged += EntryCustom_TextChanged;
                this.entryCustom.Completed += EntryCustom_Completed;
                #region REWORK
                // For this one field the text is replaced by the logged-in user's project leader,
                // or by empty text when none is set. The handler is attached by now, so this
                // assignment does update dependent fields.
                if (_control.ConfigDetails.field_name == "field_leaders_name")
                {
                    this.entryCustom.Text = global.loggedUser.ProjectLeader == null ? "" : global.loggedUser.ProjectLeader;
                }
                #endregion

                this.entryCustom.mainContainer.Children.Add(this.entryCustom);
                if (_control.HasDescriptionValue())
                {
                    var descriptionLabel = new Label
                    {
                        Text = _control.ConfigDetails.description,
                        TextColor = global.colorPurpleText,
                        FontFamily = global.fontFamilyRegular,
                        FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                    };
                    this.entryCustom.mainContainer.Children.Add(descriptionLabel);
                }
                // Every target named by this control's conditions is recorded on the page so those
                // fields take their starting visibility from it when they are created later. Only
                // fields created after this one see these names.
                if (_control.HasConditionalDetails())
                {
                    ((ControlListPage)_parentPage).conditionedControlList.AddRange(_control.ConditionalDetails.Select(cd => cd.Keys.First()));
                }

                if (((ControlListPage)_parentPage).conditionedControlList.Contains(_control.ConfigDetails.field_name))
                {
                    ShowHideFieldBasedOnDependee(this.entryCustom, _parentPage);
                }
            }
            catch (Exception ex)
            {
            }

            return this.entryCustom.mainContainer;
        }

        /// <summary>
        /// Hides the field first and shows it when any condition of the parent names this field and
        /// agrees with the parent's current value. A field with several trigger values is therefore
        /// shown if any one of them holds.
        /// </summary>
        public static void ShowHideFieldBasedOnDependee(EntryCustom fieldCustom, ContentPage _parentPage)
        {
            // Main-form and collection fields alike start from their parent's current value;
            // ManipulateConditionals follows its later changes.
            if (_parentPage is ControlListPage)
            {
                string name = fieldCustom.Name;
                // The trailing index digits are removed so the name matches what the parent's
                // conditions use: "field_x3" with index 3 becomes "field_x". With index 0 the name
                // is used unchanged.
                if (fieldCustom.fieldCollectionIndex > 0)
                {
                    int numberOfChars = fieldCustom.fieldCollectionIndex.ToString().ToCharArray().Count();
                    name = fieldCustom.Name.Remove(fieldCustom.Name.Length - numberOfChars);
                }
                var superParentFieldCustom = global.IsConditionedFromMainForm(((ControlListPage)_parentPage).controlsContainer, ((ControlListPage)_parentPage).controlsList, name);
                if (superParentFieldCustom != null)
                {
                    fieldCustom.mainContainer.IsVisible = false;
                    if (superParentFieldCustom is SwitchCustom)
                    {
                        var switchcustom = (SwitchCustom)superParentFieldCustom;
                        foreach (var cd in switchcustom.customControl.ConditionalDetails)
                        {
                            // Switch values are integer strings: "0" means off and any other
                            // number means on.
                            var cdValue = Convert.ToBoolean(Convert.ToInt32(cd.FirstOrDefault().Value));
                            if (cd.FirstOrDefault().Key == name && switchcustom.IsToggled == cdValue)
                            {
                                fieldCustom.mainContainer.IsVisible = true;
                            }
                        }
                    }
                    else if (superParentFieldCustom is EntryCustom)
                    {
                        var entrycustom = (EntryCustom)superParentFieldCustom;
                        foreach (var cd in entrycustom.customControl.ConditionalDetails)
                        {
                            if (cd.FirstOrDefault().Key == name)
                            {
                                // Case is ignored, as in ManipulateConditionals, so "Yes" and
                                // "yes" agree.
                                if (entrycustom.Text.ToUpper() == cd.FirstOrDefault().Value.ToUpper())
                                {
                                    fieldCustom.mainContainer.IsVisible = true;
                                }
                            }
                        }
                    }
                    else if (superParentFieldCustom is EditorCustom)
                    {
                        var editorCustom = (EditorCustom)superParentFieldCustom;
                        foreach (var cd in editorCustom.customControl.ConditionalDetails)
                        {
                            if (cd.FirstOrDefault().Key == name)
                            {
                                // Editor text is compared with case kept, unlike the entry branch.
                                if (editorCustom.Text == cd.FirstOrDefault().Value)
                                {
                                    fieldCustom.mainContainer.IsVisible = true;
                                }
                            }
                        }
                    }
                    else if (superParentFieldCustom is ComboCustom)
                    {
                        var comboCustom = (ComboCustom)superParentFieldCustom;
                        foreach (var cd in comboCustom.customControl.ConditionalDetails)
                        {
                            if (cd.FirstOrDefault().Key == name)
                            {
                                // tidTerms is indexed by the selected position. A negative
                                // SelectedIndex, meaning no selection, is tested first, so nothing
                                // matches then.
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
        /// Clears the invalid background as soon as the user edits, then re-evaluates the fields
        /// this one conditions. The sender is the inner entry that raised the event.
        /// </summary>
        public virtual void EntryCustom_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                var entryControl = sender as EntryCustom;

                if (entryControl.BackgroundColor == global.customInvalidBackgroundColor)
                {
                    entryControl.BackgroundColor = Color.White;
                }

                ManipulateConditionals(entryControl);
            }
            catch (Exception exc)
            {
            }
        }

        /// <summary>
        /// Splits the conditions into targets to show and targets to hide. Example: conditions {A:
        /// "yes"}, {A: "no"} and {B: "no"} with the text "YES" give show [A] and hide [B]. The {A:
        /// "no"} entry stays out of the hide list because A already matched, so a target with
        /// several trigger values is not hidden by the ones that failed.
        /// </summary>
        public void ManipulateConditionals(EntryCustom _entryCustom)
        {
            try
            {
                if (_entryCustom.customControl.HasConditionalDetails())
                {
                    var conditionedFieldsToShow = _entryCustom.customControl.ConditionalDetails
                            .Where(cd => cd.Values.First().ToUpper() == _entryCustom.Text.ToUpper())
                            .Select(cd => cd.Keys.First()).ToList();

                    var conditionedFieldsToHide = _entryCustom.customControl.ConditionalDetails
                        .Where(cd => cd.Values.First().ToUpper() != _entryCustom.Text.ToUpper()
                            && !conditionedFieldsToShow.Contains(cd.Keys.First()))
                            .Select(cd => cd.Keys.First()).ToList();

                    // The two lists share no names, so showing before hiding gives the same result
                    // as the reverse order.
                    ChangeConditionalsVisibilityState(_entryCustom, conditionedFieldsToShow, true);
                    ChangeConditionalsVisibilityState(_entryCustom, conditionedFieldsToHide, false);
                }
            }
            catch (Exception exc)
            {
            }
        }

        /// <summary>
        /// Applies one visibility to every named target. A control outside any collection changes
        /// fields across the whole page. A control inside a collection changes only the fields of
        /// its own copy, found in the collection's container by target name plus index; for
        /// example, "field_x" with index 2 gives "field_x2".
        /// </summary>
        private void ChangeConditionalsVisibilityState(EntryCustom _entryCustom, List<string> _conditionedFields, bool _visibleState)
        {
            try
            {
                // Nothing to change, so the page is not looked up.
                if (_conditionedFields.Count() == 0)
                {
                    return;
                }

                ControlListPage _parentPage = (ControlListPage)_entryCustom.parentPage;

                if (_entryCustom.customControl.CollectionControlName == null)
                {
                    global.ChangeFieldVisibility(_parentPage, _conditionedFields, _visibleState);
                }
                else
                {
                    var fieldCollectionObject = global.FindCustomObjectByName(_parentPage.controlsContainer, _entryCustom.fieldCollectionName);
                    // If the collection container is not found, no field changes.
                    if (fieldCollectionObject != null)
                    {
                        AutocompleteTagsCustom fieldCollection = (AutocompleteTagsCustom)fieldCollectionObject;
                        foreach (var conditionalDetail in _conditionedFields)
                        {
                            global.ShowOrHideCustomControl(global.FindCustomObjectByName(fieldCollection.mainContainer, conditionalDetail + _entryCustom.fieldCollectionIndex.ToString()), _visibleState);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
            }
        }

        /// <summary>
        /// Required fields must be non-empty, and non-empty text fails while it shows the invalid
        /// colour that a subclass sets on a bad value. Example: a required empty field fails, while
        /// an optional empty field passes even with the invalid colour, because the colour is
        /// checked only for non-empty text. An exception during the check counts as invalid.
        /// </summary>
        public bool IsValid()
        {
            bool isValid = true;
            try
            {
                if (this.customControl.IsRequired())
                {
                    isValid = this.Text != string.Empty;
                }

                if (this.Text != string.Empty)
                {
                    if (this.TextColor == global.customInvalidTextColor)
                    {
                        isValid = false;
                    }
                }
            }
            catch (Exception ex)
            {
                isValid = false;
            }

            return isValid;
        }

        /// <summary>
        /// Raised when return is pressed in the inner entry. The outer object attached this
        /// handler, so JumpToNextControl works on this.entryCustom, the entry that raised the
        /// event.
        /// </summary>
        private async void EntryCustom_Completed(object sender, EventArgs e)
        {
            await JumpToNextControl();
        }

        private async Task JumpToNextControl()
        {
            try
            {
                ControlListPage parentPage = (ControlListPage)this.entryCustom.parentPage;
                // The next field comes from the page's ordered definition list. IndexOf gives -1
                // for an unknown definition, which becomes 0, and the last field gives Count; both
                // are excluded, so focus does not move.
                var nextControlIndex = parentPage.controlsList.IndexOf(this.entryCustom.customControl) + 1;
                if (nextControlIndex > 0 && nextControlIndex < parentPage.controlsList.Count)
                {
                    var nextControl = parentPage.controlsList[nextControlIndex];
                    // Focus is dropped before the type check, so on a field followed by an
                    // unhandled type, return only removes focus.
                    this.entryCustom.Unfocus();

                    // Text areas, single-line text, email and link fields, and float or decimal
                    // numbers take focus; other types and number subtypes do not. Each is found by
                    // field name, scrolled to the centre, and focused after the scroll completes.
                    switch (nextControl.type)
                    {
                        case "string_textarea":
                            var nextEditorCustom = global.FindCustomControlByName<EditorCustom>(parentPage.controlsContainer, nextControl.ConfigDetails.field_name);
                            await parentPage.scrollPage.ScrollToAsync(nextEditorCustom, ScrollToPosition.Center, true);
                            nextEditorCustom.Focus();
                            break;
                        case "string_textfield":
                        case "email_default":
                        case "link_default":
                            var nextEntryCustom = global.FindCustomControlByName<EntryCustom>(parentPage.controlsContainer, nextControl.ConfigDetails.field_name);
                            await parentPage.scrollPage.ScrollToAsync(nextEntryCustom, ScrollToPosition.Center, true);
                            nextEntryCustom.Focus();
                            break;
                        case "number":
                            switch (nextControl.ConfigDetails.field_type)
                            {
                                case "float":
                                case "decimal":
                                    var nextNumericCustom = global.FindCustomControlByName<EntryCustom>(parentPage.controlsContainer, nextControl.ConfigDetails.field_name);
                                    await parentPage.scrollPage.ScrollToAsync(nextNumericCustom, ScrollToPosition.Center, true);
                                    nextNumericCustom.Focus();
                                    break;
                            }
                            break;
                    }
                }
            }
            catch (Exception exc)
            {
            }
        }
    }
}
