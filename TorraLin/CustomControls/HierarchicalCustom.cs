/*
 * Builds a labelled cascade of pickers for a control that has a list of options, and decides
 * whether that field starts out visible. Create makes a second HierarchicalCustom, stored in
 * hierarchicalCustom, which holds one SecPickerCustom per option as its only children. It wraps
 * that instance in a container with the label above and an optional description below. The first
 * picker is filled with every option's name and tid, and the rest stay hidden until a choice is
 * made in the picker before them; ShowNextPicker then shows the next picker and fills it.
 * Conditional details are registered on the parent ControlListPage, ShowHideFieldBasedOnDependee
 * sets visibility from the value of the control this field depends on, and IsValid checks the
 * pickers when the field is required.
 */
using TorraLin.JsonClasses;
using System;
using System.Linq;
using TorraLin.Model;
using System.Collections.Generic;
using TorraLin.Views;
using Xamarin.Forms;

namespace TorraLin.CustomControls
{
    class HierarchicalCustom : StackLayout
    {
        public List<string> tidTerms = new List<string>();
        /// <summary>
        /// Inner instance built by Create; it points at itself, so the handlers and IsValid reach
        /// the same pickers whichever instance they run on.
        /// </summary>
        public HierarchicalCustom hierarchicalCustom;

        // components
        public StackLayout mainContainer;
        public string Name { get; set; }

        // parameters
        public ControlNew customControl { get; set; }

        // store parent's field name for field collection
        public string fieldCollectionName { get; set; }

        // store parent's index for field collection
        public int fieldCollectionIndex;

        // page
        public ContentPage parentPage;

        /// <summary>
        /// The conditional steps cast the parent page to ControlListPage; the field-collection name
        /// and index are stored for ShowHideFieldBasedOnDependee.
        /// </summary>
        public StackLayout Create(ControlNew _control, string _name = "", ContentPage _parentPage = null, string _fieldCollectionName = null, int _fieldCollectionIndex = 0)
        {
            try
            {
                // With no options, nothing is built.
                if (_control.ConfigOptions != null)
                {
                    this.hierarchicalCustom = new HierarchicalCustom();
                    this.hierarchicalCustom.parentPage = _parentPage;
                    this.hierarchicalCustom.fieldCollectionName = _fieldCollectionName;
                    this.hierarchicalCustom.fieldCollectionIndex = _fieldCollectionIndex;

                    this.hierarchicalCustom.BackgroundColor = Color.White;
                    this.hierarchicalCustom.mainContainer = new StackLayout
                    {
                        Padding = new Thickness(10, 12, 10, 10)
                    };

                    // add controlLabel
                    this.hierarchicalCustom.mainContainer.Children.Add(new LabelCustom().Create(_control));

                    // hierarchical field
                    if (this.hierarchicalCustom.customControl == null)
                    {
                        // The instance was just created, so this always stores _control;
                        // ShowNextPicker and IsValid read the options and the required flag from
                        // it.
                        this.hierarchicalCustom.customControl = _control;
                    }
                    // Only an empty string falls back to the field name: the default "" does, but
                    // a null name is kept as null.
                    this.hierarchicalCustom.Name = _name != string.Empty ? _name : _control.ConfigDetails.field_name;
                    // One picker is created per option, so three options give "Picker 0" to
                    // "Picker 2" with tags 0 to 2.
                    for (int i = 0; i < _control.ConfigOptions.Count; i++)
                    {
                        SecPickerCustom secPicker = new SecPickerCustom();
                        secPicker.Name = "Picker " + i.ToString();
                        secPicker.ParentName = "";
                        // Pickers are the inner instance's only children and are added in loop
                        // order, so each Tag equals its child index.
                        secPicker.Tag = i;
                        // The layout Create returns is not added to any container here; the picker
                        // itself is, at its Tag's position.
                        secPicker.Create();
                        this.hierarchicalCustom.Children.Add(secPicker);

                        if (i == 0)
                        {
                            for (int j = 0; j < _control.ConfigOptions.Count; j++)
                            {
                                // Items and tidTerms are filled in step, so selected index k maps
                                // to tidTerms[k].
                                secPicker.Items.Add(_control.ConfigOptions[j].name);
                                secPicker.tidTerms.Add(_control.ConfigOptions[j].tid);
                            }
                        }
                        else
                        {
                            // Every picker after the first starts hidden.
                            secPicker.IsVisible = false;
                        }

                        // events
                        secPicker.SelectedIndexChanged += PickerCustom_SelectedIndexChanged;
                    }

                    // add self
                    this.hierarchicalCustom.mainContainer.Children.Add(this.hierarchicalCustom);
                    // The inner instance points at itself, so IsValid finds the same state on either.
                    this.hierarchicalCustom.hierarchicalCustom = this.hierarchicalCustom;

                    // add descriptionLabel
                    if (_control.HasDescriptionValue())
                    {
                        Label descriptionLabel = new Label
                        {
                            Text = _control.ConfigDetails.description,
                            TextColor = global.colorPurpleText,
                            FontFamily = global.fontFamilyRegular,
                            FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                        };
                        this.hierarchicalCustom.mainContainer.Children.Add(descriptionLabel);
                    }

                    // add to parent's conditionedControlsList
                    if (_control.HasConditionalDetails())
                    {
                        (_parentPage as ControlListPage).conditionedControlList.AddRange(_control.ConditionalDetails.Select(cd => cd.Keys.First()));
                    }

                    // initial hide or show field
                    if ((_parentPage as ControlListPage).conditionedControlList.Contains(_control.ConfigDetails.field_name))
                    {
                        // The conditioned list holds only names registered by controls created
                        // before this one, so this field's starting visibility depends on creation
                        // order.
                        ShowHideFieldBasedOnDependee(this.hierarchicalCustom, _parentPage);
                    }
                }
            }
            catch (Exception ex)
            {
            }
            return this.hierarchicalCustom.mainContainer;
        }

        /// <summary>
        /// Hides the field's container, then shows it again if any conditional entry of the
        /// dependee control is keyed by this field and matches the dependee's current value. Fields
        /// on any page other than ControlListPage, and fields with no dependee found, stay hidden.
        /// </summary>
        public static void ShowHideFieldBasedOnDependee(HierarchicalCustom fieldCustom, ContentPage _parentPage)
        {
            // on the list page, in or outside a field collection
            if (_parentPage is ControlListPage)
            {
                // combine current field name to field collection name
                string currentFieldNameForFieldCollection = fieldCustom.Name;
                if (fieldCustom.fieldCollectionIndex > 0)
                {
                    // Counts the index's decimal digits, which are then cut from the end of Name.
                    // For example, index 12 gives 2, so "color12" becomes "color"; index 0 skips
                    // this step.
                    int fieldCollectionIndexCount = fieldCustom.fieldCollectionIndex.ToString().ToArray().Count();
                    currentFieldNameForFieldCollection = fieldCustom.Name.Remove(fieldCustom.Name.Length - fieldCollectionIndexCount, fieldCollectionIndexCount);
                }
                var resultControlInfo = global.IsConditionedFromMainForm((_parentPage as ControlListPage).controlsContainer, (_parentPage as ControlListPage).controlsList, currentFieldNameForFieldCollection);
                if (resultControlInfo != null)
                {
                    // hide control container
                    fieldCustom.mainContainer.IsVisible = false;
                    if (resultControlInfo is SwitchCustom)
                    {
                        SwitchCustom sc = (SwitchCustom)resultControlInfo;
                        foreach (var cDetails in sc.customControl.ConditionalDetails)
                        {
                            // The value is parsed as an integer, and any nonzero number means
                            // true: "1" matches a switch that is on and "0" one that is off. A
                            // non-numeric value throws.
                            bool dependeeValue = Convert.ToBoolean(Convert.ToInt32(cDetails.FirstOrDefault().Value));
                            // Entries only ever set visibility to true, so one matching entry is
                            // enough to show the field.
                            if (cDetails.FirstOrDefault().Key == currentFieldNameForFieldCollection && sc.IsToggled == dependeeValue)
                            {
                                fieldCustom.mainContainer.IsVisible = true;
                            }
                        }
                    }
                    else if (resultControlInfo is EntryCustom)
                    {
                        EntryCustom ec = (EntryCustom)resultControlInfo;
                        foreach (var cDetails in ec.customControl.ConditionalDetails)
                        {
                            if (cDetails.FirstOrDefault().Key == currentFieldNameForFieldCollection)
                            {
                                // Both sides are upper-cased, so "yes" matches "YES".
                                if (ec.Text.ToUpper() == cDetails.FirstOrDefault().Value.ToUpper())
                                {
                                    fieldCustom.mainContainer.IsVisible = true;
                                }
                            }
                        }
                    }
                    else if (resultControlInfo is EditorCustom)
                    {
                        EditorCustom ed = (EditorCustom)resultControlInfo;
                        foreach (var cDetails in ed.customControl.ConditionalDetails)
                        {
                            if (cDetails.FirstOrDefault().Key == currentFieldNameForFieldCollection)
                            {
                                // Unlike the entry case, this comparison is case-sensitive.
                                if (ed.Text == cDetails.FirstOrDefault().Value)
                                {
                                    fieldCustom.mainContainer.IsVisible = true;
                                }
                            }
                        }
                    }
                    else if (resultControlInfo is ComboCustom)
                    {
                        ComboCustom cc = (ComboCustom)resultControlInfo;
                        foreach (var cDetails in cc.customControl.ConditionalDetails)
                        {
                            if (cDetails.FirstOrDefault().Key == currentFieldNameForFieldCollection)
                            {
                                // SelectedIndex is -1 when nothing is selected, so the guard
                                // prevents indexing; the value is compared with the selected tid,
                                // not the displayed name.
                                if (cc.SelectedIndex >= 0 && cc.tidTerms[cc.SelectedIndex] == cDetails.FirstOrDefault().Value)
                                {
                                    fieldCustom.mainContainer.IsVisible = true;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Hidden when no dependee is found.
                    fieldCustom.mainContainer.IsVisible = false;
                }
            }
            else
            {
                fieldCustom.mainContainer.IsVisible = false;
            }
        }

        /// <summary>
        /// A selection in picker i reveals picker i+1. For the last picker the index runs past the
        /// children, the exception is caught, and nothing more happens.
        /// </summary>
        private void PickerCustom_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                SecPickerCustom secPicker = (SecPickerCustom)sender;
                // The next picker is found by position among the pickers using the Tag, so the
                // child order there must match the tags.
                SecPickerCustom secPickerNext = (SecPickerCustom)this.hierarchicalCustom.Children[secPicker.Tag + 1];
                ShowNextPicker(secPickerNext);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Each call fills the picker again from the options, so repeated selections add no
        /// duplicate items.
        /// </summary>
        private void ShowNextPicker(SecPickerCustom secPickerCustom)
        {
            secPickerCustom.IsVisible = true;
            secPickerCustom.Items.Clear();
            secPickerCustom.tidTerms.Clear();
            // The options are the control's full list, the same one picker 0 received, not
            // narrowed by the earlier choice.
            for (int i = 0; i < this.hierarchicalCustom.customControl.ConfigOptions.Count; i++)
            {
                // Items go to the picker itself, which is the one shown among the pickers.
                secPickerCustom.Items.Add(this.hierarchicalCustom.customControl.ConfigOptions[i].name);
                secPickerCustom.tidTerms.Add(this.hierarchicalCustom.customControl.ConfigOptions[i].tid);
            }
        }

        /// <summary>
        /// Returns true when the field isn't required. When it is required, every picker must have
        /// a selection, hidden ones included: with three pickers and two chosen, the result is
        /// false. Any exception, such as a child that isn't a SecPickerCustom, also gives false.
        /// </summary>
        public bool IsValid()
        {
            bool isValid = true;
            try
            {
                if (this.hierarchicalCustom.customControl.IsRequired())
                {
                    for (int i = 0; i < this.hierarchicalCustom.Children.Count; i++)
                    {
                        var secPicker = (SecPickerCustom)this.hierarchicalCustom.Children[i];
                        if (secPicker.SelectedIndex < 0)
                        {
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                isValid = false;
            }
            return isValid;
        }
    }
}
