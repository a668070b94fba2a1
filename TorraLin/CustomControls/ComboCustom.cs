/*
 * Builds a dropdown form field from a control's option list and, when the options form a tree, a
 * chain of dependent child dropdowns beneath it. Create runs on one instance but builds and
 * returns a separate picker, pickerCustom. The hierarchy list stays on the building instance while
 * the child pickers hang off pickerCustom, and the shared change handler reaches both through that
 * builder. Choosing an option clears every deeper level and fills the next level with the chosen
 * option's children. It also shows or hides other fields whose conditions name the selected
 * option's tid. On creation, a field that earlier controls list as conditioned gets its starting
 * visibility from its dependee's current value.
 */
using TorraLin.JsonClasses;
using TorraLin.Model;
using TorraLin.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace TorraLin.CustomControls
{
    public class ComboCustom : Picker
    {
        /// <summary>
        /// The picker actually shown. Create fills this on the building instance and returns its
        /// mainContainer, and the change handler reads it to find the child pickers.
        /// </summary>
        public ComboCustom pickerCustom;
        public StackLayout mainContainer;
        public StackLayout childContainer;
        public ContentPage parentPage;
        public string Name { get; set; }
        /// <summary>
        /// Option tids kept parallel to Items, so tidTerms[SelectedIndex] is the tid of the chosen
        /// entry.
        /// </summary>
        public List<string> tidTerms = new List<string>();
        public ControlNew customControl { get; set; }
        public string fieldCollectionName { get; set; }
        /// <summary>
        /// Position within a field collection. A value above 0 is also the numeric suffix on Name
        /// that ShowHideFieldBasedOnDependee strips off.
        /// </summary>
        public int fieldCollectionIndex;
        /// <summary>
        /// Highest option depth, which is also how many child pickers AddChildPickers builds;
        /// depths 0 to 2 give two child pickers.
        /// </summary>
        public int numberOfCombos;
        /// <summary>
        /// Flat copy of every option with its first parent tid, filled on the building instance and
        /// searched by parent tid when a level changes.
        /// </summary>
        public List<Hierarchical> hierList = new List<Hierarchical>();
        /// <summary>
        /// One entry per depth (the first option seen at that depth), used only for the per-level
        /// titles.
        /// </summary>
        public List<Hierarchical> parentsHierList = new List<Hierarchical>();
        /// <summary>
        /// Child pickers in level order; index k holds the picker for the level below child k-1,
        /// with index 0 directly under the main picker.
        /// </summary>
        public List<ComboCustom> onlyChildPickers = new List<ComboCustom>();

        public StackLayout Create(ControlNew _control, string _name = "", ContentPage _parentPage = null, string _fieldCollectionName = null, int _fieldCollectionIndex = 0)
        {
            try
            {
                if (_control.ConfigOptions != null)
                {
                    pickerCustom = new ComboCustom()
                    {
                        parentPage = _parentPage,
                        fieldCollectionName = _fieldCollectionName,
                        fieldCollectionIndex = _fieldCollectionIndex,
                        BackgroundColor = Color.White,
                        TextColor = global.colorBlackText,
                        mainContainer = new StackLayout { BackgroundColor = global.colorWhiteWatermark, Padding = new Thickness(10, 12, 10, 10) },
                        childContainer = new StackLayout { BackgroundColor = global.colorWhiteWatermark }
                    };

                    Label labelDesc = new Label() { TextColor = global.colorBlackText, FontFamily = global.fontFamilyRegular, FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), IsVisible = false };

                    if (pickerCustom.customControl == null)
                    {
                        pickerCustom.customControl = _control;
                    }
                    // An empty _name falls back to the configured field name, which is the name
                    // conditions and visibility lookups match against.
                    pickerCustom.Name = _name != string.Empty ? _name : _control.ConfigDetails.field_name;
                    // The handler belongs to this building instance, not to pickerCustom, so
                    // inside it hierList and pickerCustom are this instance's fields.
                    pickerCustom.SelectedIndexChanged += PickerCustom_SelectedIndexChanged;

                    pickerCustom.mainContainer.Children.Add(new LabelCustom().Create(_control));
                    pickerCustom.mainContainer.Children.Add(labelDesc);
                    pickerCustom.mainContainer.Children.Add(pickerCustom);

                    if (IsHierarchicalCombo(_control.ConfigOptions))
                    {
                        CreateHierarchicalObjectsList(_control.ConfigOptions);

                        // In a tree only the top level (parent "0") goes into the main picker;
                        // deeper levels are filled one at a time as selections are made.
                        List<Hierarchical> parentTitles = hierList.Where(c => c.parent == "0").Select(c => c).ToList();

                        // The first top-level option's stripped description, when non-empty,
                        // becomes the caption above the main picker.
                        if (parentTitles.First().title.Length > 0)
                        {
                            labelDesc.Text = parentTitles.First().title;
                            labelDesc.IsVisible = true;
                        }

                        for (int i = 0; i < parentTitles.Count; i++)
                        {
                            pickerCustom.Items.Add(parentTitles[i].name);
                            pickerCustom.tidTerms.Add(parentTitles[i].tid);
                        }
                        AddChildPickers();
                    }
                    else
                    {
                        for (int i = 0; i < _control.ConfigOptions.Count; i++)
                        {
                            pickerCustom.Items.Add(_control.ConfigOptions[i].name);
                            pickerCustom.tidTerms.Add(_control.ConfigOptions[i].tid);
                        }
                    }

                    if (_control.HasDescriptionValue())
                    {
                        Label labelInstruct = new Label()
                        {
                            Text = _control.ConfigDetails.description,
                            TextColor = global.colorPurpleText,
                            FontFamily = global.fontFamilyRegular,
                            FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                        };
                        pickerCustom.mainContainer.Children.Add(labelInstruct);
                    }

                    if (_control.HasDefaultValue())
                    {
                        // Selects the option whose tid matches the first default target. Because
                        // the change handler is already attached, setting SelectedIndex also fills
                        // the first child level and applies this combo's conditionals.
                        foreach (string tid in pickerCustom.tidTerms)
                        {
                            if (tid == _control.ConfigDetails.default_value[0].target_uuid)
                            {
                                pickerCustom.SelectedIndex = pickerCustom.tidTerms.IndexOf(tid);
                            }
                        }
                    }

                    // The field names this combo controls are registered on the page so that
                    // controls created later can tell they are conditioned.
                    if (_control.HasConditionalDetails())
                    {
                        ((ControlListPage)_parentPage).conditionedControlList.AddRange(_control.ConditionalDetails.Select(cd => cd.Keys.First()));
                    }

                    // A field that an earlier control conditions starts hidden unless its
                    // dependee's current value already satisfies one of the conditions.
                    if (((ControlListPage)_parentPage).conditionedControlList.Contains(_control.ConfigDetails.field_name))
                    {
                        ShowHideFieldBasedOnDependee(pickerCustom, _parentPage);
                    }
                }
            }
            catch (Exception excp)
            {

            }
            return pickerCustom.mainContainer;
        }

        /// <summary>
        /// The field is shown only when some dependee condition for its base name matches the
        /// dependee's current value.
        /// </summary>
        public static void ShowHideFieldBasedOnDependee(ComboCustom fieldCustom, ContentPage _parentPage)
        {
            if (_parentPage is ControlListPage)
            {
                var name = fieldCustom.Name;
                //Check field collection fields
                if (fieldCustom.fieldCollectionIndex > 0)
                {
                    // Strips as many trailing characters as the index has digits: Name "size12"
                    // with index 12 gives "size".
                    var indexLength = fieldCustom.fieldCollectionIndex.ToString().ToCharArray().Count();
                    name = fieldCustom.Name.Remove(fieldCustom.Name.Length - indexLength); //Remove fields count
                }
                // Finds the main-form control whose conditions name this field; null means none
                // does.
                object dependence = global.IsConditionedFromMainForm(((ControlListPage)_parentPage).controlsContainer, ((ControlListPage)_parentPage).controlsList, name);

                if (dependence != null)
                {
                    // Hidden first, then shown if any single condition of the dependee matches, so
                    // several conditions for the same field act as an OR.
                    fieldCustom.mainContainer.IsVisible = false;
                    if (dependence is SwitchCustom)
                    {
                        SwitchCustom dependeeControl = (SwitchCustom)dependence;
                        foreach (var conditionDictionary in dependeeControl.customControl.ConditionalDetails)
                        {
                            // Switch condition values are numeric strings, with "1" meaning
                            // toggled on and "0" off; a non-numeric value throws.
                            bool value = Convert.ToBoolean(Convert.ToInt32(conditionDictionary.FirstOrDefault().Value));
                            if (conditionDictionary.FirstOrDefault().Key == name && dependeeControl.IsToggled == value)
                            {
                                fieldCustom.mainContainer.IsVisible = true;
                            }
                        }
                    }
                    else if (dependence is EntryCustom)
                    {
                        EntryCustom dependeeControl = (EntryCustom)dependence;
                        foreach (var conditionDictionary in dependeeControl.customControl.ConditionalDetails)
                        {
                            if (conditionDictionary.FirstOrDefault().Key == name)
                            {
                                // Entry matching ignores letter case; the editor branch below
                                // compares exactly.
                                if (dependeeControl.Text.ToUpper() == conditionDictionary.FirstOrDefault().Value.ToUpper())
                                {
                                    fieldCustom.mainContainer.IsVisible = true;
                                }
                            }
                        }
                    }
                    else if (dependence is EditorCustom)
                    {
                        EditorCustom dependeeControl = (EditorCustom)dependence;
                        foreach (var conditionDictionary in dependeeControl.customControl.ConditionalDetails)
                        {
                            if (conditionDictionary.FirstOrDefault().Key == name)
                            {
                                if (dependeeControl.Text == conditionDictionary.FirstOrDefault().Value)
                                {
                                    fieldCustom.mainContainer.IsVisible = true;
                                }
                            }
                        }
                    }
                    else if (dependence is ComboCustom)
                    {
                        ComboCustom dependeeControl = (ComboCustom)dependence;
                        foreach (var conditionDictionary in dependeeControl.customControl.ConditionalDetails)
                        {
                            if (conditionDictionary.FirstOrDefault().Key == name)
                            {
                                // Combo conditions compare the selected option's tid; a dependee
                                // with nothing selected matches none.
                                if (dependeeControl.SelectedIndex >= 0 && dependeeControl.tidTerms[dependeeControl.SelectedIndex] == conditionDictionary.FirstOrDefault().Value)
                                {
                                    fieldCustom.mainContainer.IsVisible = true;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // No dependee was found for the name, so the field stays hidden.
                    fieldCustom.mainContainer.IsVisible = false;
                }
            }
            else
            {
                fieldCustom.mainContainer.IsVisible = false;
            }
        }

        void PickerCustom_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // The sender is either the main picker or one of its child pickers, since all of
                // them share this handler.
                ComboCustom changedPicker = (ComboCustom)sender;
                changedPicker.BackgroundColor = Color.White;

                ManipulateConditionals(changedPicker); //Dependee manipulation

                // -1 stands for the main picker, so the loop clears from child 0 and child 0 is
                // the one refilled. A change on child k clears k+1 onward and fills child k+1.
                int currentPickerIndex = -1;
                if (changedPicker != pickerCustom)
                    currentPickerIndex = pickerCustom.onlyChildPickers.IndexOf(changedPicker);

                // Every deeper level is emptied and hidden, because its options were derived from
                // the old selection.
                for (int i = currentPickerIndex + 1; i < pickerCustom.onlyChildPickers.Count; i++)
                {
                    var clearPicker = pickerCustom.onlyChildPickers[i];
                    clearPicker.SelectedIndex = -1;
                    clearPicker.Items.Clear();
                    clearPicker.tidTerms.Clear();
                    ((StackLayout)clearPicker.Parent).IsVisible = false;
                }

                ComboCustom childPicker = pickerCustom.onlyChildPickers[currentPickerIndex + 1];

                if (childPicker != null)
                {
                    StackLayout childStack = (StackLayout)childPicker.Parent;
                    childStack.IsVisible = true;

                    // The children are the options whose first parent is the chosen tid. For
                    // example, choosing tid "12" lists every option with parent "12", and the
                    // first child's title becomes the level caption.
                    string pickerSelectedTid = changedPicker.tidTerms[changedPicker.SelectedIndex];
                    List<Hierarchical> childData = this.hierList.Where(c => c.parent == pickerSelectedTid).ToList();
                    if (childData.Count != 0)
                    {
                        for (int i = 0; i < childData.Count; i++)
                        {
                            childPicker.Items.Add(childData[i].name);
                            childPicker.tidTerms.Add(childData[i].tid);
                        }

                        ((Label)childStack.Children[0]).Text = childData[0].title;
                    }
                    else
                    {
                        // A choice with no children leaves the next level hidden.
                        childStack.IsVisible = false;
                    }
                }
            }
            catch (Exception excp)
            {

            }
        }

        public void ManipulateConditionals(ComboCustom _comboCustom)
        {
            try
            {
                if (_comboCustom.customControl.HasConditionalDetails())
                {
                    if (_comboCustom.SelectedIndex >= 0)
                    {
                        string comboId = _comboCustom.tidTerms[_comboCustom.SelectedIndex];
                        // Example: conditions {A:"5"}, {A:"7"} and {B:"7"} with tid "5" selected
                        // show A and hide B. A's "7" entry is left out of the hide list because A
                        // is already shown, so a field listed under several values stays visible
                        // when any of them matches.
                        List<string> conditionedFieldsToShow = _comboCustom.customControl.ConditionalDetails.Where(cd => cd.Values.First() == comboId).Select(cd => cd.Keys.First()).ToList();
                        List<string> conditionedFieldsToHide = _comboCustom.customControl.ConditionalDetails.Where(cd => cd.Values.First() != comboId && !conditionedFieldsToShow.Contains(cd.Keys.First())).Select(cd => cd.Keys.First()).ToList();

                        ChangeConditionalsVisibilityState(_comboCustom, conditionedFieldsToShow, true);
                        ChangeConditionalsVisibilityState(_comboCustom, conditionedFieldsToHide, false);
                    }
                    else
                    {
                        // With nothing selected, every field this combo conditions is hidden.
                        List<string> conditionedFieldsToHide = _comboCustom.customControl.ConditionalDetails.Select(cd => cd.Keys.First()).ToList();
                        ChangeConditionalsVisibilityState(_comboCustom, conditionedFieldsToHide, false);
                    }
                }
            }
            catch (Exception excp)
            {

            }
        }

        private void ChangeConditionalsVisibilityState(ComboCustom _comboCustom, List<string> _conditionedFields, bool _visibleState)
        {
            try
            {
                if (_conditionedFields.Count() == 0)
                    return;

                ControlListPage _mainPage = (ControlListPage)_comboCustom.parentPage;

                // A combo outside a field collection toggles fields by their plain names on the
                // main form.
                if (_comboCustom.customControl.CollectionControlName == null) //Main form conditions
                {
                    global.ChangeFieldVisibility(_mainPage, _conditionedFields, _visibleState);
                }
                else //Field collection conditions
                {
                    // Inside a collection, targets are looked up in that collection's container
                    // under the field name plus this row's index, so "size" with index 2 becomes
                    // "size2".
                    object collectionObj = global.FindCustomObjectByName(_mainPage.controlsContainer, _comboCustom.fieldCollectionName);
                    if (collectionObj != null)
                    {
                        AutocompleteTagsCustom collectionTag = (AutocompleteTagsCustom)collectionObj;
                        foreach (var fieldName in _conditionedFields)
                        {
                            global.ShowOrHideCustomControl(global.FindCustomObjectByName(collectionTag.mainContainer, fieldName + _comboCustom.fieldCollectionIndex.ToString()), _visibleState);
                        }
                    }
                }
            }
            catch (Exception excp)
            {

            }
        }

        public bool IsValid()
        {
            bool valid = true;
            try
            {
                // Required fields need a selection, while optional ones always pass. Any failure
                // reading the configuration, such as a missing customControl, counts as invalid.
                if (customControl.IsRequired())
                {
                    valid = this.SelectedIndex >= 0;
                }
            }
            catch (Exception excp)
            {
                valid = false;
            }
            return valid;
        }

        public bool IsHierarchicalCombo(List<OptionsValues> configOptions)
        {
            // Options whose first parent is "0" are top-level, so the list counts as a tree as
            // soon as one option has any other parent.
            List<OptionsValues> parentValues = configOptions.Where(c => c.parents[0] != "0").ToList();
            if (parentValues.Count == 0)
            {
                return false;
            }
            return true;
        }

        private void CreateHierarchicalObjectsList(List<OptionsValues> configOptions)
        {
            for (int i = 0; i < configOptions.Count; i++)
            {
                Hierarchical h = new Hierarchical();
                h.name = configOptions[i].name;
                h.tid = configOptions[i].tid;
                // Only the first parent is kept, so an option with several parents appears under
                // the first one only.
                h.parent = configOptions[i].parents.First();
                h.depth = configOptions[i].depth;
                if (configOptions[i].description__value != null)
                {
                    // Non-greedy tag stripping removes HTML markup, and line breaks become spaces
                    // so the title fits a one-line label.
                    h.title = Regex.Replace(configOptions[i].description__value, @"<.*?>", string.Empty).Replace("\n", " ").Replace("\r", " ");
                }
                else
                {
                    h.title = "";
                }
                hierList.Add(h);
            }
            // GroupBy keeps first-seen order, so parentsHierList[d] is the depth-d entry only when
            // depths first appear in ascending order.
            pickerCustom.parentsHierList = hierList.GroupBy(p => p.depth).Select(g => g.First()).ToList();
            // With top-level options at depth 0, the maximum depth equals the number of levels
            // below the main picker.
            pickerCustom.numberOfCombos = hierList.Max(c => c.depth);
            // The child container is added after the main picker, so child levels appear beneath
            // it.
            pickerCustom.mainContainer.Children.Add(pickerCustom.childContainer);
        }

        private void AddChildPickers()
        {
            for (int i = 0; i < pickerCustom.numberOfCombos; i++)
            {
                StackLayout stk = new StackLayout();

                // Level i+1's title comes from parentsHierList[i+1]. When that title is empty no
                // label is added, and the combo becomes the stack's first child.
                if (pickerCustom.parentsHierList[i + 1].title.Length > 0)
                {
                    var labelInstruct = new Label { TextColor = global.colorBlackText, FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), FontFamily = global.fontFamilyRegular };
                    stk.Children.Add(labelInstruct);
                    labelInstruct.Text = pickerCustom.parentsHierList[i + 1].title;
                }

                ComboCustom combo = new ComboCustom { BackgroundColor = Color.White, TextColor = global.colorBlackText };
                // Child pickers share the building instance's handler, which is how a selection on
                // any level cascades downward.
                combo.SelectedIndexChanged += PickerCustom_SelectedIndexChanged;

                // Each level stays hidden until a selection above it fills it.
                stk.IsVisible = false;
                stk.Children.Add(combo);
                pickerCustom.onlyChildPickers.Add(combo);
                pickerCustom.childContainer.Children.Add(stk);
            }
        }
    }
}
