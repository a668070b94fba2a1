/*
 * Builds a form section where the user picks a category from a picker and answers only that
 * category's questions. Each category's answers are kept as a separate draft record. CreateMain
 * makes a second instance that holds all state and returns that instance's layout. On a picker
 * change, the previous category's answers are validated and saved, the question fields are rebuilt
 * from the new category's mapping, and they are refilled from its stored draft. The selected tid
 * marks which category the fields on screen belong to, so it moves only after the save and refill.
 * At submit time, ReadSubmitParagraphData reads every category's draft and turns them into submit
 * nodes keyed by tid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;

using System.Dynamic;
using TorraLin.Views;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.Hud;
using Plugin.Hud.Abstractions;
using TorraLin.JsonClasses;
using TorraLin.Data;

using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Xamarin.Forms.Maps;
using Newtonsoft.Json;
using TorraLin.Model;

namespace TorraLin.CustomControls
{
    /// <summary>
    /// A StackLayout subclass, but CreateMain returns a separate layout. The instance placed into
    /// that layout carries the Name, the picker and the draft state, and has no children of its
    /// own.
    /// </summary>
    public class ParagraphCustom:StackLayout
    {

        /// <summary>
        /// Points at the instance that owns all state. CreateMain sets it to a fresh instance and
        /// then sets that instance's own field to itself, so calls through either the calling
        /// instance or the placed instance reach the same picker, tid list and containers.
        /// </summary>
        public ParagraphCustom paragraphCustom;
        /// <summary>
        /// Items hold the category names, and the item at index i belongs to tidTerms[i].
        /// </summary>
        public Picker paragraphPicker;

        private ContentPage parentPage;
        /// <summary>
        /// The same page as parentPage, cast to ControlListPage to reach the draft and form
        /// details. With any other page type the cast in CreateMain throws, and its catch returns
        /// the container built up to then.
        /// </summary>
        private ControlListPage parentClass;
        public TorraLinDB database;

        public StackLayout mainContainer;
        public StackLayout pickerContainer;
        public StackLayout dynamicContainer;

        public string Name { get; set; }
        public string TargetBundleType { get; set; }

        /// <summary>
        /// The paragraph's config: its label, description, field name, the category mappings, and
        /// the full list of question controls in CollectionBaseControls.
        /// </summary>
        public ControlNew customControl { get; set; }

        //Store the selected tid value
        public string selectedTid { get; set; }
        /// <summary>
        /// Filled by PopulateParagraphControlsList, which starts a new list on each call.
        /// </summary>
        public List<ControlNew> ctrlItems = new List<ControlNew>();
        /// <summary>
        /// Category tids in picker order, filled by CreatePicker. The picker's selected index is
        /// the index into this list, and ReadSubmitParagraphData walks the list to collect every
        /// category's draft.
        /// </summary>
        public List<string> tidTerms = new List<string>();
        /// <summary>
        /// Set by ReadMappings, which replaces the list on each call.
        /// </summary>
        public List<ParagraphMappings> mappings = new List<ParagraphMappings>();

        /// <summary>
        /// Builds the inner instance, fills its fields and layout, and returns the inner
        /// mainContainer. That container holds the instance itself, the picker area and the empty
        /// field area. paragraphCustom must be assigned before CreatePicker runs, because
        /// CreatePicker writes the tids through it. Any exception ends the build, and the method
        /// returns whatever was already added to mainContainer.
        /// </summary>
        public StackLayout CreateMain(ControlNew _control, ContentPage _parentPage, TorraLinDB _database)
        {
            try
            {
                paragraphCustom = new ParagraphCustom();

                paragraphCustom.mainContainer = new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand };

                paragraphCustom.database = _database;
                paragraphCustom.customControl = _control;
                paragraphCustom.parentPage = _parentPage;
                paragraphCustom.parentClass = (ControlListPage)_parentPage;

                // The field name becomes the Name, which keys this paragraph's draft rows in the
                // database calls below.
                paragraphCustom.Name = _control.ConfigDetails.field_name;

                paragraphCustom.pickerContainer = CreatePickerContainer();

                //Create label field for paragraph picker
                paragraphCustom.paragraphPicker = CreatePicker(paragraphCustom.customControl);
                // The title sits above the picker row, and the optional description goes below it.
                Label titleLabel = CreateTitleLabel(paragraphCustom.customControl);
                paragraphCustom.pickerContainer.Children.Add(titleLabel);

                // The picker fills the row and the select icon follows it at its own size.
                var paragraphPickerContainer = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand, Spacing = 10 };
                paragraphPickerContainer.Children.Add(paragraphCustom.paragraphPicker);
                paragraphPickerContainer.Children.Add(new Image
                {
                    Source = "Select.png",
                    Aspect = Aspect.AspectFit,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center
                });

                paragraphCustom.pickerContainer.Children.Add(paragraphPickerContainer);
                // The description label is added only when the config has a description.
                if (paragraphCustom.customControl.HasDescriptionValue())
                {
                    Label descriptionLabel = CreateDescriptionLabel(paragraphCustom.customControl);
                    paragraphCustom.pickerContainer.Children.Add(descriptionLabel);
                }


                // Starts empty and receives the category's fields on the first picker change.
                paragraphCustom.dynamicContainer = CreateDynamic();

                // The inner instance goes first, so the page finds this control by its Name.
                paragraphCustom.mainContainer.Children.Add(paragraphCustom);
                paragraphCustom.mainContainer.Children.Add(paragraphCustom.pickerContainer);
                paragraphCustom.mainContainer.Children.Add(paragraphCustom.dynamicContainer);
                // Makes the inner instance refer to itself. Methods called on it after the page
                // finds it by Name, such as SaveParagraphDraftFields or ReadSubmitParagraphData,
                // then read its own fields; without this the field would be null on that instance.
                paragraphCustom.paragraphCustom = paragraphCustom;
            }
            catch (Exception ex)
            {

            }
            return paragraphCustom.mainContainer;
        }
        /// <summary>
        /// White-watermark background with padding, holding the title, the picker row and the
        /// optional description.
        /// </summary>
        public StackLayout CreatePickerContainer()
        {
            return new StackLayout() { BackgroundColor = global.colorWhiteWatermark, Padding = new Thickness(10, 12, 10, 10) };
        }
        /// <summary>
        /// Fills the picker with the category names and, in the same loop, appends each tid to
        /// paragraphCustom.tidTerms, so the two stay index-aligned. With mappings A (tid 4) and B
        /// (tid 9), picking index 1 shows B and tidTerms[1] is 9.
        /// </summary>
        private Picker CreatePicker(ControlNew _control)
        {
            Picker myPicker = new Picker()
            {
                BackgroundColor = Color.White,
                TextColor = global.colorBlackText,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            // Every selection change goes through Picker_SelectedIndexChanged, including the
            // change the handler makes itself when it restores the previous choice.
            myPicker.SelectedIndexChanged += Picker_SelectedIndexChanged;
            for (int i = 0; i < _control.paragraphMappings.Count; i++)
            {
                myPicker.Items.Add(_control.paragraphMappings[i].name);
                paragraphCustom.tidTerms.Add(_control.paragraphMappings[i].tid);
            }
            return myPicker;
        }
        /// <summary>
        /// Holds the current category's question fields and is cleared and rebuilt on each category
        /// change.
        /// </summary>
        public StackLayout CreateDynamic()
        {
            return new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
        }
        /// <summary>
        /// Uses the config label as the picker's heading, in the medium named size.
        /// </summary>
        private Label CreateTitleLabel(ControlNew _control)
        {
            return new Label()
            {
                Text = _control.ConfigDetails.label,
                TextColor = global.colorBlackText,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
            };
        }

        /// <summary>
        /// Uses the config description as helper text, in the small named size.
        /// </summary>
        private Label CreateDescriptionLabel(ControlNew _control)
        {
            return new Label()
            {
                Text = _control.ConfigDetails.description,
                TextColor = global.colorPurpleText,
                FontFamily = global.fontFamilyRegular,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
            };
        }

        /******************************************************************
         *  
         * Picker related code and logic  
         * 
         * *****************************************************************/

        private async void Picker_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The order matters. The old category is saved while selectedTid still names it, then
            // the fields are rebuilt and refilled, and only then does selectedTid move to the new
            // tid. A selected index of -1, or any other exception, is swallowed by the catch and
            // leaves selectedTid unchanged.
            try
            {
                // Picking the category already shown changes nothing.
                if (paragraphCustom.tidTerms[paragraphCustom.paragraphPicker.SelectedIndex] == paragraphCustom.selectedTid)
                {
                    // This check also ends the second call that the restore below triggers.
                    // Setting SelectedIndex back to the previous tid fires the handler again with
                    // that same tid, which returns here.
                    return;
                }
                // selectedTid is null only before the first successful pick, when there is no
                // previous category to save.
                if (paragraphCustom.selectedTid != null)
                { 
                    // If validation fails, this returns false after showing the alert and writes
                    // nothing; the picker goes back to the previous category, whose answers stay
                    // on the screen.
                    if (await SaveParagraphDraftFields() == false) //save draft for previous selected value
                    {
                        // IndexOf finds the previous category's place in tidTerms, which is also
                        // its picker index.
                        paragraphCustom.paragraphPicker.SelectedIndex = paragraphCustom.tidTerms.IndexOf(paragraphCustom.selectedTid);
                        return;
                    }
                }

                // Clearing first keeps the new category's fields from being appended after the old
                // ones.
                ClearDynamicContainer();
                AddFieldsToDynamic(paragraphCustom.customControl, paragraphCustom.dynamicContainer, paragraphCustom.parentPage);

                // Loads the stored draft for this form's guid, this paragraph's Name and the newly
                // picked tid. An empty list means the category has no saved answers, and the new
                // fields stay as created.
                List<Tuple<DraftTypes, DraftNode>> draftData = await GetParagraphDraftData(paragraphCustom.parentClass.draftTypeDetails.Guid, paragraphCustom.Name, paragraphCustom.tidTerms[paragraphCustom.paragraphPicker.SelectedIndex]);
                PopulateParagraphWithDraftData(draftData, paragraphCustom.dynamicContainer);

                // Set last, so a failure in the rebuild or refill above leaves selectedTid naming
                // the category that was saved.
                paragraphCustom.selectedTid = paragraphCustom.tidTerms[paragraphCustom.paragraphPicker.SelectedIndex];

            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Removes only the question fields; the picker area is untouched.
        /// </summary>
        public void ClearDynamicContainer()
        {
            paragraphCustom.dynamicContainer.Children.Clear();
        }
        /// <summary>
        /// Finds the mapping whose name equals the picker's selected text and takes its first
        /// question mapping value. It strips every space, splits on commas, and for each part
        /// creates the first control in CollectionBaseControls with that field name. Fields appear
        /// in the order of that string, so "q_b, q_a" yields q_b then q_a. A part with no matching
        /// control is skipped. A missing mapping throws, and the catch leaves the container empty.
        /// </summary>
        public void AddFieldsToDynamic(ControlNew _control, StackLayout _dynamicContainer, ContentPage _contentPage)
        {
            try
            {
                if (_control.CollectionBaseControls.Count > 0)
                {
                    foreach (var fieldName in _control.paragraphMappings.Where(m => m.name == paragraphCustom.paragraphPicker.SelectedItem.ToString()).FirstOrDefault().field_questions_mapping.FirstOrDefault().value.Replace(" ", "").Split(','))
                    {
                        foreach (ControlNew ctrl in _control.CollectionBaseControls)
                        {
                            if (ctrl.ConfigDetails.field_name.Equals(fieldName))
                            {
                                CreateField(_dynamicContainer, ctrl, _contentPage);
                                // Stops at the first control with that field name, so a name
                                // repeated in CollectionBaseControls still yields one field.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Adds the widget that matches the control type to the container, and a type not listed
        /// adds nothing. Stored draft values are applied to these widgets afterwards by
        /// PopulateParagraphWithDraftData.
        /// </summary>
        private bool CreateField(StackLayout _collectionsContainer, ControlNew _control, ContentPage _contentPage)
        {
            try
            {
                switch (_control.type)
                {
                    case "label_field_widget_default":
                        _collectionsContainer.Children.Add(new TextCustom().Create(_control));
                        break;
                    case "string_textfield":
                        _collectionsContainer.Children.Add(new EntryCustom().Create(_control, "", _contentPage));
                        break;
                    case "string_textarea":
                        _collectionsContainer.Children.Add(new EditorCustom().Create(_control, "", _contentPage));
                        break;
                    case "datetime_default":
                        _collectionsContainer.Children.Add(new DateTimeCustom().Create(_control, "", _contentPage));
                        break;
                    case "email_default":
                        _collectionsContainer.Children.Add(new EmailCustom().Create(_control, "", _contentPage));
                        break;
                    case "boolean_checkbox":
                        _collectionsContainer.Children.Add(new SwitchCustom().Create(_control, "", _contentPage));
                        break;
                    case "number":
                        // Number fields split on field_type: integer gets a slider, float and
                        // decimal get a numeric entry, and any other field_type adds nothing.
                        // ReadDraftParagraphDataFromMobileControls uses the same split when
                        // reading values back.
                        switch (_control.ConfigDetails.field_type)
                        {
                            case "integer":
                                _collectionsContainer.Children.Add(new SliderCustom().Create(_control, "", _contentPage));
                                break;
    						case "float":
    						case "decimal":
    							_collectionsContainer.Children.Add(new NumericCustom().Create(_control, "", _contentPage));
    							break;
                        }
                        break;
                    case "link_default":
                        _collectionsContainer.Children.Add(new LinkCustom().Create(_control, "", _contentPage));
                        break;
                    case "options_select":
                        _collectionsContainer.Children.Add(new ComboCustom().Create(_control, "", _contentPage));
                        break;
                    case "image_image":
                        _collectionsContainer.Children.Add(new ImageSelectorCustom().Create(_control, 0, "", _contentPage));
                        break;
                    case "entity_reference_autocomplete":
                        _collectionsContainer.Children.Add(new AutocompleteCustom().Create(_control, "", _contentPage));
                        break;
                    case "computed_field_widget_default":
					_collectionsContainer.Children.Add(new ComputedLocallyCustom().Create(_control, "", _contentPage));
                        break;
                }
            }
            catch (Exception ex)
            {

            }
            return true;
        }

        /// <summary>
        /// Loads the controls of the bundle named by the first value of the first target bundle in
        /// the first handler setting. It filters and orders them, then builds each one with its
        /// config and storage. ctrlItems is replaced at the start, so after an exception it holds
        /// only the controls built before the failure.
        /// </summary>
        public async Task<List<ControlNew>> PopulateParagraphControlsList(ControlNew _control)
        {
            try
            {
                ctrlItems = new List<ControlNew>();
                // The [0] indexes assume at least one setting, handler setting and target bundle.
                // If any of these is empty, the lookup throws and the method returns an empty
                // list.
                IDictionary<string, ControlNew> allControlsWithSettings = await JsonService.GetContentTypeControlsNew(_control.ConfigDetails.settings[0].handler_settings[0].target_bundles[0].Values.FirstOrDefault());
                IDictionary<string, ControlNew> allControlsWithSettingsOrdered = JsonService.FilterAndOrderControlsNew(allControlsWithSettings, true);
                if (allControlsWithSettingsOrdered.Count > 0)
                {
                    // Each control is awaited in turn, so ctrlItems keeps the filtered order.
                    foreach (KeyValuePair<string, ControlNew> element in allControlsWithSettingsOrdered)
                    {
                        ControlServiceNew controlService = new ControlServiceNew(element.Value);
                        ControlNew controlnew = await controlService.GetControlWithConfigAndStorageNew();
                        ctrlItems.Add(controlnew);
                    }
                }
            }
            catch (Exception ex)
            {

            }
            return ctrlItems;
        }

        /// <summary>
        /// Replaces mappings with the terms read for term_details. If GetTerms throws, the fresh
        /// empty list is returned.
        /// </summary>
        public async Task<List<ParagraphMappings>> ReadMappings(ControlNew _control)
        {
            try
            {
                mappings = new List<ParagraphMappings>();
                mappings = await JsonService.GetTerms(_control.term_details);
            }

            catch (Exception ex)
            {

            }
            return mappings;
        }


        /******************************************************************
         *  
         * Reading and writing from/ to Draft database related code  
         * 
         * *****************************************************************/
        //method to read paragraph data from Draft db
        private async Task<List<Tuple<DraftTypes, DraftNode>>> GetParagraphDraftData(string _guid, string _name, string _tidTerm)
        {
            // Returns one pair of record and parsed node for each draft row stored under this
            // guid, paragraph Name and tid. SaveDraftParagraph deletes before it adds, and both
            // callers use only the first pair. A row whose JSON fails to parse stops the loop, and
            // the pairs read so far are returned.
            List<Tuple<DraftTypes, DraftNode>> retData = new List<Tuple<DraftTypes, DraftNode>>();
            try
            {
                List<DraftTypes> draftTypeMachineNamesRecords = await paragraphCustom.database.GetParagraphDraftForGuid(_guid, _name, _tidTerm);
                foreach (DraftTypes t in draftTypeMachineNamesRecords)
                {
                    var deserialisedDraftNode = JsonConvert.DeserializeObject<DraftNode>(t.JsonControlsListWithData);
                    retData.Add(new Tuple<DraftTypes, DraftNode>(t, deserialisedDraftNode));
                }
            }
            catch (Exception ex)
            {

            }
            return retData;
        }

        /// <summary>
        /// Fills the freshly built fields from the first draft record. Each stored entry is matched
        /// to a widget by key and type, and only visible widgets are set. Entries with no widget in
        /// the container are skipped. An entry that fails to convert ends the loop for every entry
        /// after it, because the catch sits outside the loop.
        /// </summary>
        private void PopulateParagraphWithDraftData(List<Tuple<DraftTypes, DraftNode>> draftData, StackLayout _dynamicContainer)
        {
            try
            {
                var draftNode = draftData.FirstOrDefault();
                if (draftNode == null)
                {
                    return;
                }

                // Keys are the names each value was stored under by
                // ReadDraftParagraphDataFromMobileControls.
                foreach (var item in draftNode.Item2.draftControls)
                {
                    switch (item.Value.type)
                    {
                        // All three types are looked up as EntryCustom and take the stored text as
                        // it is.
                        case "string_textfield":
                        case "email_default":
                        case "link_default":
                            var customControl = ControlListPage.FindCustomControlByName<EntryCustom>(_dynamicContainer, item.Key);
                            if (customControl != null && customControl.mainContainer.IsVisible)
                            {
                                customControl.Text = item.Value.value;
                            }
                            break;
                        case "string_textarea":
                            var customEditorControl = ControlListPage.FindCustomControlByName<EditorCustom>(_dynamicContainer, item.Key);
                            if (customEditorControl != null && customEditorControl.mainContainer.IsVisible)
                            {
                                customEditorControl.Text = item.Value.value;
                            }
                            break;
                        case "datetime_default":
                            var customDateTimeControl = ControlListPage.FindCustomControlByName<DateTimeCustom>(_dynamicContainer, item.Key);
                            // The date widget is tested through its own IsVisible, the same test
                            // the read step uses when saving it.
                            if (customDateTimeControl != null && customDateTimeControl.IsVisible)
                            {
                                // The value is stored as date, 'T', time. Replacing the 'T' with a
                                // space gives text that Convert.ToDateTime reads, and the date
                                // part then goes to the date picker. The hour, minute and second
                                // go to the time picker.
                                DateTime readDraftDate = Convert.ToDateTime(item.Value.value.Replace('T', ' '));
                                customDateTimeControl.DateRef.Date = readDraftDate.Date;
                                customDateTimeControl.TimeRef.Time = new TimeSpan(readDraftDate.Hour, readDraftDate.Minute, readDraftDate.Second);
                            }
                            break;
                        case "boolean_checkbox":
                            var customBooleanControl = ControlListPage.FindCustomControlByName<SwitchCustom>(_dynamicContainer, item.Key);
                            if (customBooleanControl != null && customBooleanControl.mainContainer.IsVisible)
                            {
                                // Stored as "1" or "0". The text goes to an Int16 and then to a
                                // bool, so "1" turns the switch on and "0" turns it off.
                                customBooleanControl.IsToggled = Convert.ToBoolean(Convert.ToInt16(item.Value.value));
                            }
                            break;
                        case "number":
                            // An integer number was built as a slider. When no slider has this
                            // name, the field is treated as a float or decimal entry and gets the
                            // text.
                            var customIntegerControl = ControlListPage.FindCustomControlByName<SliderCustom>(_dynamicContainer, item.Key);
                            if (customIntegerControl != null)
                            {
                                if (customIntegerControl.mainContainer.IsVisible)
                                {
                                    // The stored text is the slider's label, converted through
                                    // Int16 to double. Text that is not a whole number, or that
                                    // lies outside the Int16 range, throws and ends the restore.
                                    customIntegerControl.Value = Convert.ToDouble(Convert.ToInt16(item.Value.value));
                                }
                            }
                            else
                            {
                                var customNumericControl = ControlListPage.FindCustomControlByName<EntryCustom>(_dynamicContainer, item.Key);
                                if (customNumericControl != null && customNumericControl.mainContainer.IsVisible)
                                {
                                    customNumericControl.Text = item.Value.value;
                                }
                            }
                            break;
                        case "options_select":
                            var customSelectOptionsControl = ControlListPage.FindCustomControlByName<ComboCustom>(_dynamicContainer, item.Key);
                            if (customSelectOptionsControl != null && customSelectOptionsControl.mainContainer.IsVisible)
                            {
                                //if hierarchical select
                                if (item.Value.listValues != null)
                                {
                                    //set value for first select
                                    for (int i = 0; i < customSelectOptionsControl.Items.Count; i++)
                                    {
                                        // The first entry is the top picker's (label, tid) and is
                                        // matched against the picker items by label.
                                        if (customSelectOptionsControl.Items[i] == item.Value.listValues[0].Item1)
                                        {
                                            customSelectOptionsControl.SelectedIndex = i;
                                            break;
                                        }
                                    }
                                    // The entries after the first are the chosen children; each
                                    // child picker takes the one whose tid it lists, so children
                                    // left unchosen are skipped.
                                    if (item.Value.listValues.Count > 1)
                                    {
                                        //Set selected value for child selects
                                        for (int k = 0; k < customSelectOptionsControl.onlyChildPickers.Count; k++)
                                        {

                                            ComboCustom customComboBox = customSelectOptionsControl.onlyChildPickers[k];
                                            for (int i = 0; i < customComboBox.Items.Count; i++)
                                            {
                                                if (item.Value.listValues.Skip(1).Any(v => v.Item2 == customComboBox.tidTerms[i]))
                                                {
                                                    // The child's parent layout is shown as well,
                                                    // because the read and validate steps skip child
                                                    // pickers whose layout is hidden.
                                                    customComboBox.SelectedIndex = i;

                                                    ((StackLayout)customComboBox.Parent).IsVisible = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }


                                }
                                else
                                {
                                    // A flat select stores the label as its value, so it is
                                    // matched against the items by that text. A label not found
                                    // leaves the selection as it was.
                                    if (customSelectOptionsControl != null)
                                    {
                                        for (int i = 0; i < customSelectOptionsControl.Items.Count; i++)
                                        {
                                            if (customSelectOptionsControl.Items[i] == item.Value.value)
                                            {
                                                customSelectOptionsControl.SelectedIndex = i;
                                                break;
                                            }
                                        }
                                    }

                                }
                            }
                            break;

                        case "entity_reference_autocomplete":
                            var customAutocompleteControl = ControlListPage.FindCustomControlByName<AutocompleteCustom>(_dynamicContainer, item.Key);
                            if (customAutocompleteControl != null && customAutocompleteControl.mainContainer.IsVisible)
                            {
                                // The restored text is in place before SendCompleted runs on the
                                // widget.
                                customAutocompleteControl.Text = item.Value.value;
                                customAutocompleteControl.SendCompleted();
                            }
                            break;
                        case "computed_field_widget_default":
						var customComputedControl  = ControlListPage.FindCustomControlByName<ComputedLocallyCustom>(_dynamicContainer, item.Key);
						if (customComputedControl  != null && customComputedControl.mainContainer.IsVisible)
						{
							customComputedControl.Text = item.Value.value;
						}
                            break;
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }


        /// <summary>
        /// Validation comes first, so invalid answers never reach the draft store; false tells the
        /// caller that nothing was saved. The HUD blocks input during the async write.
        /// </summary>
        public async Task<bool> SaveParagraphDraftFields()
        {
            // Widgets are looked up only in the dynamic container, so validation covers just the
            // category on screen.
            if (!ValidateParagraphControls(paragraphCustom.customControl.CollectionBaseControls, paragraphCustom.dynamicContainer))
            {
                // Awaiting the alert holds the caller, and with it the picker reset, until the
                // user dismisses the alert.
                await paragraphCustom.parentPage.DisplayAlert("Validation", "The controls that did not pass validation were marked with the color red. Please validate your entry.", "Ok");
                return false;
            }

            var hud = CrossHud.Current;
            hud.Show("Saving data...", -1f, MaskType.Clear, true);
            // Saves under selectedTid, which still names the category whose fields are on screen.
            await SaveDraftParagraph(paragraphCustom.dynamicContainer, paragraphCustom.parentClass.draftTypeDetails);
            hud.Dismiss();
            return true;
        }
        /// <summary>
        /// Replaces the stored draft of the category named by selectedTid. It deletes the existing
        /// rows for this guid, paragraph Name and tid, then adds one new row, so each category has
        /// a single record. The row copies the guid, creation time, title and readiness from the
        /// form's draft, and the department and machine name from the form type. With selectedTid
        /// null, nothing is written.
        /// </summary>
        private async Task SaveDraftParagraph(StackLayout _container, DraftTypes _draft)
        {
            try
            {
                if (paragraphCustom.selectedTid != null)
                {
                    //first delete draft for the parent form with paragraph info
                    await paragraphCustom.database.DeleteParagraphDraftForGuid(_draft.Guid, paragraphCustom.Name, paragraphCustom.selectedTid);
                    List<ControlNew> _controlsList = paragraphCustom.customControl.CollectionBaseControls;
                    DraftTypes jsonTypesGuid = new DraftTypes
                    {
                        Guid = _draft.Guid,
                        CreatedOn = _draft.CreatedOn,
                        Department = paragraphCustom.parentClass.formTypeDetails.Department,
                        MachineName = paragraphCustom.parentClass.formTypeDetails.MachineName,
                        ParagraphMachineName = paragraphCustom.Name,
                        ParagraphCategory = paragraphCustom.selectedTid,
                        Title = _draft.Title,
                        FormattedTitle = _draft.Title.Substring(0, Math.Min(20, _draft.Title.Length)) + ((_draft.Title.Length > 20) ? "..." : ""),
                        isReadyForSubmision = _draft.isReadyForSubmision,
                    };

                    // Reads the visible, filled widgets into a DraftNode and serializes it with
                    // Json.NET. KeyValuePairConverter writes any KeyValuePair in it as an object
                    // with Key and Value.
                    string jsonDraftData = JsonConvert.SerializeObject(ReadDraftParagraphDataFromMobileControls(_controlsList, _container), new JsonConverter[] { new Newtonsoft.Json.Converters.KeyValuePairConverter() });
                    jsonTypesGuid.JsonControlsListWithData = jsonDraftData;
                    // The new row carries ParagraphMachineName and ParagraphCategory, which
                    // GetParagraphDraftForGuid uses to find it again.
                    await paragraphCustom.database.AddDraftType(jsonTypesGuid);
                }
            }
            catch (Exception ex)
            {

            }
        }
        /// <summary>
        /// Walks every control of the paragraph, not only those of the current category. A value is
        /// stored only when its widget is found in the container and is visible, so fields of other
        /// categories add nothing. Text-like fields also need non-empty text, while dates, switches
        /// and sliders store their current value with no emptiness check. A key added twice makes
        /// Dictionary.Add throw, and the catch returns the entries collected up to that point.
        /// </summary>
        private DraftNode ReadDraftParagraphDataFromMobileControls(List<ControlNew> _controlsList, StackLayout _container)
        {
            DraftNode nodeControls = new DraftNode();
            try
            {
                foreach (ControlNew _control in _controlsList)
                {
                    switch (_control.type)
                    {
                        case "string_textfield":
                        case "email_default":
                        case "link_default":
                            EntryCustom customControl = ControlListPage.FindCustomControlByName<EntryCustom>(_container, _control.ConfigDetails.field_name);
                            if (customControl != null)
                            {
                                if (customControl.mainContainer.IsVisible)
                                {
                                    if (!string.IsNullOrEmpty(customControl.Text))
                                    {
                                        nodeControls.draftControls.Add(_control.ConfigDetails.field_name, new DraftControlsDetails()
                                        {
                                            type = _control.type,
                                            value = customControl.Text
                                        });

                                    }
                                }
                            }

                            break;

                        case "string_textarea":
                            EditorCustom customEditorControl = ControlListPage.FindCustomControlByName<EditorCustom>(_container, _control.ConfigDetails.field_name);
                            if (customEditorControl != null)
                            {
                                if (customEditorControl.mainContainer.IsVisible)
                                {
                                    if (!string.IsNullOrEmpty(customEditorControl.Text))
                                    {
                                        nodeControls.draftControls.Add(_control.ConfigDetails.field_name, new DraftControlsDetails()
                                        {
                                            type = _control.type,
                                            value = customEditorControl.Text
                                        });
                                    }
                                }
                            }
                            break;
                        case "datetime_default":
                            DateTimeCustom customDateTimeControl = ControlListPage.FindCustomControlByName<DateTimeCustom>(_container, _control.ConfigDetails.field_name);
                            if (customDateTimeControl != null)
                            {
                                if (customDateTimeControl.IsVisible)
                                {
                                    DateTime date = customDateTimeControl.DateRef.Date;
                                    // Written as yyyy-MM-dd, then 'T', then hh:mm:ss of the
                                    // TimeSpan. The restore step converts this back after swapping
                                    // the 'T' for a space.
                                    string dateAndTimeValue = date.Date.ToString("yyyy-MM-dd") + 'T' + customDateTimeControl.TimeRef.Time.ToString("hh\\:mm\\:ss");
                                    nodeControls.draftControls.Add(_control.ConfigDetails.field_name, new DraftControlsDetails()
                                    {
                                        type = _control.type,
                                        value = dateAndTimeValue
                                    });
                                }
                            }
                            break;
                        case "boolean_checkbox":
                            SwitchCustom customBooleanControl = ControlListPage.FindCustomControlByName<SwitchCustom>(_container, _control.ConfigDetails.field_name);
                            if (customBooleanControl != null)
                            {
                                if (customBooleanControl.mainContainer.IsVisible)
                                {
                                    bool _val = customBooleanControl.IsToggled;
                                    // Saved as "1" or "0", the form the restore step converts
                                    // through Int16.
                                    var switchValue = _val == true ? "1" : "0";
                                    nodeControls.draftControls.Add(_control.ConfigDetails.field_name, new DraftControlsDetails()
                                    {
                                        type = _control.type,
                                        value = switchValue
                                    });
                                }
                            }
                            break;
                        case "number":
                            switch (_control.ConfigDetails.field_type)
                            {
                                case "integer":
                                    SliderCustom customIntegerControl = ControlListPage.FindCustomControlByName<SliderCustom>(_container, _control.ConfigDetails.field_name);
                                    if (customIntegerControl != null)
                                    {
                                        if (customIntegerControl.mainContainer.IsVisible)
                                        {
                                            // The slider's label text is saved rather than its
                                            // Value, and the restore step parses it as a whole
                                            // number.
                                            var showSliderVal = customIntegerControl.lblSliderValue.Text;
                                            nodeControls.draftControls.Add(_control.ConfigDetails.field_name, new DraftControlsDetails()
                                            {
                                                type = _control.type,
                                                value = showSliderVal
                                            });
                                        }
                                    }
                                    break;
    							case "float":
    							case "decimal":
    								EntryCustom customNumericControl = ControlListPage.FindCustomControlByName<EntryCustom>(_container, _control.ConfigDetails.field_name);
    								if (customNumericControl != null)
    								{
    									if (customNumericControl.mainContainer.IsVisible)
    									{
    										if (!string.IsNullOrEmpty(customNumericControl.Text))
    										{
    											nodeControls.draftControls.Add(_control.ConfigDetails.field_name, new DraftControlsDetails()
    											{
    												type = _control.type,
    												value = customNumericControl.Text
    											});

    										}
    									}
    								}
    								break;
                            }
                            break;
                        case "options_select":
                            ComboCustom customSelectOptionsControl = ControlListPage.FindCustomControlByName<ComboCustom>(_container, _control.ConfigDetails.field_name);
                            if (customSelectOptionsControl != null)
                            {

                                //for hierarchical comboboxes
                                if (customSelectOptionsControl.IsHierarchicalCombo(_control.ConfigOptions))
                                {
                                    DraftControlsDetails hierarchicalSelectDraft = new DraftControlsDetails();

                                    // A hierarchical select is saved only when visible, valid and
                                    // selected. A flat select below needs only visibility and a
                                    // selection.
                                    if (customSelectOptionsControl.mainContainer.IsVisible && customSelectOptionsControl.IsValid() && customSelectOptionsControl.SelectedIndex >= 0)
                                    {
                                        var pickerVal = customSelectOptionsControl.Items[customSelectOptionsControl.SelectedIndex];
                                        var tid = customSelectOptionsControl.tidTerms[customSelectOptionsControl.SelectedIndex];
                                        hierarchicalSelectDraft.type = _control.type;
                                        // The top-level (label, tid) comes first. Each visible
                                        // child with a selection is then appended in child order;
                                        // the restore step finds each child by its tid.
                                        hierarchicalSelectDraft.listValues = new List<Tuple<string, string>>() { new Tuple<string, string>(pickerVal, tid) };
                                        //iterate first over our newly created list of child pickers
                                        for (int i = 0; i < customSelectOptionsControl.onlyChildPickers.Count; i++)
                                        {
                                            ComboCustom onlyChildPicker = customSelectOptionsControl.onlyChildPickers[i];
                                            StackLayout pickersStackLayout = (StackLayout)onlyChildPicker.Parent;//any of the picker's parent will do
                                            if (pickersStackLayout.IsVisible && onlyChildPicker.SelectedIndex >= 0)
                                            {
                                                hierarchicalSelectDraft.listValues.Add(new Tuple<string, string>(onlyChildPicker.Items[onlyChildPicker.SelectedIndex], onlyChildPicker.tidTerms[onlyChildPicker.SelectedIndex]));
                                            }
                                        }
                                        // Keyed by the widget's Name rather than field_name, as
                                        // the flat case below is too.
                                        nodeControls.draftControls.Add(customSelectOptionsControl.Name, hierarchicalSelectDraft);
                                    }
                                }
                                else
                                {
                                    if (customSelectOptionsControl.mainContainer.IsVisible && customSelectOptionsControl.SelectedIndex >= 0)
                                    {
                                        var pickerVal = customSelectOptionsControl.Items[customSelectOptionsControl.SelectedIndex];
                                        // A flat select keeps the label as value and the tid as
                                        // target_id. The submit step sends the tid, and the
                                        // restore step matches by the label.
                                        nodeControls.draftControls.Add(customSelectOptionsControl.Name, new DraftControlsDetails()
                                        {
                                            type = _control.type,
                                            value = pickerVal,
                                            target_id = customSelectOptionsControl.tidTerms[customSelectOptionsControl.SelectedIndex]
                                        });
                                    }
                                }
                            }
                            break;
                        case "entity_reference_autocomplete":
                            AutocompleteCustom customAutocompleteControl = ControlListPage.FindCustomControlByName<AutocompleteCustom>(_container, _control.ConfigDetails.field_name);
                            if (customAutocompleteControl != null)
                            {
                                if (customAutocompleteControl.mainContainer.IsVisible)
                                {
                                    if (!string.IsNullOrEmpty(customAutocompleteControl.Text))
                                    {
                                        nodeControls.draftControls.Add(_control.ConfigDetails.field_name, new DraftControlsDetails()
                                        {
                                            type = _control.type,
                                            value = customAutocompleteControl.Text
                                        });
                                    }
                                }
                            }
                            break;
                        case "computed_field_widget_default":
						ComputedLocallyCustom customComputedControl = ControlListPage.FindCustomControlByName<ComputedLocallyCustom>(_container, _control.ConfigDetails.field_name);
						if (customComputedControl != null)
						{
							if (customComputedControl.mainContainer.IsVisible)
							{
								if (!string.IsNullOrEmpty(customComputedControl.Text))
								{
									nodeControls.draftControls.Add(_control.ConfigDetails.field_name, new DraftControlsDetails()
									{
										type = _control.type,
										value = customComputedControl.Text
									});
								}
							}
						}
                            break;
                    }
                }


            }
            catch (Exception ex)
            {

            }
            return nodeControls;
        }

        /// <summary>
        /// Checks each visible widget of the paragraph found in the container and paints failing
        /// ones with the invalid background. It keeps going so that every failure is marked, and
        /// returns false if any check failed. Integer sliders, dates and switches are not checked.
        /// A failing image sets false without being painted. Widgets not in the container are not
        /// found and pass.
        /// </summary>
        private bool ValidateParagraphControls(List<ControlNew> _controlsList, StackLayout _container)
        {
            bool ret = true;
            try
            {
                foreach (ControlNew _control in _controlsList)
                {
                    switch (_control.type)
                    {
                        case "string_textfield":
                        case "email_default":
                        case "link_default":
                            EntryCustom customControl = ControlListPage.FindCustomControlByName<EntryCustom>(_container, _control.ConfigDetails.field_name);
                            if (customControl != null)
                            {
                                if (customControl.mainContainer.IsVisible && !customControl.IsValid())
                                {
                                    customControl.BackgroundColor = global.customInvalidBackgroundColor;
                                    ret = false;
                                }
                            }

                            break;
                        case "number":
                            switch (_control.ConfigDetails.field_type)
                            {
    							case "float":
    							case "decimal":
        								EntryCustom customNumericControl = ControlListPage.FindCustomControlByName<EntryCustom>(_container, _control.ConfigDetails.field_name);
        								if (customNumericControl != null)
        								{
        									if (customNumericControl.mainContainer.IsVisible && !customNumericControl.IsValid())
        									{
        										customNumericControl.BackgroundColor = global.customInvalidBackgroundColor;
        										ret = false;
        									}
        								}
        								break;
                            }
                            break;
                        case "string_textarea":
                            EditorCustom customEditorControl = ControlListPage.FindCustomControlByName<EditorCustom>(_container, _control.ConfigDetails.field_name);
                            if (customEditorControl != null)
                            {
                                if (customEditorControl.mainContainer.IsVisible && !customEditorControl.IsValid())
                                {
                                    customEditorControl.BackgroundColor = global.customInvalidBackgroundColor;
                                    ret = false;
                                }
                            }
                            break;
                        case "options_select":
                            ComboCustom customSelectOptionsControl = ControlListPage.FindCustomControlByName<ComboCustom>(_container, _control.ConfigDetails.field_name);
                            if (customSelectOptionsControl != null)
                            {
                                //for hierarchical comboboxes
                                if (customSelectOptionsControl.IsHierarchicalCombo(_control.ConfigOptions))
                                {
                                    if (customSelectOptionsControl.mainContainer.IsVisible && !customSelectOptionsControl.IsValid())
                                    {
                                        customSelectOptionsControl.BackgroundColor = global.customInvalidBackgroundColor;
                                        ret = false;
                                        // This break leaves the switch case, so when the top
                                        // picker is invalid, its child pickers are not checked or
                                        // painted in this pass.
                                        break;
                                    }
                                    for (int i = 0; i < customSelectOptionsControl.onlyChildPickers.Count; i++)
                                    {

                                        ComboCustom onlyChildPicker = customSelectOptionsControl.onlyChildPickers[i];
                                        StackLayout pickersStackLayout = (StackLayout)onlyChildPicker.Parent;//any of the picker's parent will do
                                        // A child picker counts as missing only when its layout is
                                        // visible and the whole field is required. Hidden children
                                        // need no selection.
                                        if (pickersStackLayout.IsVisible && _control.IsRequired() && onlyChildPicker.SelectedIndex < 0)
                                        {
                                            onlyChildPicker.BackgroundColor = global.customInvalidBackgroundColor;
                                            ret = false;
                                        }
                                    }
                                }
                                else
                                {
                                    if (customSelectOptionsControl.mainContainer.IsVisible && !customSelectOptionsControl.IsValid())
                                    {
                                        customSelectOptionsControl.BackgroundColor = global.customInvalidBackgroundColor;
                                        ret = false;
                                    }
                                }
                            }
                            break;

                        case "image_image":
                            ImageSelectorCustom customImageControl = ControlListPage.FindCustomControlByName<ImageSelectorCustom>(_container, _control.ConfigDetails.field_name);
                            if (customImageControl != null)
                            {
                                if (customImageControl.IsVisible && !customImageControl.IsValid())
                                {
                                    ret = false;
                                }
                            }
                            break;
                        case "entity_reference_autocomplete":
                            AutocompleteCustom customAutocompleteControl = ControlListPage.FindCustomControlByName<AutocompleteCustom>(_container, _control.ConfigDetails.field_name);
                            if (customAutocompleteControl != null)
                            {
                                if (customAutocompleteControl.mainContainer.IsVisible && !customAutocompleteControl.IsValid())
                                {
                                    customAutocompleteControl.BackgroundColor = global.customInvalidBackgroundColor;
                                    ret = false;
                                }
                            }
                            break;
                        case "computed_field_widget_default":
						ComputedLocallyCustom customComputedControl = ControlListPage.FindCustomControlByName<ComputedLocallyCustom>(_container, _control.ConfigDetails.field_name);
						if (customComputedControl != null)
						{
							if (customComputedControl.mainContainer.IsVisible && !customComputedControl.IsValid())
							{
								customComputedControl.BackgroundColor = global.customInvalidBackgroundColor;
								ret = false;
							}
						}
                            break;
                    }

                }

            }
            catch (Exception ex)
            {
            }

            return ret;

        }

        /// <summary>
        /// Collects every category's stored answers for submission. For each tid in tidTerms, it
        /// loads the draft rows, converts the first record, and adds the result under the tid when
        /// it holds at least one field. Categories never saved, or saved with no values, are left
        /// out. A tid repeated in tidTerms makes Dictionary.Add throw, and the tids collected so
        /// far are returned.
        /// </summary>
        public async Task<Dictionary<string,object>> ReadSubmitParagraphData()
        {
            var containerWithTids = new Dictionary<string, object>();
            try
            {
                foreach (var tid in paragraphCustom.tidTerms)
                {   
                    List<Tuple<DraftTypes, DraftNode>> draftData = await GetParagraphDraftData(paragraphCustom.parentClass.draftTypeDetails.Guid, paragraphCustom.Name, tid);
                    if (draftData.Count != 0)
                    {
                        var container = ReadSubmitParagraphDataForTid(draftData);
                        if (container.submitedControls.Count > 0)
                        {
                            containerWithTids.Add(tid, container.submitedControls);
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
            return containerWithTids;
        }

        /// <summary>
        /// Converts the first draft record into a submit node. Each field becomes a list with one
        /// value object under the "und" key. A select carries its tid, the deepest chosen one of a
        /// hierarchical list. An empty list makes FirstOrDefault return null, and the catch then
        /// returns an empty node.
        /// </summary>
        public SubmitNode ReadSubmitParagraphDataForTid(List<Tuple<DraftTypes, DraftNode>> data)
        {
            SubmitNode _nodeControlList = new SubmitNode(paragraphCustom.Name, paragraphCustom.Name);
            try
            {
                var draftNode = data.FirstOrDefault();
                foreach (var item in draftNode.Item2.draftControls)
                {
                    // A hierarchical select stored as [("Fruit","10"),("Apple","12")] sends
                    // target_id "12", and a flat select sends its stored target_id. Every other
                    // type sends its stored text as value.
                    List<object> submitValueList = new List<object>() { item.Value.type == "options_select"
                        ? new SubmitNodeControlDetails() { target_id = item.Value.listValues != null ? item.Value.listValues.Last().Item2 : item.Value.target_id }
                        : new SubmitNodeControlDetails() { value = item.Value.value } };
                    var valueDetails = new Dictionary<string, List<object>>();
                    valueDetails.Add("und", submitValueList);
                    // Keys are the draft keys: field names for most fields, and the select
                    // widget's Name for selects.
                    _nodeControlList.submitedControls.Add(item.Key, valueDetails);
                }

            }
            catch (Exception ex)
            {

            }
            return _nodeControlList;
        }
    }
}
