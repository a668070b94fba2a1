/*
 * Builds a computed field for a form page: a labelled text entry, a "Calculate Result" button and
 * an optional description, all stacked in one container. Create is called on a factory instance;
 * it builds a fresh ComputedLocallyCustom, keeps it in entryCustom, and wires the button to the
 * factory's own click handler. The handler reads the control's default value as a formula and
 * swaps each quoted machine name for the text of the matching EntryCustom on the page. It then
 * evaluates the formula and writes the number into the field. ShowHideFieldBasedOnDependee hides
 * or shows the container based on another control's current value, and IsValid reports whether the
 * field passes its required and text-colour checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using Xamarin.Forms;

using TorraLin.Helper;
using TorraLin.JsonClasses;
using TorraLin.Views;

namespace TorraLin.CustomControls
{
    public class ComputedLocallyCustom : Entry
    {
        /// <summary>
        /// Set on the factory instance by Create; BtnCalculate_Clicked and
        /// ReplaceMachineNamesWithFieldValues read the built field through it, so Create must run
        /// before a click.
        /// </summary>
        public ComputedLocallyCustom entryCustom;

        public Entry EntryRef { get; set; }

        public string Name { get; set; }

        public ControlNew customControl { get; set; }
        /// <summary>
        /// Wraps label, entry, button and description; visibility rules hide or show this
        /// container, not only the entry.
        /// </summary>
        public StackLayout mainContainer;

        public ContentPage parentPage;

        public string fieldCollectionName { get; set; }
        /// <summary>
        /// A value above zero is appended to machine names as a suffix, so repeated collection
        /// entries resolve to their own fields; zero means no suffix.
        /// </summary>
        public int fieldCollectionIndex;

        public virtual StackLayout Create(ControlNew _control, string _name = "", ContentPage _parentPage = null, string _fieldCollectionName = null, int _fieldCollectionIndex = 0)
        {
            try
            {
                // A new instance is built and configured here, so the returned layout holds a
                // different object from the one Create was called on.
                entryCustom = new ComputedLocallyCustom();
                entryCustom.parentPage = _parentPage;

                entryCustom.fieldCollectionName = _fieldCollectionName;
                entryCustom.fieldCollectionIndex = _fieldCollectionIndex;

                entryCustom.BackgroundColor = Color.White;
                entryCustom.TextColor = global.colorBlackText;
                entryCustom.FontFamily = global.fontFamilyRegular;
                entryCustom.HorizontalOptions = LayoutOptions.FillAndExpand;
                entryCustom.Keyboard = Keyboard.Text;

                // main stacklayout configuration
                entryCustom.mainContainer = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = global.colorWhiteWatermark,
                    Padding = new Thickness(10, 12, 10, 10)
                };
                // simple way to add controls to the layout (stacklayout in this case)
                entryCustom.mainContainer.Children.Add(new LabelCustom().Create(_control, 0));

                // define entry control propertie's

                if (entryCustom.customControl == null)
                {
                    entryCustom.customControl = _control;
                }

                // An empty name falls back to the configured field_name.
                entryCustom.Name = _name != string.Empty ? _name : _control.ConfigDetails.field_name;
                // Uses the first settings entry's placeholder only when general settings exist;
                // otherwise the placeholder stays empty.
                entryCustom.Placeholder = _control.HasGeneralSettings() ? _control.settings[0].placeholder : "";

                ButtonCustom btnCalculate = new ButtonCustom
                {
                    BackgroundColor = global.colorOrangeTertiary,
                    FontFamily = global.fontFamilyRegular,
                    Text = "Calculate Result",
                    TextColor = Color.White,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    CornerRadius = 0
                };

                // The handler belongs to the factory instance, which reaches the built field
                // through entryCustom.
                btnCalculate.Clicked += BtnCalculate_Clicked;

                // add entry and button to container
                entryCustom.mainContainer.Children.Add(entryCustom);
                entryCustom.mainContainer.Children.Add(btnCalculate);

                if (_control.HasDescriptionValue())
                {
                    Label description = new Label
                    {
                        Text = _control.ConfigDetails.description,
                        TextColor = global.colorPurpleText,
                        FontFamily = global.fontFamilyRegular,
                        FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                    };

                    entryCustom.mainContainer.Children.Add(description);
                }

                // Only fields listed as conditioned on the page get their initial visibility
                // evaluated; others stay visible.
                if (((ControlListPage)_parentPage).conditionedControlList.Contains(_control.ConfigDetails.field_name))
                {
                    ShowHideFieldBasedOnDependee(entryCustom, _parentPage);
                }
            }
            catch (Exception) { }

            // Any exception above is swallowed, and whatever container was built so far is
            // returned.
            return entryCustom.mainContainer;
        }

        /// <summary>
        /// Hides the field's container, then shows it if any conditional entry on the controlling
        /// control names this field and matches that control's current value.
        /// </summary>
        public static void ShowHideFieldBasedOnDependee(ComputedLocallyCustom fieldCustom, ContentPage _parentPage)
        {
            if (_parentPage is ControlListPage)
            {
                string machineNameWithoutIndex = fieldCustom.Name;

                // Strips the collection suffix so the base machine name matches the conditional
                // rules; e.g. Name "price12" with index 12 removes 2 characters, giving "price".
                if (fieldCustom.fieldCollectionIndex > 0)
                {
                    int addition = fieldCustom.fieldCollectionIndex.ToString().ToCharArray().Count();
                    machineNameWithoutIndex = fieldCustom.Name.Remove(fieldCustom.Name.Length - addition);
                }

                // Returns the control on the main form that governs this field, or null when none
                // does.
                object mControl = global.IsConditionedFromMainForm((_parentPage as ControlListPage).controlsContainer, (_parentPage as ControlListPage).controlsList, machineNameWithoutIndex);

                if (mControl != null)
                {
                    // Hidden by default; any single matching conditional below makes it visible
                    // again.
                    fieldCustom.mainContainer.IsVisible = false;

                    if (mControl is SwitchCustom)
                    {
                        SwitchCustom switchControl = (SwitchCustom)mControl;

                        foreach (Dictionary<string, string> conditional in switchControl.customControl.ConditionalDetails)
                        {
                            // The stored value is parsed as an integer and then as a boolean, so
                            // "1" matches a toggled switch and "0" an untoggled one.
                            bool itemValue = Convert.ToBoolean(Convert.ToInt32(conditional.FirstOrDefault().Value));
                            if (conditional.FirstOrDefault().Key == machineNameWithoutIndex &&
                                switchControl.IsToggled == itemValue)
                            {
                                fieldCustom.mainContainer.IsVisible = true;
                            }
                        }
                    }
                    else if (mControl is EntryCustom)
                    {
                        EntryCustom entryControl = (EntryCustom)mControl;
                        foreach (Dictionary<string, string> conditional in entryControl.customControl.ConditionalDetails)
                        {
                            if (conditional.FirstOrDefault().Key == machineNameWithoutIndex)
                            {
                                // Entry matching ignores case by upper-casing both sides, unlike
                                // the editor comparison below, which is exact.
                                if (entryControl.Text.ToUpper() == conditional.FirstOrDefault().Value.ToUpper())
                                {
                                    fieldCustom.mainContainer.IsVisible = true;
                                }
                            }
                        }
                    }
                    else if (mControl is EditorCustom)
                    {
                        EditorCustom entryControl = (EditorCustom)mControl;
                        foreach (Dictionary<string, string> conditional in entryControl.customControl.ConditionalDetails)
                        {
                            if (conditional.FirstOrDefault().Key == machineNameWithoutIndex)
                            {
                                if (entryControl.Text == conditional.FirstOrDefault().Value)
                                {
                                    fieldCustom.mainContainer.IsVisible = true;
                                }
                            }
                        }
                    }
                    else if (mControl is ComboCustom)
                    {
                        ComboCustom comboControl = (ComboCustom)mControl;
                        foreach (Dictionary<string, string> conditional in comboControl.customControl.ConditionalDetails)
                        {
                            if (conditional.FirstOrDefault().Key == machineNameWithoutIndex)
                            {
                                // Compares the term id at the selected position, not the displayed
                                // text; no selection (index -1) never matches.
                                if (comboControl.SelectedIndex >= 0 && comboControl.tidTerms[comboControl.SelectedIndex] == conditional.FirstOrDefault().Value)
                                {
                                    fieldCustom.mainContainer.IsVisible = true;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // No governing control found, so the field stays hidden.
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

        /// <summary>
        /// Turns the formula into numbers, evaluates it and shows the result in the field; failures
        /// show an alert instead.
        /// </summary>
        public async void BtnCalculate_Clicked(object sender, EventArgs e)
        {
            try
            {
                // this is the factory instance; entryCustom is the field that displays the result.
                // here we need to get the string value of the computed field
                // checks html_message and default_value
                // (in html_message if both exists precedes)
                string vFormula = ReplaceMachineNamesWithFieldValues(entryCustom);

                // An empty formula, such as one from a control with no default value, leads to the
                // alert rather than evaluation.
                if (vFormula.Length > 0)
                {
                    StringToFormula evaluator = new StringToFormula();
                    // The returned double's default string form is written into the field.
                    Double result = evaluator.Eval(vFormula);
                    entryCustom.Text = result.ToString();
                }
                else
                {
                    await entryCustom.parentPage.DisplayAlert("Error calculating", "No valid variables were found", "OK");
                }
            }
            catch (Exception)
            {
                // A variable without its field or value cannot be calculated either.
                await this.entryCustom.parentPage.DisplayAlert("Error calculating", "No valid variables were found", "OK");
            }
        }

        /// <summary>
        /// Builds an evaluable expression from the first default value, e.g. "(\"qty\"+10)*2" with
        /// index 3 looks up the EntryCustom named "qty3"; if its text is "5" the result is
        /// "(5+10)*2".
        /// </summary>
        public string ReplaceMachineNamesWithFieldValues(ComputedLocallyCustom _entryCustom)
        {
            ControlListPage page = (ControlListPage)_entryCustom.parentPage;

            /*
            supported format for the value of the variable is
            (addition+10+15)*100
            */
            string defaultValue = _entryCustom.customControl.HasDefaultValue() ? _entryCustom.customControl.ConfigDetails.default_value[0].value : "";
            string formulaExpression = defaultValue;

            // Only names wrapped in double quotes are treated as variables; numbers and operators
            // pass through unchanged.
            MatchCollection regexMatches = Regex.Matches(defaultValue, "\"([^\"]*)\"");
            foreach (Match matchedVariable in regexMatches)
            {
                string clearVariable = matchedVariable.ToString().Replace("\"", string.Empty);

                if (entryCustom.fieldCollectionIndex > 0)
                {
                    // Adds the same collection suffix used by sibling fields so the lookup finds
                    // the field in the same repeated entry.
                    clearVariable += entryCustom.fieldCollectionIndex.ToString();
                }

                // Only EntryCustom fields are searched. If none matches, the lookup result is
                // dereferenced and the click handler says no valid variables were found.
                EntryCustom replacerControl = global.FindCustomControlByName<EntryCustom>(page.controlsContainer, clearVariable);
                // String.Replace swaps every occurrence of the quoted token, so a variable used
                // twice is replaced in one pass.
                formulaExpression = formulaExpression.Replace(matchedVariable.ToString(), replacerControl.Text);
            }

            return formulaExpression;
        }

        /// <summary>
        /// Returns false when a required field is empty, when non-empty text still has the invalid
        /// colour, or when any check throws.
        /// </summary>
        public bool IsValid()
        {
            bool result = true;

            try
            {
                if (customControl.IsRequired())
                {
                    // Required fields need non-null, non-empty text.
                    result = Text != string.Empty && Text != null;
                }

                // The invalid text colour marks text that was already flagged, so such text fails
                // even when present.
                if (Text != string.Empty && TextColor == global.customInvalidTextColor)
                {
                    result = false;
                }
            }
            catch (Exception)
            {
                // A missing customControl or any other exception counts as invalid.
                result = false;
            }

            return result;
        }
    } // ComputedLocallyCustom
} // TorraLin.CustomControls
