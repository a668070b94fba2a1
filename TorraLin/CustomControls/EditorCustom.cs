/*
 * Builds a multi-line text field for a form and uses its text to drive the visibility of other
 * fields. Create wraps a new EditorCustom in a StackLayout with a caption label and optional
 * description, registers the names of the fields this editor controls with the parent
 * ControlListPage, and applies the editor's own conditional visibility if another control governs
 * it. Each text change clears the invalid highlight and splits the configured conditions into
 * fields to show and fields to hide. Those fields are then toggled either across the page or
 * inside the repeated collection the editor belongs to. IsValid enforces the required flag.
 */
using System;
using System.Linq;
using TorraLin.JsonClasses;
using TorraLin.Views;
using Xamarin.Forms;

namespace TorraLin.CustomControls
{

    class EditorCustom : Editor
    {
        #region Fields

        /// <summary>
        /// Create sets this to the newly built editor. The instance Create is called on supplies
        /// the TextChanged handler attached to it.
        /// </summary>
        public EditorCustom editorCustom;
        public ContentPage parentPage;
        /// <summary>
        /// Holds the caption, the editor and the description. Create returns this layout, and
        /// conditional visibility is applied to it so the whole field appears or disappears
        /// together.
        /// </summary>
        public StackLayout mainContainer;
        public int fieldCollectionIndex;

        #endregion

        #region Properties

        public string Name { get; set; }

        public ControlNew customControl { get; set; }

        public string fieldCollectionName { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Returns mainContainer, not the editor itself. A parent that is not a ControlListPage
        /// throws at the casts below, and the catch returns the container as built so far.
        /// </summary>
        public StackLayout Create(ControlNew _control, string _name = "", ContentPage _parentPage = null, string _fieldCollectionName = null, int _fieldCollectionIndex = 0)
        {
            try
            {
                editorCustom = new EditorCustom();
                editorCustom.parentPage = _parentPage;
                editorCustom.fieldCollectionName = _fieldCollectionName;
                editorCustom.fieldCollectionIndex = _fieldCollectionIndex;
                editorCustom.BackgroundColor = Color.White;
                editorCustom.TextColor = global.colorBlackText;
                editorCustom.FontFamily = global.fontFamilyRegular;
                editorCustom.mainContainer = new StackLayout { BackgroundColor = global.colorWhiteWatermark, Padding = new Thickness(10, 12, 10, 10) };

                editorCustom.mainContainer.Children.Add(new LabelCustom().Create(_control, 0));
                editorCustom.Name = _name != string.Empty ? _name : _control.ConfigDetails.field_name;

                // The handler is attached before Text is set, so assigning the default value below
                // fires it and runs ManipulateConditionals once for the initial text.
                // customControl is assigned before that assignment so the handler can read the
                // conditions.
                editorCustom.TextChanged += EditorCustom_TextChanged;

                if (editorCustom.customControl == null)
                {
                    editorCustom.customControl = _control;
                }

                editorCustom.Text = _control.HasDefaultValue() ? _control.ConfigDetails.default_value[0].value : "";

                if (_control.HasRows())
                {
                    // Height is the default label font size times the configured row count; for
                    // example, size 14 with 4 rows requests 56.
                    editorCustom.HeightRequest = Device.GetNamedSize(NamedSize.Default, typeof(Label)) * _control.settings[0].rows;
                }

                editorCustom.mainContainer.Children.Add(editorCustom);

                if (_control.HasDescriptionValue())
                {
                    Label descriptionLabel = new Label()
                    {
                        Text = _control.ConfigDetails.description,
                        TextColor = global.colorPurpleText,
                        FontFamily = global.fontFamilyRegular,
                        FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                    };

                    editorCustom.mainContainer.Children.Add(descriptionLabel);
                }
                // Adds the key of each condition entry to the page's shared list, and fields
                // created later check that list in their own Create. The same name can be added
                // more than once, which the Contains check below tolerates.
                if (_control.HasConditionalDetails())
                {
                    ((ControlListPage)_parentPage).conditionedControlList.AddRange(_control.ConditionalDetails.Select(cd => cd.Keys.First()));
                }

                // Only fields named in the page's conditioned list look up a dependee; all others
                // keep their default visibility.
                if (((ControlListPage)_parentPage).conditionedControlList.Contains(_control.ConfigDetails.field_name))
                    ShowHideFieldBasedOnDependee(editorCustom, _parentPage);
            }
            catch (Exception)
            {
                return editorCustom.mainContainer;
            }

            return editorCustom.mainContainer;
        }

        public static void ShowHideFieldBasedOnDependee(EditorCustom fieldCustom, ContentPage _parentPage)
        {
            if (_parentPage is ControlListPage)
            {
                string conditionedFieldName = fieldCustom.Name;

                // Repeated fields end with their collection index, so "notes3" at index 3 becomes
                // "notes", the name used as a key in the dependee's conditions.
                if (fieldCustom.fieldCollectionIndex > 0)
                {
                    int conditionedFieldTotalCharNumber = fieldCustom.fieldCollectionIndex.ToString().ToCharArray().Count();
                    conditionedFieldName = fieldCustom.Name.Remove(fieldCustom.Name.Length - conditionedFieldTotalCharNumber);
                }

                var fieldCustomToBeConditioned = global.IsConditionedFromMainForm(((ControlListPage)_parentPage).controlsContainer, ((ControlListPage)_parentPage).controlsList, conditionedFieldName);

                if (fieldCustomToBeConditioned != null)
                {
                    // The container starts hidden, and any matching conditional entry for this
                    // name turns it back on.
                    fieldCustom.mainContainer.IsVisible = false;

                    if (fieldCustomToBeConditioned is SwitchCustom)
                    {
                        SwitchCustom controlCustomConditioned = (SwitchCustom)fieldCustomToBeConditioned;

                        foreach (var item in controlCustomConditioned.customControl.ConditionalDetails)
                        {
                            // "0" means off and any other integer means on; non-numeric text
                            // throws out of this method uncaught.
                            bool conditionedValue = Convert.ToBoolean(Convert.ToInt32(item.FirstOrDefault().Value));

                            if (item.FirstOrDefault().Key == conditionedFieldName && controlCustomConditioned.IsToggled == conditionedValue)
                            {
                                fieldCustom.mainContainer.IsVisible = true;
                            }
                        }
                    }
                    else if (fieldCustomToBeConditioned is EntryCustom)
                    {
                        EntryCustom controlCustomConditioned = (EntryCustom)fieldCustomToBeConditioned;

                        foreach (var item in controlCustomConditioned.customControl.ConditionalDetails)
                        {
                            if (item.FirstOrDefault().Key == conditionedFieldName)
                            {
                                // Entry text is matched ignoring case, while the editor branch
                                // below requires an exact match.
                                if (controlCustomConditioned.Text.ToUpper() == item.FirstOrDefault().Value.ToUpper())
                                {
                                    fieldCustom.mainContainer.IsVisible = true;
                                }
                            }
                        }
                    }
                    else if (fieldCustomToBeConditioned is EditorCustom)
                    {
                        EditorCustom controlCustomConditioned = (EditorCustom)fieldCustomToBeConditioned;

                        foreach (var item in controlCustomConditioned.customControl.ConditionalDetails)
                        {
                            if (item.FirstOrDefault().Key == conditionedFieldName)
                            {
                                if (controlCustomConditioned.Text == item.FirstOrDefault().Value)
                                {
                                    fieldCustom.mainContainer.IsVisible = true;
                                }
                            }
                        }
                    }
                    else if (fieldCustomToBeConditioned is ComboCustom)
                    {
                        ComboCustom controlCustomConditioned = (ComboCustom)fieldCustomToBeConditioned;

                        foreach (var item in controlCustomConditioned.customControl.ConditionalDetails)
                        {
                            if (item.FirstOrDefault().Key == conditionedFieldName)
                            {
                                // A negative SelectedIndex means no selection, so no entry can
                                // match and the field stays hidden.
                                if (controlCustomConditioned.SelectedIndex >= 0 && controlCustomConditioned.tidTerms[controlCustomConditioned.SelectedIndex] == item.FirstOrDefault().Value)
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
        /// Runs on every text change, including the default value set in Create. Any change clears
        /// the invalid background color before the conditions are re-evaluated, and all exceptions
        /// are swallowed.
        /// </summary>
        public virtual void EditorCustom_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                EditorCustom editorCustom = sender as EditorCustom;

                if (editorCustom.BackgroundColor == global.customInvalidBackgroundColor)
                {
                    editorCustom.BackgroundColor = Color.White;
                }

                ManipulateConditionals(editorCustom);
            }
            catch (Exception) { }
        }


        /// <summary>
        /// Only the first key/value pair of each condition entry is used, compared exactly with the
        /// current text. A field is hidden only when none of its entries match. For example, with
        /// entries A:"yes", A:"no", B:"no" and text "yes", A is shown and B hidden, and A's
        /// non-matching entry is kept off the hide list.
        /// </summary>
        private void ManipulateConditionals(EditorCustom _editor)
        {
            try
            {
                if (_editor.customControl.HasConditionalDetails())
                {
                    var conditionedFieldsToShow = _editor.customControl.ConditionalDetails.Where(cd => cd.Values.First() == _editor.Text).Select(cd => cd.Keys.First()).ToList();
                    var conditionedFieldsToHide = _editor.customControl.ConditionalDetails.Where(cd => cd.Values.First() != _editor.Text && !conditionedFieldsToShow.Contains(cd.Keys.First())).Select(cd => cd.Keys.First()).ToList();

                    ChangeConditionalsVisibilityState(_editor, conditionedFieldsToShow, true);
                    ChangeConditionalsVisibilityState(_editor, conditionedFieldsToHide, false);
                }
            }
            catch (Exception) { }
        }

        private void ChangeConditionalsVisibilityState(EditorCustom _editor, System.Collections.Generic.List<string> _conditionedFields, bool _visibleState)
        {
            try
            {
                // Empty lists return early, so no page cast or lookup is attempted.
                if (_conditionedFields.Count() == 0)
                    return;

                ControlListPage _list = (ControlListPage)_editor.parentPage;

                // A null CollectionControlName marks a top-level field, whose target fields are
                // toggled by name across the page.
                if (_editor.customControl.CollectionControlName == null)
                    global.ChangeFieldVisibility(_list, _conditionedFields, _visibleState);
                else
                {
                    // Inside a repeated collection, targets carry the same index suffix as this
                    // editor. The collection is found by fieldCollectionName, and "notes" at index
                    // 2 is then looked up as "notes2" within that collection's container.
                    var currentCollectionMain = global.FindCustomObjectByName(_list.controlsContainer, _editor.fieldCollectionName);

                    if (currentCollectionMain != null)
                    {
                        var collectionCustom = (AutocompleteTagsCustom)currentCollectionMain;

                        foreach (var item in _conditionedFields)
                        {
                            var editorField = global.FindCustomObjectByName(collectionCustom.mainContainer, item + _editor.fieldCollectionIndex.ToString());
                            global.ShowOrHideCustomControl(editorField, _visibleState);

                        }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Fields not marked required always pass. A required field fails only on an exactly empty
        /// string, so whitespace passes; any exception while checking counts as invalid.
        /// </summary>
        public bool IsValid()
        {
            bool isValid = true;

            try
            {
                if (customControl.IsRequired())
                {
                    isValid = !(Text == string.Empty);
                }
            }
            catch (Exception)
            {
                isValid = false;
            }

            return isValid;
        }

        #endregion
    }
}
