/*
 * Provides a customer-number entry that looks up a node by the typed number and shows that
 * record's fields beneath it. The instance whose Create is called builds a second instance as the
 * visible entry and wires its own handlers to it. Those handlers then run on the creating
 * instance, using its indicator, its request flag and its control list, while writing results into
 * the built entry's container. When the entry completes or loses focus, SearchForCustomer fetches
 * the node and checks its bundle type. It then loads that type's form controls and renders a label
 * and value for each text or select field. ShowHideFieldBasedOnDependee sets the initial
 * visibility of dependent fields, and IsValid reports whether a required lookup produced results.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;
using TorraLin.JsonClasses;
using TorraLin.Views;
using System.Text;

namespace TorraLin.CustomControls
{
    public class AutocompleteCustom : Entry
    {
        /// <summary>
        /// The entry built by Create; handlers on the creating instance read its text and write
        /// results into its containers.
        /// </summary>
        public AutocompleteCustom autocompleteCustom;
        /// <summary>
        /// Set while a lookup is running, so a Completed or Unfocused event that fires during the
        /// awaits is ignored rather than starting a second lookup.
        /// </summary>
        bool requestStarted;
        /// <summary>
        /// The form controls of the matched bundle type, refilled on each successful lookup and
        /// read when the result labels are built.
        /// </summary>
        List<ControlNew> autocompleteControls;
        /// <summary>
        /// Holds the lookup output, either the field labels or a single "No results." label;
        /// IsValid counts its children.
        /// </summary>
        StackLayout autocompleteContainer;

        /// <summary>
        /// Created in the constructor and placed in the header by Create, so the spinner shown is
        /// the creating instance's own.
        /// </summary>
        ActivityIndicator searchIndicator;
        /// <summary>
        /// Root layout returned by Create; hiding it hides the whole field, including the
        /// description and the results.
        /// </summary>
        public StackLayout mainContainer;
        public ContentPage parentPage;
        /// <summary>
        /// Position of the field within a repeated collection; ShowHideFieldBasedOnDependee strips
        /// this many trailing digits from Name to get the base field name.
        /// </summary>
        public int fieldCollectionIndex = 0;

        #region Properties
        public string Name { get; set; }
        public string TargetBundleType { get; set; }
        public string CustomerName { get; set; }
        public string nodeID { get; set; }
        public ControlNew customControl { get; set; }
        public string fieldCollectionName { get; set; }
        #endregion

        /// <summary>
        /// Builds the entry and its surrounding layout: a header with the label and spinner, the
        /// entry with a search icon, an optional description, then the results container. Returns
        /// the new entry's mainContainer. Any exception is caught here and not rethrown.
        /// </summary>
        public StackLayout Create(ControlNew _control, string _name = "", ContentPage _parentPage = null, string _fieldCollectionName = null, int _fieldCollectionIndex = 0)
        {
            try
            {
                // A fresh instance is built rather than configuring this one; this instance keeps
                // the spinner and the handlers.
                autocompleteCustom = new AutocompleteCustom();
                autocompleteCustom.parentPage = _parentPage;
                autocompleteCustom.fieldCollectionName = _fieldCollectionName;
                autocompleteCustom.fieldCollectionIndex = _fieldCollectionIndex;
                autocompleteCustom.TextColor = global.colorBlackText;
                autocompleteCustom.FontFamily = global.fontFamilyRegular;
                autocompleteCustom.Placeholder = "Enter customer number";
                autocompleteCustom.PlaceholderColor = global.colorPurplePlaceholder;
                autocompleteCustom.HorizontalOptions = LayoutOptions.FillAndExpand;
                autocompleteCustom.VerticalOptions = LayoutOptions.Center;
                autocompleteCustom.BackgroundColor = Color.White;

                StackLayout upperLayer = new StackLayout
                {
                    Orientation= StackOrientation.Horizontal,
                    Children = { new LabelCustom().Create(_control, 0), searchIndicator }
                };

                StackLayout bottomLayer = new StackLayout
                {
                    Orientation= StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Spacing = 10,
                    Children = { autocompleteCustom, new Image { Source = "Search.png", Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center } }
                };

                StackLayout searchLayout = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = global.colorWhiteWatermark,
                    Padding = new Thickness(10, 12, 10, 10),
                    Children = { upperLayer, bottomLayer }
                };

                autocompleteCustom.mainContainer = new StackLayout();

                autocompleteCustom.autocompleteContainer = new StackLayout();

                if (autocompleteCustom.customControl == null)
                {
                    autocompleteCustom.customControl = _control;
                }

                // With the default empty _name, the name falls back to the configured field_name;
                // repeated fields pass a name carrying their index suffix.
                autocompleteCustom.Name = _name != string.Empty ? _name : _control.ConfigDetails.field_name;
                // SearchForCustomer compares this value with the type of the fetched node before
                // it shows any fields.
                autocompleteCustom.TargetBundleType = _control.GetTargetBundlesValue();
                // Only the first default value is used.
                autocompleteCustom.Text = _control.HasDefaultValue() ? _control.ConfigDetails.default_value[0].value : "";
                // Pressing return and losing focus both start a lookup; while one is in progress,
                // the request flag makes a second start a no-op.
                autocompleteCustom.Completed += AutocompleteCustom_Completed;
                autocompleteCustom.Unfocused += AutocompleteCustom_Completed;
                autocompleteCustom.TextChanged += AutocompleteCustom_TextChanged;
                autocompleteCustom.mainContainer.Children.Add(searchLayout);

                if (_control.HasDescriptionValue()) //Add description if had.
                {
                    Label customDescription = new Label
                    {
                        Text = _control.ConfigDetails.description,
                        TextColor = global.colorPurpleText,
                        FontFamily = global.fontFamilyRegular,
                        FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                    };
                    autocompleteCustom.mainContainer.Children.Add(customDescription);
                }

                // The results container goes last, so lookup output appears below the description.
                autocompleteCustom.mainContainer.Children.Add(autocompleteCustom.autocompleteContainer);

                //Hide control if it's a dependant one
                if ((_parentPage as ControlListPage).conditionedControlList.Contains(_control.ConfigDetails.field_name))
                {
                    // Fields that other fields depend on start with a visibility set from the
                    // current state of their dependee.
                    ShowHideFieldBasedOnDependee(autocompleteCustom, _parentPage);
                }
            }
            catch (Exception)
            {
            }

            return autocompleteCustom.mainContainer;
        }

        /// <summary>
        /// Visibility is off unless a matching condition on the dependee turns it on. With no
        /// dependee found, the field stays hidden.
        /// </summary>
        public static void ShowHideFieldBasedOnDependee(AutocompleteCustom fieldCustom, ContentPage _parentPage)
        {
            // Pages other than ControlListPage cannot supply a dependee, so the field is hidden.
            if (_parentPage is ControlListPage)
            {
                string customName = fieldCustom.Name;
                // Repeated fields carry their index at the end of Name. For example, index 12 has
                // two digits, so "field_x12" becomes "field_x" before the condition lookup.
                if (fieldCustom.fieldCollectionIndex > 0)
                {
                    int indexLength = fieldCustom.fieldCollectionIndex.ToString().ToCharArray().Count();
                    customName = fieldCustom.Name.Remove(fieldCustom.Name.Length - indexLength);
                }
                // The lookup uses the base name, so every repeated copy follows the same condition
                // on the main form.
                object dependee = global.IsConditionedFromMainForm((_parentPage as ControlListPage).controlsContainer, (_parentPage as ControlListPage).controlsList, customName);
                if (dependee != null)
                {
                    // Starts hidden; any one matching condition in the loops below shows it, and a
                    // later non-match never hides it again.
                    fieldCustom.mainContainer.IsVisible = false;
                    if (dependee is SwitchCustom) //Check when comes from Switch Label
                    {
                        SwitchCustom dependeeCustom = (SwitchCustom)dependee;
                        // Each conditional entry's first pair names a dependent field (key) and
                        // the value that shows it.
                        foreach (var value in dependeeCustom.customControl.ConditionalDetails)
                        {
                            // The condition is stored as a numeric string, so "1" maps to true and
                            // "0" to false, and is compared with the switch's toggled state.
                            bool boolCondition = Convert.ToBoolean(Convert.ToInt32(value.FirstOrDefault().Value));
                            if (value.FirstOrDefault().Key == customName && dependeeCustom.IsToggled == boolCondition)
                            {
                                fieldCustom.mainContainer.IsVisible = true;
                            }
                        }
                    }
                    else if (dependee is EntryCustom) //Check when comes from Entry
                    {
                        EntryCustom dependeeCustom = (EntryCustom)dependee;
                        foreach (var value in dependeeCustom.customControl.ConditionalDetails)
                        {
                            if (value.FirstOrDefault().Key == customName)
                            {
                                // Entry values match regardless of case, while the editor
                                // comparison below is exact.
                                if (dependeeCustom.Text.ToUpper() == value.FirstOrDefault().Value.ToUpper())
                                {
                                    fieldCustom.mainContainer.IsVisible = true;
                                }
                            }
                        }
                    }
                    else if (dependee is EditorCustom) //Check when comes from Editor
                    {
                        EditorCustom dependeeCustom = (EditorCustom)dependee;
                        foreach (var value in dependeeCustom.customControl.ConditionalDetails)
                        {
                            if (value.FirstOrDefault().Key == customName)
                            {
                                if (dependeeCustom.Text == value.FirstOrDefault().Value)
                                {
                                    fieldCustom.mainContainer.IsVisible = true;
                                }
                            }
                        }
                    }
                    else if (dependee is ComboCustom) //Check when comes from Combobox
                    {
                        ComboCustom dependeeCustom = (ComboCustom)dependee;
                        foreach (var value in dependeeCustom.customControl.ConditionalDetails)
                        {
                            if (value.FirstOrDefault().Key == customName)
                            {
                                // The combo's selected index is mapped to a term id through
                                // tidTerms; with nothing selected (index -1), the condition cannot
                                // match.
                                if (dependeeCustom.SelectedIndex >= 0 && dependeeCustom.tidTerms[dependeeCustom.SelectedIndex] == value.FirstOrDefault().Value)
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
                }
            }
            else
            {
                fieldCustom.mainContainer.IsVisible = false;
            }
        }

        /// <summary>
        /// Clears the invalid-field highlight as soon as the user edits the text; other background
        /// colors are left alone.
        /// </summary>
        void AutocompleteCustom_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                Entry view = sender as Entry;
                if (view.BackgroundColor == global.customInvalidBackgroundColor)
                {
                    view.BackgroundColor = Color.White;
                }
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// The sender is the built entry, so the text it hands on is the number typed there.
        /// </summary>
        async void AutocompleteCustom_Completed(object sender, EventArgs e)
        {
            string customerID = ((AutocompleteCustom)sender).Text;
            await SearchForCustomer(customerID);
        }

        /// <summary>
        /// Runs one lookup at a time. It clears the previous output, fetches the node, and on a
        /// match of bundle type loads the form controls and renders the record. A null result or a
        /// different type shows "No results."; an empty number leaves the container empty.
        /// </summary>
        async Task SearchForCustomer(string customerID)
        {
            if (!requestStarted)
            {
                searchIndicator.IsRunning = true;
                searchIndicator.IsVisible = true;
                requestStarted = true;
                try
                {
                    // Old results are removed before the request, so a failed or empty lookup
                    // never leaves stale fields shown.
                    autocompleteCustom.autocompleteContainer.Children.Clear();
                    if (customerID != "")
                    {
                        IDictionary<string, List<DrupalNodeDetails>> searchResult = await JsonService.GetDrupalNodeDetails(customerID);
                        string targetBundleTypeFound = "";
                        if (searchResult != null)
                        {
                            // The node's bundle type is read from the first "type" entry, and its
                            // id from the first "nid" entry, stored on the entry as nodeID.
                            targetBundleTypeFound = searchResult["type"][0].target_id;
                            autocompleteCustom.nodeID = searchResult["nid"][0].value;

                            if (autocompleteCustom.TargetBundleType == targetBundleTypeFound)
                            {
                                //Get the form of the linked content type.
                                //Get controls from the specified form.
                                //populate autoControlList with these controls.

                                autocompleteCustom.autocompleteContainer.Padding = new Thickness(0, 10, 0, 0);
                                // Controls are fetched for the bundle type of the found node,
                                // which has just been checked to equal the configured target type.
                                var getControls = await JsonService.GetContentTypeControlsNew(targetBundleTypeFound);
                                IDictionary<string, ControlNew> controlsList = JsonService.FilterAndOrderControlsNew(getControls, false);

                                // This must finish before the next call, which renders from the
                                // list it fills.
                                await PopulateAutocompleteControlList(targetBundleTypeFound, controlsList);

                                CreateAutocompleteMobileControls(searchResult);
                            }
                            else
                            {
                                autocompleteCustom.autocompleteContainer.Children.Add(new Label
                                {
                                    Text = "No results.",
                                    TextColor = global.colorBlackText,
                                    FontFamily = global.fontFamilyRegular
                                });
                            }
                        }
                        else
                        {
                            autocompleteCustom.autocompleteContainer.Children.Add(new Label
                            {
                                Text = "No results.",
                                TextColor = global.colorBlackText,
                                FontFamily = global.fontFamilyRegular
                            });
                        }
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    // The flag is cleared even after an exception, so later lookups are not
                    // blocked.
                    requestStarted = false;
                }
                searchIndicator.IsRunning = false;
                searchIndicator.IsVisible = false;
            }
        }

        /// <summary>
        /// Rebuilds the control list from scratch. Each control is resolved in turn with its config
        /// and storage and appended in dictionary order. An exception stops the loop, leaving the
        /// controls gathered so far.
        /// </summary>
        async Task PopulateAutocompleteControlList(string _formType, IDictionary<string, ControlNew> _autocompleteControls)
        {
            try
            {

                if (autocompleteControls == null)
                {
                    autocompleteControls = new List<ControlNew>();
                }

                autocompleteControls.Clear();

                foreach (var item in _autocompleteControls)
                {
                    ControlServiceNew controlService = new ControlServiceNew(item.Value);
                    ControlNew _control = await controlService.GetControlWithConfigAndStorageNew();
                    autocompleteControls.Add(_control);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Renders the fetched record against the loaded controls, in list order. Text fields add a
        /// small bold caption and a larger value; select fields add a caption and the option name.
        /// Other control types add nothing.
        /// </summary>
        void CreateAutocompleteMobileControls(IDictionary<string, List<DrupalNodeDetails>> _autocompleteTypeAndFields)
        {

            StringBuilder sb = new StringBuilder();
            try
            {

                foreach (var autocompleteControl in autocompleteControls)
                {
                    switch (autocompleteControl.type)
                    {
                        case "string_textfield":
                            autocompleteCustom.autocompleteContainer.Children.Add(
                                new Label
                                {
                                    Text = autocompleteControl.ConfigDetails.label,
                                    TextColor = global.colorPurpleText,
                                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                                    FontFamily = global.fontFamilyBold
                                });

                            // When the record has no entry under this field name, this yields a
                            // default pair with a null Value, which shows as an empty value.
                            var _fieldList = _autocompleteTypeAndFields.Where(c => c.Key == autocompleteControl.ConfigDetails.field_name).FirstOrDefault();
                            // Only the first stored value of a field is shown; an empty list gives
                            // an empty string.
                            string fieldResult = _fieldList.Value?.Count > 0 ? _fieldList.Value.FirstOrDefault().value: "";

                            autocompleteCustom.autocompleteContainer.Children.Add(
                                new Label
                                {
                                    Text = fieldResult,
                                    TextColor = global.colorBlackText,
                                    FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                                    FontFamily = global.fontFamilyRegular,
                                    Margin = new Thickness(0, 0, 0, 20)
                                });

                            sb.AppendLine(autocompleteControl.ConfigDetails.label + " - " + fieldResult);
                            // The key is null when the record lacks this field, so CustomerName is
                            // only set when field_customer_name is present.
                            if (_fieldList.Key == "field_customer_name")
                            {
                                autocompleteCustom.CustomerName = fieldResult;
                            }
                            break;

                        case "options_select":
                            autocompleteCustom.autocompleteContainer.Children.Add(
                                new Label
                                {
                                    Text = autocompleteControl.ConfigDetails.label,
                                    TextColor = global.colorBlueText
                                });

                            // Select fields store the chosen term id, which is mapped to its
                            // display name through the control's options. A record with no value
                            // for the field, or an id with no matching option, gives a null label.
                            string optionId = _autocompleteTypeAndFields.TryGetValue(autocompleteControl.ConfigDetails.field_name, out var optionValues) && optionValues.Count > 0 ? optionValues[0].target_id : "";
                            // For example, a stored target_id of "7" shows the name of the option
                            // whose tid is "7".
                            string optionLabel =
                            autocompleteControl.ConfigOptions
                            .Where(option => option.tid == optionId)
                            .Select(option => option.name).FirstOrDefault();

                            autocompleteCustom.autocompleteContainer.Children.Add(
                                new Label
                                {
                                    Text = optionLabel,
                                    TextColor = global.colorBlackText
                                });
                            sb.AppendLine(autocompleteControl.ConfigDetails.label + " - " + optionLabel);
                            break;

                        default:
                            break;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Optional fields are always valid. A required one needs non-empty text and more than one
        /// result child. A lone "No results." label counts as one child, while a single text field
        /// renders two labels. Any exception counts as invalid.
        /// </summary>
        public bool IsValid()
        {
            bool valResult = true;

            try
            {
                if (customControl.IsRequired())
                {
                    valResult = this.Text != string.Empty;

                    if (autocompleteContainer.Children.Count <= 1) //No results
                    {
                        valResult = false;
                    }
                }
            }
            catch (Exception)
            {
                valResult = false;
            }

            return valResult;
        }

        /// <summary>
        /// Each instance gets its own hidden spinner. It is drawn at full scale on iOS and at half
        /// scale on other platforms.
        /// </summary>
        public AutocompleteCustom()
        {

            searchIndicator = new ActivityIndicator
            {
                IsRunning = false,
                IsVisible = false,
                VerticalOptions = LayoutOptions.EndAndExpand,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Scale = Device.RuntimePlatform == "iOS" ? 1 : 0.5,
                Color = global.colorBlueGarvetec
            };
        }
    }
}
