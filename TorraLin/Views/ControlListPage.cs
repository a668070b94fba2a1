/*
 * Builds a data-entry form from the JSON control definitions stored for a form type, shows its
 * controls one named section at a time, and saves, restores and submits what the user enters. On
 * first appearance ShowControls creates the section containers and widgets, then either refills
 * them from a stored draft or writes a first silent draft. All draft saves share the key
 * autoSaveDraftTitle, and every widget is found by name inside controlsContainer. Submitting
 * validates the visible controls, checks server and user, and sends repeated-content items and
 * images before the main node that references them. A failed server or user check, or an exception
 * in a later step, saves a ready-for-submission draft instead.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Geolocator;
using System.Linq;
using System.Reflection;

using TorraLin.CustomControls;
using TorraLin.Model;
using TorraLin.Classes;
using TorraLin.JsonClasses;
using TorraLin.Data;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using Plugin.Hud;

namespace TorraLin.Views
{
    /// <summary>
    /// The page keeps all form state in fields, because construction, first appearance, section
    /// navigation, draft saving and submission run as separate calls that must see the same widgets
    /// and drafts. The constructor registers the page in App.controlPage and OnDisappearing clears
    /// that reference, so App.controlPage holds at most this one page.
    /// </summary>
    public class ControlListPage : ContentPage
    {
        // Variables
        public List<ControlNew> controlsList;

        /// <summary>
        /// Main-form draft row paired with its deserialized values. GetDraftData sets it only when
        /// main rows are requested, and PopulateMainFormWithDraftData writes it back into the
        /// widgets.
        /// </summary>
        Tuple<DraftTypes, DraftNode> mainFormData;
        /// <summary>
        /// Main-form image row with its list of pictures; each DraftImage keeps the control name
        /// and slot index that PopulateMainImagesWithDraftData uses to put it back in place.
        /// </summary>
        Tuple<DraftTypes, List<DraftImage>> mainFormImages;

        /// <summary>
        /// Repeated-content item drafts, rebuilt on every GetDraftData call and sorted by
        /// FieldCollectionItemIndex, so once filtered by collection name, position N holds the Nth
        /// stored item of that collection.
        /// </summary>
        List<Tuple<DraftTypes, DraftNode>> fieldCollectionsData;
        /// <summary>
        /// Image rows of repeated-content items. This list is not sorted; items find their pictures
        /// by FieldCollectionItemIndex rather than by position.
        /// </summary>
        List<Tuple<DraftTypes, List<DraftImage>>> fieldCollectionsImages;
        /// <summary>
        /// Local store for form types, drafts and log messages, passed in by the caller and also
        /// handed on to the repeated-content and paragraph widgets.
        /// </summary>
        TorraLinDB database;

        /// <summary>
        /// Set from outside the page after a picture is edited elsewhere. The next OnAppearing
        /// draws it into the image selector whose name equals imageName, then clears it.
        /// </summary>
        public ImageToDraw modifiedImage;

        /// <summary>
        /// Reset to a new empty list each time ShowControls runs, and emptied and dropped by
        /// OnDisappearing.
        /// </summary>
        public List<string> conditionedControlList;
        /// <summary>
        /// Distinct section names in order, plus extraSection once a control without a section is
        /// found. Its order matches the picker items, and its count decides which navigation and
        /// submit buttons ShowNavigateSectionContainer shows.
        /// </summary>
        public List<string> controlSectionsNames;

        /// <summary>
        /// Keeps the three toolbar buttons from being added again, since the page can appear
        /// several times, for example when a page pushed on top of it is popped.
        /// </summary>
        public bool hasAddedIcons;
        /// <summary>
        /// Wraps controlsContainer; FilterControlsBy scrolls it back to the top each time a section
        /// is shown.
        /// </summary>
        public ScrollView scrollPage;
        /// <summary>
        /// Hidden container for the section picker widget. The picker is driven from code and
        /// opened through Focus from the toolbar button.
        /// </summary>
        public StackLayout headerContainer = new StackLayout();
        /// <summary>
        /// Places the header in row 0 and the scroll view in row 1, and fills the whole page
        /// through the absolute layout built in the constructor.
        /// </summary>
        public Grid mainContainer = new Grid();
        /// <summary>
        /// Holds one ControlSection per section name, the catch-all section, and finally the
        /// navigation and submit blocks. It is the root of every FindCustomControlByName lookup on
        /// this page.
        /// </summary>
        public StackLayout controlsContainer = new StackLayout();
        /// <summary>
        /// Holds the optional GPS block above the Save Draft and Submit buttons;
        /// ShowNavigateSectionContainer makes it visible only on the last section, or on the single
        /// one.
        /// </summary>
        public StackLayout submitContainer;
        /// <summary>
        /// Holds the Previous and Next Section buttons. ShowNavigateSectionContainer relies on its
        /// first child being Previous and its last child being Next.
        /// </summary>
        public StackLayout navigateSectionsContainer = new StackLayout();

        public Picker pickerFilter;

        /// <summary>
        /// Latitude and longitude read by ReadGPSData, sent as field_gps on submit. When no
        /// position was read it keeps the default Position value.
        /// </summary>
        public Position currentPosition;
        /// <summary>
        /// Created in ShowControls only when the form has a GPS field; ReadGPSData writes the
        /// coordinates, the address or an error message into it.
        /// </summary>
        public Label gpsDataLabel;

        /// <summary>
        /// Set by CreateControlSections when a control has field_name field_gps. It switches on the
        /// GPS block, the position lookup and the field_gps entry of the submitted node.
        /// </summary>
        public bool isFieldGPS = false;
        /// <summary>
        /// Section name that receives every control whose SectionDetails is null, and the picker
        /// item that shows that section.
        /// </summary>
        public string extraSection = "Other";

        /// <summary>
        /// Supplies sectionPicker, whose SelectedIndexChanged handler set up in the constructor
        /// autosaves, updates the navigation buttons and filters the sections.
        /// </summary>
        PickerCustom pickerCustom = new PickerCustom();

        string CustomerName;//Customer name read from MobileControls AutocompleteCustom
        string LocationName;//Address found for the GPS position
        /// <summary>
        /// Guid under which every draft row of this form is saved: the creation time for a new
        /// form, or the opened draft's Guid, so repeated saves reuse one key.
        /// </summary>
        string autoSaveDraftTitle;

        /// <summary>
        /// When false, OnDisappearing keeps every list and layout, so the form is intact when the
        /// page appears again.
        /// </summary>
        public bool canClearMemory = true;

        /// <summary>
        /// Every repeated-content widget created. RepeatedContentIsCollapsed walks it to close an
        /// open item before section changes, saves and submits.
        /// </summary>
        public List<AutocompleteTagsCustom> repeatedContentsInForms = new List<AutocompleteTagsCustom>();

        /// <summary>
        /// Spinner in the GPS block, running while ReadGPSData waits for a position and an address.
        /// </summary>
        ActivityIndicator searchIndicator = new ActivityIndicator { IsRunning = false, IsVisible = false, HorizontalOptions = new LayoutOptions(LayoutAlignment.Fill, true) };
        ActivityIndicator populateControlsIndicator = new ActivityIndicator { IsRunning = false, IsVisible = false, HorizontalOptions = new LayoutOptions(LayoutAlignment.Fill, true) };
        ActivityIndicator submitIndicator = new ActivityIndicator { IsRunning = false, IsVisible = false, HorizontalOptions = new LayoutOptions(LayoutAlignment.Fill, true) };

        /// <summary>
        /// Set once the first ShowControls attempt ends, even after a failure, so later appearances
        /// never build the controls again.
        /// </summary>
        bool shown;

        /// <summary>
        /// Form type passed in. Its MachineName selects the stored control definitions, names the
        /// submitted node type and starts the submit title; its Department is copied into drafts.
        /// </summary>
        public FormTypes formTypeDetails { get; set; }

        /// <summary>
        /// Null for a new form, otherwise the draft to reopen. SaveDraftForm replaces it with the
        /// newly saved main row, so after ShowControls its Guid equals autoSaveDraftTitle in both
        /// cases.
        /// </summary>
        public DraftTypes draftTypeDetails { get; set; }

        /// <summary>
        /// Builds only the empty layout and hooks the section picker; the widgets themselves are
        /// created later by ShowControls on the first appearance.
        /// </summary>
        public ControlListPage(FormTypes _formTypeDetails, DraftTypes _draftTypeDetails, TorraLinDB _database)
        {
            //Add reference for later memory clearing
            App.controlPage = this;

            //Set custom back button
            NavigationPage.SetHasBackButton(this, Device.RuntimePlatform == Device.iOS ? true : false);
            NavigationPage.SetBackButtonTitle(this, "");
            NavigationPage.SetTitleIconImageSource(this, "navBarLogoGarvetec.png");
     

            database = _database;
    
            //Read Form Data which was sent from the previous page
            formTypeDetails = _formTypeDetails;
            draftTypeDetails = _draftTypeDetails;

            //Set Default Title used if the form is autosaved
            if (draftTypeDetails == null)
            {
                // A new form uses the current time to the second, in yyyy-MM-dd HH:mm:ss form and
                // so 19 characters long, as its draft key and title.
                autoSaveDraftTitle = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
            else
            {
                // A reopened draft keeps its Guid, so later saves use the same key as the rows
                // that were loaded.
                autoSaveDraftTitle = _draftTypeDetails.Guid;
            }
     
            headerContainer = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                Padding = new Thickness(20, 0, 20, 0)
            };

            // Only the first row is declared, with Auto height for the header; the scroll view is
            // placed in row 1 below it.
            mainContainer = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                }
            };

            controlsContainer = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start,
                Padding = new Thickness(20, 20, 20, 20)
            };

            pickerFilter = new Picker()
            {
                Title = "Filter by sections",
                BackgroundColor = global.colorWhiteWatermark,
                TextColor = global.colorBlackText,
                VerticalOptions = LayoutOptions.Start
            };

            submitContainer = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
            };

            //Configuring of the header container
            headerContainer.Children.Add(pickerCustom.Create());
            // The header stays hidden; sections are chosen through the toolbar button, the
            // Previous and Next buttons, or the jump to a failed section after validation.
            headerContainer.IsVisible = false;

            //Configuring the Scroll View
            scrollPage = new ScrollView
            {
                Content = controlsContainer
            };
    
            //Configuring the main container
            mainContainer.Children.Add(headerContainer, 0, 0);
            mainContainer.Children.Add(scrollPage, 0, 1);


            //Configuring the Absolute Layout
            AbsoluteLayout absoluteLayout = new AbsoluteLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };

            // Proportional bounds of 0, 0, 1, 1 with AbsoluteLayoutFlags.All make the grid cover
            // the whole absolute layout.
            absoluteLayout.Children.Add(mainContainer, new Rectangle(0, 0, 1d, 1d), AbsoluteLayoutFlags.All);


            // Setting the full layout
            Content = absoluteLayout;
            Content.BackgroundColor = Color.White;
     
            //Attach events
            pickerCustom.sectionPicker.SelectedIndexChanged += (object sender, EventArgs args) =>
            {
                // Runs first so the section being left is saved. It is async void and returns at
                // its first await, so the steps below do not wait for the save to finish. It skips
                // the save when the new index is 0.
                AutosaveDraft();
                // Reads the new SelectedIndex to decide which navigation and submit buttons are
                // visible.
                ShowNavigateSectionContainer();

            // A negative index means nothing is selected; only a real selection filters the
            // sections, by the chosen item's text.
            int itemIndex = pickerCustom.sectionPicker.SelectedIndex;
            if (itemIndex >= 0)
            {
                FilterControlsBy(pickerCustom.sectionPicker.Items.ElementAt(itemIndex));
            }

            };
        }

        /// <summary>
        /// Toolbar items are built on every appearance but added only once. A pending modifiedImage
        /// is applied before the first-time check, so an edited picture is drawn whenever the user
        /// returns. The controls are built only on the first appearance, under a blocking HUD.
        /// </summary>
        protected override async void OnAppearing()
        {
            //Reset toolbar buttons
            ToolbarItem btnTbSection = new ToolbarItem
            {
                IconImageSource = "Sections.png",
                Text = "Select Section",
                Command = new Command(() =>
                {
                    // Toolbar commands pass a null sender and null args; the click handlers treat
                    // a null sender as a source that is not a button.
                    BtnSection_Clicked(null, null);
                })
            };

            ToolbarItem btnTbSubmit = new ToolbarItem
            {
                IconImageSource = "Submit.png",
                Text = "Submit form",
                Command = new Command(() =>
                {
                    BtnSubmit_Clicked(null, null);
                })
            };

            ToolbarItem btnTbSaveDraft = new ToolbarItem
            {
                IconImageSource = "Save.png",
                Text = "Save draft",
                Command = new Command(() =>
                {
                    BtnSaveDraft_Clicked(null, null);
                })
            };

            if (hasAddedIcons == false)
            {
                this.ToolbarItems.Add(btnTbSection);
                this.ToolbarItems.Add(btnTbSubmit);
                this.ToolbarItems.Add(btnTbSaveDraft);

                hasAddedIcons = true;
            }

            //Setting image which has been added
            if (modifiedImage != null)
            {
                try
                {
                    // The selector is looked up by the picture's control name. If none matches,
                    // modifiedImage is kept and tried again on the next appearance.
                    ImageSelectorCustom imgSelector = FindCustomControlByName<ImageSelectorCustom>(controlsContainer, modifiedImage.imageName);
                    if (imgSelector != null)
                    {
                        ImageSelectorCustom.InvalidateImage(modifiedImage, imgSelector);
                        modifiedImage = null;
                    }
                }
                catch (Exception) { }
            }

            //Generating controls
            if (shown == false)
            {
                // base.OnAppearing is called only inside this branch, that is, on the first
                // appearance.
                base.OnAppearing();

                var hud = CrossHud.Current;
                hud.Show("Loading controls...", maskType: MaskType.Black);
                // Awaited so the HUD stays up until sections, widgets, draft values and buttons
                // are all in place.
                await ShowControls();
                hud.Dismiss();
            }
        }

        /// <summary>
        /// Order matters here: sections must exist before widgets are placed in them, widgets
        /// before draft values are written into them, and the footer comes last so it sits below
        /// every section. Setting the picker index to 0 at the end raises SelectedIndexChanged,
        /// which shows the first section and its buttons. Any exception skips the rest of the
        /// build, but the finally block still marks the page as shown.
        /// </summary>
        async Task ShowControls()
        {
            try
            {
                //Reading data from form type
                FormTypes formType = await database.GetFormTypeByMachineName(formTypeDetails.MachineName);
                // The control definitions are stored as a JSON array on the form type row and
                // become the working list that every later build, read, validation and submit
                // walks.
                controlsList = JsonConvert.DeserializeObject<List<ControlNew>>(formType.JsonControlsList);
                conditionedControlList = new List<string>();

                // Besides creating the sections, this removes the GPS entry and entries without
                // ConfigDetails from controlsList, so CreateMobileControls and later readers never
                // meet them.
                CreateControlSections();
                CreateMobileControls(controlsContainer, controlsList);

                //Verify if there are any drafts
                if (draftTypeDetails != null)
                {
                    // false means the main-form rows are read as well as the repeated-content
                    // rows.
                    await GetDraftData(draftTypeDetails.Guid, false);
                    PopulateMainFormWithDraftData();
                    PopulateMainImagesWithDraftData();
                    // Adds item slots so each stored repeated-content item has a place on screen.
                    PopulateFieldCollectionWithEmptyDynamicContainers();
                }
                else
                {
                    // A new form gets a silent, not-ready draft at once, which also sets
                    // draftTypeDetails so later steps, such as sending repeated content, can read
                    // its Guid.
                    await SaveDraftForm(controlsList, false, false);
                }

            
                //Add submit container with buttons, section navigation logic
                StackLayout footerlayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Padding = new Thickness(0, 20, 0, 0)
                };


                // Add controls: Save as draft, Submit

                Button btnSaveDraft = new ButtonCustom
                {
                    CornerRadius = 0,
                    BackgroundColor = global.colorOrangeTertiary,
                    FontFamily = global.fontFamilyBold,
                    FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    TextColor = Color.White,
                    Text = "Save Draft"
                };
                btnSaveDraft.Clicked += BtnSaveDraft_Clicked;

                Button btnSubmit = new ButtonCustom
                {
                    CornerRadius = 0,
                    BackgroundColor = global.colorOrangeTertiary,
                    FontFamily = global.fontFamilyBold,
                    FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    TextColor = Color.White,
                    Text = "Submit Form"
                };
                btnSubmit.Clicked += BtnSubmit_Clicked;

                footerlayout.Children.Add(btnSaveDraft);
                footerlayout.Children.Add(btnSubmit);

                // The GPS block goes into submitContainer, so it is seen only where the submit
                // buttons are seen.
                if (isFieldGPS)
                {

                    //Add first GPS Stacklayout
                    StackLayout gpsLayout = new StackLayout { BackgroundColor = global.colorWhiteWatermark, Padding = new Thickness(10, 12, 10, 10) };
                    Label lblLocationTitle = new Label
                    {
                        FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                        FontFamily = global.fontFamilyRegular,
                        TextColor = global.colorBlackText,
                        Text = "GPS Location"
                    };

                    gpsDataLabel = new Label
                    {
                        FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                        FontFamily = global.fontFamilyRegular,
                        TextColor = global.colorBlackText
                    };

                    gpsLayout.Children.Add(lblLocationTitle);
                    gpsLayout.Children.Add(searchIndicator);
                    gpsLayout.Children.Add(gpsDataLabel);
                    submitContainer.Children.Add(gpsLayout);

                    submitContainer.Padding = new Thickness(0, 20, 0, 0);
                }


                //Add last Stacklayout
                submitContainer.Children.Add(footerlayout);


                //Chapter (Section) navigation container
                navigateSectionsContainer = new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.StartAndExpand, Orientation = StackOrientation.Horizontal, Padding = new Thickness(0, 20, 0, 0) };
                var btnSectionBack = new ButtonCustom
                {
                    BackgroundColor = global.colorOrangeTertiary,
                    FontFamily = global.fontFamilyBold,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    TextColor = Color.White,
                    FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                    Text = "Previous Section",
                    CornerRadius = 0
                };
                btnSectionBack.Clicked += BtnBack_Clicked;

                var btnSectionForward = new ButtonCustom
                {
                    BackgroundColor = global.colorOrangeTertiary,
                    FontFamily = global.fontFamilyBold,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    TextColor = Color.White,
                    FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                    Text = "Next Section",
                    CornerRadius = 0
                };
                btnSectionForward.Clicked += BtnForward_Clicked;


                //Add buttons to container
                navigateSectionsContainer.Children.Add(btnSectionBack);
                navigateSectionsContainer.Children.Add(btnSectionForward);


                //Add to content page
                controlsContainer.Children.Add(navigateSectionsContainer);
                controlsContainer.Children.Add(submitContainer);
                // A picker starts at index -1, so setting 0 raises SelectedIndexChanged;
                // AutosaveDraft skips index 0, so no second save is made here.
                pickerCustom.sectionPicker.SelectedIndex = 0;
            }
            catch (Exception) { }
            finally
            {
                // GPS lookup starts only after the page is built, so gpsDataLabel exists; if
                // building failed before the label was made, there is nowhere to show it.
                if (isFieldGPS && gpsDataLabel != null)
                {
                    ReadGPSData();
                }
                // Set even after a failure, so OnAppearing will not run ShowControls again.
                shown = true;
            }
        }

        /// <summary>
        /// Walks controlsList once to collect section names, find the GPS control and note entries
        /// without ConfigDetails, then removes those entries and creates one ControlSection per
        /// distinct name, followed by the catch-all section. Example: sections A, B, A and one GPS
        /// entry give picker items A and B, containers A, B and Other, and a list without the GPS
        /// entry. Errors are swallowed, leaving whatever was built so far.
        /// </summary>
        void CreateControlSections()
        {
            List<int> emptyControlIndexes = new List<int>();
            try
            {
                int indexOfGpsControl = 0;
                List<string> temporarySectionList = new List<string>();

                foreach (ControlNew control in controlsList)
                {
                    if (control.ConfigDetails == null)
                    {
                        // Only recorded here, because removing items inside the foreach would
                        // break the enumeration.
                        emptyControlIndexes.Add(controlsList.IndexOf(control));
                    } 
                    else
                    {
                        if (control.SectionDetails != null)
                        {
                            temporarySectionList.Add(control.SectionDetails);
                        }

                        // If several controls had field_name field_gps, the index of the last one
                        // found is kept.
                        if (control.ConfigDetails.field_name == "field_gps")
                        {
                            indexOfGpsControl = controlsList.IndexOf(control);
                            isFieldGPS = true;
                        }
                    }
                }

                // Remove GPS control
                if (isFieldGPS)
                {
                    // The GPS entry is taken out of the list so it never becomes a normal control;
                    // its value is read from currentPosition at submit time instead.
                    controlsList.RemoveAt(indexOfGpsControl);
                }

                //Remove empty controls that might have been included in the JSON config file that we received from the server
                if (emptyControlIndexes.Count() > 0)
                {
                    // Runs after the GPS removal; the predicate removes by content, so the index
                    // shift caused by the earlier RemoveAt does not matter.
                    controlsList.RemoveAll(control => control.ConfigDetails == null);
                }

                //Create section in the form
                controlSectionsNames = temporarySectionList.Distinct().ToList();

                if (controlSectionsNames.Count() > 0)
                {
                    foreach (string item in controlSectionsNames)
                    {
                        pickerCustom.sectionPicker.Items.Add(item);
                        // The picker item and the section container are added in the same step, so
                        // picker position N matches the Nth named section.
                        controlsContainer.Children.Add(CreateSectionWithName(item));
                    }
                }

                //Create the last section for the form if no fields belong to a specific section
                controlsContainer.Children.Add(CreateSectionWithName(extraSection));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Sections are found later by sectionName, both when widgets are placed and when
        /// FilterControlsBy picks the one to show.
        /// </summary>
        ControlSection CreateSectionWithName(string sectionName)
        {
            return new ControlSection
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                sectionName = sectionName
            };
        }

        /// <summary>
        /// Each control is offered to every child of controlsContainer: it lands in the section
        /// whose name equals its SectionDetails, or in the catch-all section when it has none. The
        /// foreach casts each child to ControlSection, so this must run before the navigation and
        /// submit blocks are added to the container. Any exception ends the loop for the remaining
        /// controls.
        /// </summary>
        void CreateMobileControls(StackLayout _controlsContainer, List<ControlNew> _controlsList)
        {
            try
            {
                foreach (ControlNew control in _controlsList)
                {
                    foreach (ControlSection section in controlsContainer.Children)
                    {
                        if (control.SectionDetails == section.sectionName)
                        {
                            CreateControlAndAddToSection(control, section);
                        }
                        else if (control.SectionDetails == null && section.sectionName == extraSection)
                        {
                            // The catch-all section joins the picker and controlSectionsNames on
                            // the first control without a section, and being appended last it
                            // becomes the final picker item.
                            if (pickerCustom.sectionPicker.Items.Contains(extraSection) == false)
                            {
                                controlSectionsNames.Add(extraSection);
                                pickerCustom.sectionPicker.Items.Add(extraSection);
                            }
                         
                            CreateControlAndAddToSection(control, section);
                        }
                    }
                }
            } catch (Exception) { }
        }

        /// <summary>
        /// Maps the control's type string, and for number its field_type, to a widget factory and
        /// adds the widget to the section. Types not listed, and number fields other than integer,
        /// float or decimal, produce no widget, and the read, validation and draft methods have no
        /// case for them either.
        /// </summary>
        void CreateControlAndAddToSection(ControlNew control, ControlSection section) 
        {
            switch (control.type)
            {
                case "label_field_widget_default":
                    section.Children.Add(new TextCustom().Create(control)); //This control is not used for form submission
                    break;
                case "string_textfield":
                    section.Children.Add(new EntryCustom().Create(control, "", this, null, 0));
                    break;
                case "string_textarea":
                    section.Children.Add(new EditorCustom().Create(control, "", this, null, 0));
                    break;
                case "datetime_default":
                    section.Children.Add(new DateTimeCustom().Create(control, "", this, null, 0));
                    break;
                case "email_default":
                    section.Children.Add(new EmailCustom().Create(control, "", this, null, 0));
                    break;
                case "boolean_checkbox":
                    section.Children.Add(new SwitchCustom().Create(control, "", this, null, 0));
                    break;
                case "number":
                    var fieldType = control.ConfigDetails.field_type;

                    switch (fieldType)
                    {
                        case "integer":
                            // Integer fields get a slider, whose label text is what drafts and
                            // submits store.
                            section.Children.Add(new SliderCustom().Create(control, "", this, null, 0));
                            break;
                        case "float":
                        case "decimal":
                            // Float and decimal fields are later found as EntryCustom when they
                            // are read, validated and saved.
                            section.Children.Add(new NumericCustom().Create(control, "", this, null, 0));
                            break;
                        default:
                            break;
                    }
                    break;
                case "link_default":
                    section.Children.Add(new LinkCustom().Create(control, "", this, null, 0));
                    break;
                case "options_select":
                    section.Children.Add(new ComboCustom().Create(control, "", this, null, 0));
                    break;
                case "image_image":
                    section.Children.Add(new ImageSelectorCustom().Create(control, 0, "", this, null, 0));
                    break;
                case "entity_reference_autocomplete":
                    section.Children.Add(new AutocompleteCustom().Create(control, "", this, null, 0));
                    break;
                case "inline_entity_form_simple":
                    AutocompleteTagsCustom autoTags = new AutocompleteTagsCustom();
                    section.Children.Add(autoTags.CreateMain(control, this, database));
                    // Kept in repeatedContentsInForms as well as in the section, so open items can
                    // be collapsed before navigation, saves and submits.
                    repeatedContentsInForms.Add(autoTags);
                    break;
                case "computed_field_widget_default":
                    section.Children.Add(new ComputedLocallyCustom().Create(control, "", this, null, 0));
                    break;
                case "entity_reference_paragraphs":
                    section.Children.Add(new ParagraphCustom().CreateMain(control, this, database));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Opens the section picker only after every repeated-content item is closed; if closing
        /// reports false, the tap does nothing.
        /// </summary>
        async void BtnSection_Clicked(object sender, EventArgs e)
        {
            // This is used to hide or show controls, not to navigate to another page

            bool areRepeatedContentsCollapsed = await RepeatedContentIsCollapsed();

            if (areRepeatedContentsCollapsed == true)
            {
                pickerCustom.sectionPicker.Focus();//Forms bug
            }
        }

        /// <summary>
        /// Serves both the footer button and the toolbar item. A footer button is disabled while
        /// SubmitForm runs, so it cannot be tapped twice; the toolbar passes null, so a new
        /// unattached ButtonCustom takes its place and the disable and enable steps have no visible
        /// effect.
        /// </summary>
        async void BtnSubmit_Clicked(object sender, EventArgs e)
        {
            bool areRepeatedContentsCollapsed = await RepeatedContentIsCollapsed();

            if (areRepeatedContentsCollapsed == true)
            {
                ButtonCustom btnSubmit = sender as ButtonCustom ?? new ButtonCustom();
                try
                {
                    if (sender is Button)
                    {
                        btnSubmit.IsEnabled = false;
                    }

                    await SubmitForm(controlsList);
                }
                catch (Exception) { }
                finally
                {
                    // Re-enabled in finally, so the button works again after success, a failed
                    // submit or an exception.
                    if (btnSubmit.IsEnabled != true)
                    {
                        btnSubmit.IsEnabled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Moves one section back, never below the first, and only after every repeated-content
        /// item is closed.
        /// </summary>
        async void BtnBack_Clicked(object sender, EventArgs e)
        {
            bool areRepeatedContentsCollapsed = await RepeatedContentIsCollapsed();

            if (areRepeatedContentsCollapsed == true)
            {
                int index = pickerCustom.sectionPicker.SelectedIndex - 1;

                if (index < 0)
                    index = 0;

                pickerCustom.sectionPicker.SelectedIndex = index;
            }
        }

        /// <summary>
        /// The Next button is hidden on the last section by ShowNavigateSectionContainer, so this
        /// is normally reached only when a later section exists.
        /// </summary>
        async void BtnForward_Clicked(object sender, EventArgs e)
        {
            bool areRepeatedContentsCollapsed = await RepeatedContentIsCollapsed();

            if (areRepeatedContentsCollapsed == true)
            {
                int index = pickerCustom.sectionPicker.SelectedIndex + 1;
                pickerCustom.sectionPicker.SelectedIndex = index;
            }
        }

        /// <summary>
        /// Returns true when no repeated-content widget has an item open. Otherwise it asks the
        /// first widget with expandedIndex above zero to close it, returns that widget's answer and
        /// stops, so at most one widget is closed per call.
        /// </summary>
        async Task<bool> RepeatedContentIsCollapsed()
        {
            bool allCollapsed = true;

            if (repeatedContentsInForms.Count > 0)
            {
                foreach (AutocompleteTagsCustom tagsCustom in repeatedContentsInForms)
                {
                    if (tagsCustom.autocompleteTagsCustom.expandedIndex > 0)
                    {
                        allCollapsed = await tagsCustom.HideExpandedRepeatedContent();
                        break;
                    }
                }
            }

            return allCollapsed;
        }

        /// <summary>
        /// Manual save: the draft is not marked ready and a confirmation alert follows; the button
        /// is handled as in BtnSubmit_Clicked.
        /// </summary>
        async void BtnSaveDraft_Clicked(object sender, EventArgs e)
        {
            bool areRepeatedContentsCollapsed = await RepeatedContentIsCollapsed();

            if (areRepeatedContentsCollapsed == true)
            {
                ButtonCustom btnDraft = sender as ButtonCustom ?? new ButtonCustom();
                try
                {
                    if (sender is Button)
                    {
                        btnDraft.IsEnabled = false;
                    }

                    await SaveDraftForm(controlsList, false, true); //We do not mark it ready for submission, Yes we want an alert that it was saved as draft
                }
                catch (Exception) { }
                finally
                {
                    if (btnDraft.IsEnabled != true)
                    {
                      btnDraft.IsEnabled = true;
                    }
                }
            }
        }

        //Save draft of the form so the user does not loose his data in case of a crash or other problems
        async void AutosaveDraft()
        {
            // Skips index 0, which ShowControls sets when the page is first built. Example: moving
            // from the third section to the second saves, while moving from the second to the
            // first does not.
            if (pickerCustom.sectionPicker.SelectedIndex != 0)
            {
                var hud = CrossHud.Current;
                // The HUD blocks input while the silent save reads every widget.
                hud.Show("Loading section...", maskType: MaskType.Black);
                await SaveDraftForm(controlsList, false, false);
                hud.Dismiss();
            }

        }

        /// <summary>
        /// Shows only the ControlSection whose sectionName equals the picked name and hides every
        /// other section; other children of controlsContainer are left alone. Example: picking B
        /// with sections A, B and Other shows B and hides A and Other.
        /// </summary>
        void FilterControlsBy(string filter)
        {
            foreach (View item in controlsContainer.Children)
            {
                if (item is ControlSection)
                {
                    ControlSection section = (ControlSection)item;
                    if (section.sectionName == filter)
                    {
                        section.IsVisible = true;
                        // Scrolls to the top without animation and is not awaited, so filtering
                        // ends without waiting for the scroll.
                        scrollPage.ScrollToAsync(0, 0, false);
                    }
                    else
                    {
                        section.IsVisible = false;
                    }
                }
            }
        }

        /// <summary>
        /// Picks the buttons from the picker index and the section count: the first of several
        /// shows only Next, a middle one shows Previous and Next, the last shows Previous plus the
        /// submit block, and a single section hides navigation and shows only the submit block.
        /// Example with three sections: index 0 Next, index 1 both, index 2 Previous with Save
        /// Draft and Submit.
        /// </summary>
        void ShowNavigateSectionContainer()
        {
            if (pickerCustom.sectionPicker.SelectedIndex == 0 && controlSectionsNames.Count() > 1)
            {
                navigateSectionsContainer.IsVisible = true;
                submitContainer.IsVisible = false;
                navigateSectionsContainer.Children.First().IsVisible = false;
                navigateSectionsContainer.Children.Last().IsVisible = true;
            }
            else if (pickerCustom.sectionPicker.SelectedIndex == 0 && controlSectionsNames.Count() == 1)
            {
                navigateSectionsContainer.IsVisible = false;
                submitContainer.IsVisible = true;
            }
            else if (pickerCustom.sectionPicker.SelectedIndex >= 1 && pickerCustom.sectionPicker.SelectedIndex < controlSectionsNames.Count() - 1)
            {
                navigateSectionsContainer.IsVisible = true;
                submitContainer.IsVisible = false;

                navigateSectionsContainer.Children.First().IsVisible = true;
                navigateSectionsContainer.Children.Last().IsVisible = true;
            }
            else if (pickerCustom.sectionPicker.SelectedIndex == controlSectionsNames.Count() - 1)
            {
                // With a single section index 0 also equals Count - 1, but the earlier branch
                // matches first, so this branch is reached only with two or more sections.
                navigateSectionsContainer.IsVisible = true;
                submitContainer.IsVisible = true;

                navigateSectionsContainer.Children.First().IsVisible = true;
                navigateSectionsContainer.Children.Last().IsVisible = false;
            }
        }

        /// <summary>
        /// Reads one position, reverse-geocodes it and writes the result into gpsDataLabel while
        /// the spinner runs. It is async void and started from the finally block of ShowControls,
        /// so the page is usable while it waits; a submit made before it finishes sends whatever
        /// currentPosition holds.
        /// </summary>
        async void ReadGPSData()
        {
            try
            {
                searchIndicator.IsVisible = true;
                searchIndicator.IsRunning = true;

                var locator = CrossGeolocator.Current;
                // Plugin.Geolocator takes DesiredAccuracy in metres.
                locator.DesiredAccuracy = 100;

                // Waits at most 20 seconds; no cancellation token is passed, and heading is
                // requested.
                var position = await locator.GetPositionAsync(TimeSpan.FromSeconds(20), null, true);
                
                // Stored before the address lookup, so the coordinates are kept even if geocoding
                // throws afterwards.
                currentPosition = new Position(position.Latitude, position.Longitude);
                // if you want to get found addresses
                var foundAddresses = await new Geocoder().GetAddressesForPositionAsync(currentPosition);
                // Only the first address is used. With none, the label says the location could not
                // be retrieved, although currentPosition has already been set.
                LocationName = foundAddresses.FirstOrDefault();

                if (LocationName != null)
                {
                    // Multi-line addresses are flattened onto one line, line breaks becoming comma
                    // separators; this text also goes into the submit title.
                    LocationName = LocationName.Replace("\n", ", ").Replace("\r", " ");
                    gpsDataLabel.Text = "Latitude: " + currentPosition.Latitude + Environment.NewLine + "Longitude: " + currentPosition.Longitude + Environment.NewLine + "Address: " + LocationName;
                }
                else
                {
                    gpsDataLabel.Text = "Could not retrieve your location";
                }

            }
            catch (Exception e)
            {
                // Any exception shows its message in the label in place of coordinates.
                gpsDataLabel.Text = e.Message;

            }
            finally
            {
                searchIndicator.IsVisible = false;
                searchIndicator.IsRunning = false;
            }
        }

        //Send to API
        public async Task SubmitForm(List<ControlNew> _controlsList)
        {
            // Steps: validate every visible control and jump to a failed section, check server and
            // user, build the title, read the node (which already sends repeated-content items),
            // upload the main images and add their file ids, then send the node. A response with a
            // nid counts as success and closes the page; any other response keeps the form open
            // and shows the raw response. Offline, an invalid user or an exception saves a
            // ready-for-submission draft instead.
            var hud = CrossHud.Current;
            
            try
            {
                // Section to scroll up to in case of errors
                Tuple<bool, string> validations;
                hud.Show("The form is being submitted. Please wait..", -1f, MaskType.Black);
                string submitResponse;

                //Form goes here
                if (controlsContainer.Children.Count > 0)
                {
                    // Also copies CustomerName from the autocomplete control, which the title
                    // built below uses, so validation must run before the title is assembled.
                    validations = ValidateControls(_controlsList, controlsContainer);
                    bool controlsvalid = validations.Item1;
                    string sectionName = validations.Item2;

                    //Validate the form
                    if (controlsvalid == false)
                    {
                        hud.Dismiss();

                        // Controls in the catch-all section have no SectionDetails, so when the
                        // last failure is there the general message is shown and no section is
                        // selected.
                        if (sectionName == "" || sectionName == null)
                        {
                            await DisplayAlert("Validation", "The controls that did not pass validation were marked with the color red. Please validate your entry.", "Ok");
                        }
                        else
                        {
                            await DisplayAlert("Validation", sectionName + " has controls that did not pass validation. Please validate your entry.", "Ok");
                            // Jumps to the failed section through the picker, which also runs the
                            // picker handler: autosave, button update and filtering.
                            int secNum = pickerCustom.sectionPicker.Items.IndexOf(sectionName);
                            pickerCustom.sectionPicker.SelectedIndex = secNum;
                        }
                    }
                    else
                    {
                        bool isServerOnline = await JsonService.IsServerOnline();

                        if (isServerOnline == true)
                        {
                            bool isUserValid = await JsonService.IsUserValid(global.loggedUser);

                            if (isUserValid == true)
                            {
                                // Title pieces are the form machine name, customer, address and
                                // project leader cut to 8 characters each, and the timestamp cut
                                // to its yyyy-MM-dd part, joined by dashes. A missing piece
                                // becomes empty, so a form without a customer gets two dashes in a
                                // row.
                                string[] valuesForSubmitOfflineTitle = { TruncateLongString(formTypeDetails.MachineName, 8), "-", TruncateLongString(CustomerName, 8), "-", TruncateLongString(LocationName, 8), "-", TruncateLongString(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), 10), "-", TruncateLongString(global.loggedUser.ProjectLeader, 8) };
                                string submitOfflineTitle = string.Concat(valuesForSubmitOfflineTitle);

                                // Reads the main node; for repeated-content controls this call
                                // itself sends one node per item to the server.
                                SubmitNode submitNode = await ReadDataFromMobileControls(formTypeDetails.MachineName, submitOfflineTitle, _controlsList);
                                List<SubmitImage> imagesListToSubmit = ReadImagesFromMobileControls(_controlsList, controlsContainer);

                                foreach (SubmitImage submitImage in imagesListToSubmit)
                                {
                                    // Pictures are uploaded one by one before the node, because
                                    // the node must carry each uploaded file id.
                                    submitResponse = await JsonService.SubmitImage(submitImage);
                                    // The first returned fid is used as the file reference; a
                                    // response with no fid throws, and the catch below keeps the
                                    // form as a draft.
                                    List<ImageResponseDetails> fids = JsonService.GetImageResponse(submitResponse).fid;
                                    
                                    ((List<SubmitNodeControlDetails>)submitNode.submitedControls[submitImage.Name]).Add(
                                        new SubmitNodeControlDetails
                                        {
                                            alt = "pic_" + formTypeDetails?.ToString(),
                                            target_id = fids[0].value,
                                        });

                                    // Progress is updated after each upload, for example 2 of 3
                                    // after the second picture.
                                    hud.Show("Submitting images: " + (imagesListToSubmit.IndexOf(submitImage) + 1).ToString() + " of " + imagesListToSubmit.Count().ToString(), -1f, MaskType.Black);
                                }

                                submitResponse = await JsonService.SubmitNode(submitNode);
                                NodeResponse nodeResponse = JsonService.GetNodeResponse(submitResponse);

                                // A null response or a response without a nid is treated as a
                                // failed submit and the form stays open.
                                if (nodeResponse != null && nodeResponse.nid != null)
                                {
                                    await database.AddLogMessage("The form '" + submitOfflineTitle + "' has been submitted");

                                    hud.Dismiss();
                                    await DisplayAlert("Submit status", "The form '" + submitOfflineTitle + "' has been submitted", "OK");
                                  
                                    // Popping the page is posted to the main thread and not
                                    // awaited.
                                    Device.BeginInvokeOnMainThread(() => {
                                        Navigation.PopAsync();
                                    });
                                }
                                else
                                {
                                    hud.Dismiss();
                                    await DisplayAlert("Submit status", "There were errors when trying to submit the form: " + submitResponse, "OK");
                                }
                            }
                            else
                            {
                                hud.Dismiss();
                                await DisplayAlert("Warning", "The logged user is no longer valid on the server. The form will be saved as draft", "OK");

                                // The opened draft is removed before a fresh ready draft is
                                // written.
                                if (draftTypeDetails != null) {
                                    await database.DeleteMainDraftForGuid(draftTypeDetails.Guid);
                                }

                                // true, true: the draft is marked ready for submission and
                                // confirmed with an alert.
                                await SaveDraftForm(_controlsList, true, true);
                            }
                        }
                        else
                        {
                            hud.Dismiss();
                            await DisplayAlert("Warning", "There is no connection with the server. The form will be saved as draft", "OK");

                            if (draftTypeDetails != null) {
                                await database.DeleteMainDraftForGuid(draftTypeDetails.Guid);
                            }

                            await SaveDraftForm(_controlsList, true, true);
                        }

                    }
                }
            }
            catch (Exception)
            {
                // Failures from reading, uploading or sending all end here and keep the form as a
                // ready draft.
                hud.Dismiss();
                await DisplayAlert("Warning", "There were errors when trying to submit the form. The form will be saved as draft", "OK");
                await SaveDraftForm(_controlsList, true, true);
            }
            finally
            {
               // Dismissed again in finally so no path leaves the HUD showing.
               hud.Dismiss();
            }
        }

        /// <summary>
        /// Returns at most maxLength characters, and an empty string for null. Example:
        /// ("inspection", 8) gives "inspecti" and ("abc", 8) gives "abc".
        /// </summary>
        string TruncateLongString(string str, int maxLength)
        {
            if (str != null)
            {
                return str.Substring(0, Math.Min(str.Length, maxLength));
            }
            else
            {
                return "";
            }
        }

        //Used for submitting offline
        async Task<SubmitNode> ReadDataFromMobileControls(string _nodeType, string _nodeTitle, List<ControlNew> _controlsList)
        {
            // Builds the server node keyed by each control's Name, adding only controls whose
            // container is visible, so fields hidden by conditions are left out. Each value is a
            // one-item list, except images, which SubmitForm fills after upload, and repeated
            // content, filled with the ids of items sent here. Dictionary.Add throws on a second
            // control with the same Name, which ends the submit through the rethrow below.
            SubmitNode submitNode = new SubmitNode(_nodeType, _nodeTitle);

            try
            {
                //Adding GPS data
                if (isFieldGPS)
                {
                    submitNode.submitedControls.Add("field_gps", new List<object>{new SubmitNodeControlDetails
                    {
                        // Comma decimal separators from the current culture are turned into dots.
                        // Example: latitude 52,37 and longitude 4,89 become "52.37, 4.89".
                        value = currentPosition.Latitude.ToString().Replace(",", ".") + ", " + currentPosition.Longitude.ToString().Replace(",", "."),
                    }
                    });
                }

                // Add pickers data
                foreach (ControlNew control in _controlsList)
                {
                    switch (control.type)
                    {
                        case "string_textfield":
                        case "email_default":
                            EntryCustom stringFieldCustom = FindCustomControlByName<EntryCustom>(this.controlsContainer, control.ConfigDetails.field_name);
                            // The lookup matches a widget's Name against the definition's
                            // field_name, so the key stored below is that same field_name.
                            if (stringFieldCustom.mainContainer.IsVisible == true)
                            {
                                submitNode.submitedControls.Add(stringFieldCustom.Name, new List<object> { new SubmitNodeControlDetails { value = stringFieldCustom.Text } });
                            }

                            break;
                        case "link_default":
                            EntryCustom stringLinkCustom = FindCustomControlByName<EntryCustom>(this.controlsContainer, control.ConfigDetails.field_name);

                            if (stringLinkCustom.mainContainer.IsVisible == true)
                            {
                                // Links are sent under uri rather than value.
                                submitNode.submitedControls.Add(stringLinkCustom.Name, new List<object> { new SubmitNodeControlDetails { uri = stringLinkCustom.Text } });
                            }
                            break;
                        case "string_textarea":
                            EditorCustom stringAreaCustom = FindCustomControlByName<EditorCustom>(this.controlsContainer, control.ConfigDetails.field_name);
                            if (stringAreaCustom.mainContainer.IsVisible == true)
                            {
                                submitNode.submitedControls.Add(stringAreaCustom.Name, new List<object> { new SubmitNodeControlDetails { value = stringAreaCustom.Text } });
                            }

                            break;
                        case "datetime_default":
                            DateTimeCustom dateCustom = FindCustomControlByName<DateTimeCustom>(this.controlsContainer, control.ConfigDetails.field_name);

                            if (dateCustom.IsVisible == true)
                            {
                                // Date and time pickers are joined ISO style: the date as
                                // yyyy-MM-dd, a T, then the time of day as hh:mm:ss; 9 hours 5
                                // minutes gives T09:05:00.
                                string dateTimeValue = dateCustom.DateRef.Date.Date.ToString("yyyy-MM-dd") + "T" + dateCustom.TimeRef.Time.ToString(@"hh\:mm\:ss");
                                submitNode.submitedControls.Add(dateCustom.Name, new List<object> { new SubmitNodeControlDetails { value = dateTimeValue } });
                            }

                            break;
                        case "boolean_checkbox":
                            SwitchCustom booleanCustom = FindCustomControlByName<SwitchCustom>(this.controlsContainer, control.ConfigDetails.field_name);

                            if (booleanCustom.mainContainer.IsVisible == true)
                            {
                                // Switches are sent as "1" or "0".
                                string boolValue = booleanCustom.IsToggled ? "1" : "0";
                                submitNode.submitedControls.Add(booleanCustom.Name, new List<object> { new SubmitNodeControlDetails { value = boolValue } });
                            }

                            break;
                        case "number":

                            var fieldType = control.ConfigDetails.field_type;
 
                                switch (fieldType)
                            {
                                case "integer":
                                    SliderCustom integerCustom = FindCustomControlByName<SliderCustom>(this.controlsContainer, control.ConfigDetails.field_name);
                                    if (integerCustom.mainContainer.IsVisible == true)
                                    {
                                        // The value comes from the slider's label text, not from
                                        // the slider position.
                                        string sliderValue = integerCustom.lblSliderValue.Text;
                                        submitNode.submitedControls.Add(integerCustom.Name, new List<object> { new SubmitNodeControlDetails { value = sliderValue } });
                                    }
                                    break;
                                case "float":
                                case "decimal":
                                    EntryCustom numericFieldCustom = FindCustomControlByName<EntryCustom>(this.controlsContainer, control.ConfigDetails.field_name);
                                    if (numericFieldCustom.mainContainer.IsVisible == true)
                                    {
                                        submitNode.submitedControls.Add(numericFieldCustom.Name, new List<object> { new SubmitNodeControlDetails { value = numericFieldCustom.Text } });
                                }
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case "options_select":
                            ComboCustom optionsCustom = FindCustomControlByName<ComboCustom>(this.controlsContainer, control.ConfigDetails.field_name);

                            //If combo has child pickers
                            if (optionsCustom.IsHierarchicalCombo(control.ConfigOptions))
                            {
                                if (optionsCustom.mainContainer.IsVisible == true)
                                {
                                    // A combo with no selection is not sent at all.
                                    if (optionsCustom.SelectedIndex >= 0)
                                    {

                                        //Default field value
                                        string value = optionsCustom.tidTerms[optionsCustom.SelectedIndex];

                                        //Walk trough all childpickers but only read them when they are visible, and read only their value and not their tid
                                        for (int j = 0; j < optionsCustom.onlyChildPickers.Count; j++)
                                        {
                                            ComboCustom childPickerCustom = optionsCustom.onlyChildPickers[j];

                                            if (((StackLayout)childPickerCustom.Parent).IsVisible == true && childPickerCustom.SelectedIndex >= 0)
                                            {
                                                // Each later visible child with a selection
                                                // overwrites the value, so the last such child in
                                                // onlyChildPickers order wins. Example: top term 10,
                                                // first child 11 selected, second child hidden gives
                                                // target_id 11.
                                                value = childPickerCustom.tidTerms[childPickerCustom.SelectedIndex];
                                            }
                                        }

                                        submitNode.submitedControls.Add(optionsCustom.Name, new List<object> { new SubmitNodeControlDetails { target_id = value } });
                                    }
                                }
                            }
                            else //No child comboboxes
                            {
                                if (optionsCustom.mainContainer.IsVisible == true)
                                {
                                    if (optionsCustom.SelectedIndex >= 0)
                                    {
                                        string value = optionsCustom.tidTerms[optionsCustom.SelectedIndex];
                                        submitNode.submitedControls.Add(optionsCustom.Name, new List<object> { new SubmitNodeControlDetails { target_id = value } });
                                    }
                            }
                            }

                            break;
                        case "image_image":
                            ImageSelectorCustom imageSelectorCustom = FindCustomControlByName<ImageSelectorCustom>(this.controlsContainer, control.ConfigDetails.field_name);

                            if (imageSelectorCustom.IsVisible == true)
                            {
                                // An empty list under the selector's name; SubmitForm appends one
                                // entry per uploaded picture, and its cast expects exactly this
                                // list type.
                                submitNode.submitedControls.Add(imageSelectorCustom.Name, new List<SubmitNodeControlDetails>());
                            }
                            break;
                        case "entity_reference_autocomplete":
                            AutocompleteCustom autocompleteCustom = FindCustomControlByName<AutocompleteCustom>(this.controlsContainer, control.ConfigDetails.field_name);

                            // Sent as the id the autocomplete resolved, nodeID, and only when text
                            // was entered.
                            if (autocompleteCustom.mainContainer.IsVisible == true && !string.IsNullOrEmpty(autocompleteCustom.Text))
                            {
                                submitNode.submitedControls.Add(autocompleteCustom.Name, new List<object> { new SubmitNodeControlDetails { target_id = autocompleteCustom.nodeID } });
                            }

                            break;
                        case "inline_entity_form_simple":
                            AutocompleteTagsCustom autocompleteTagsCustom = FindCustomControlByName< AutocompleteTagsCustom>(this.controlsContainer, control.ConfigDetails.field_name);

                            if (autocompleteTagsCustom.mainContainer.IsVisible == true)
                            {
                                // The open item is closed first, before SubmitAutocompleteTag
                                // reads the collection drafts back from the database.
                                await autocompleteTagsCustom.HideExpandedRepeatedContent();

                                //We need this because all collection items have a new node when submit is processed
                                submitNode.submitedControls.Add(autocompleteTagsCustom.Name, new List<SubmitNodeControlDetails>());

                                // Sends each item as its own node and returns their ids in item
                                // order, which become the target_ids below.
                                List<string> responseCtrlsListAutocompleteTag = await SubmitAutocompleteTag(autocompleteTagsCustom.Name, autocompleteTagsCustom.customControl.CollectionControlsUnlimited);
                                foreach (string tidItem in responseCtrlsListAutocompleteTag)
                                {
                                    ((List<SubmitNodeControlDetails>)submitNode.submitedControls[autocompleteTagsCustom.Name]).Add(new SubmitNodeControlDetails
                                    {
                                        target_id = tidItem,
                                    }
                       );
                                }

                            }
                            break;
                        case "computed_field_widget_default":
                            ComputedLocallyCustom computeLocallyCustom = FindCustomControlByName<ComputedLocallyCustom>(this.controlsContainer, control.ConfigDetails.field_name);

                            if (computeLocallyCustom.mainContainer.IsVisible == true)
                            {
                                submitNode.submitedControls.Add(computeLocallyCustom.Name, new List<object> { new SubmitNodeControlDetails { value = computeLocallyCustom.Text } });
                            }

                            break;
                        case "entity_reference_paragraphs":
                            ParagraphCustom paragraphCustom = FindCustomControlByName<ParagraphCustom>(this.controlsContainer, control.ConfigDetails.field_name);

                            if (paragraphCustom.mainContainer.IsVisible == true)
                            {
                                if (paragraphCustom.paragraphPicker.SelectedIndex >= 0)
                                {
                                    //We need this because all collection items have a new node when submit is processed

                                    await paragraphCustom.SaveParagraphDraftFields();

                                    // The paragraph's fields are saved first, then its submit data
                                    // is read as a dictionary.
                                    Dictionary<string, object> readData = await paragraphCustom.ReadSubmitParagraphData();

                                    // Null values are dropped before the paragraph data becomes a
                                    // single JSON string.
                                    string jsonString = JsonConvert.SerializeObject(readData, Formatting.Indented, new JsonSerializerSettings
                                    {
                                        NullValueHandling = NullValueHandling.Ignore
                                    });

                                    Dictionary<string, object> dataValue = new Dictionary<string, object>();

                                    // The paragraph data is sent as one JSON string wrapped in
                                    // literal quotes under the fixed key field_questions_data, not
                                    // under the control's own name. A second paragraph control
                                    // adds its string to the same list.
                                    dataValue.Add("value", "\"" + jsonString + "\"");
                                    List<object> listJson = new List<object>();
                                    listJson.Add(dataValue);

                                    if (submitNode.submitedControls.ContainsKey("field_questions_data"))
                                        ((List<object>)submitNode.submitedControls["field_questions_data"]).Add(dataValue);
                                    else
                                        submitNode.submitedControls.Add("field_questions_data", listJson);
                                }
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            // A control that cannot be read stops the submit, so no partial node is sent.
            catch (Exception) { throw; }

            return submitNode;
        }

        /// <summary>
        /// Collects one SubmitImage per non-empty picture of each visible image selector, tagged
        /// with the selector name and the picture's slot index. An exception stops the walk and
        /// returns the pictures gathered so far.
        /// </summary>
        List<SubmitImage> ReadImagesFromMobileControls(List<ControlNew> _controlsList, StackLayout _container)
        {
            List<SubmitImage> imagesList = new List<SubmitImage>();

            try
            {
                foreach (ControlNew control in _controlsList)
                {
                    if (control.type == "image_image")
                    {
                        ImageSelectorCustom imageSelectorCustom = FindCustomControlByName<ImageSelectorCustom>(_container, control.ConfigDetails.field_name);

                        if (imageSelectorCustom != null && imageSelectorCustom.IsVisible)
                        {
                            foreach (ImageCustom imageCustom in imageSelectorCustom.customControl.imageCustomList)
                            {
                                // Empty slots have an empty base64 string and are skipped, so slot
                                // indexes can have gaps, for example 0 and 2.
                                if (imageCustom.ImageBase64 != string.Empty)
                                {
                                    SubmitImage submitImage = new SubmitImage(imageSelectorCustom.Name, imageCustom.ImageBase64, imageSelectorCustom.customControl.imageCustomList.IndexOf(imageCustom));
                                    imagesList.Add(submitImage);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            return imagesList;
        }

        //Marks invalid controls and returns the validity and the section of the last invalid control
        Tuple<bool, string> ValidateControls(List<ControlNew> _controlsList, StackLayout _container)
        {
            // Every control is checked, so all invalid ones are marked in one pass, and
            // invalidSectionName ends as the section of the last invalid control in list order.
            // Hidden controls are skipped. Marking sets the invalid background colour on the
            // widget.
            bool isValid = true;
            string invalidSectionName = "";

            try
            {
                foreach (ControlNew control in _controlsList)
                {
                    switch (control.type)
                    {
                        case "string_textfield":
                        case "email_default":
                        case "link_default":
                            EntryCustom entryCustom = FindCustomControlByName<EntryCustom>(_container, control.ConfigDetails.field_name);
                            if (entryCustom.mainContainer.IsVisible && !entryCustom.IsValid())
                            {
                                entryCustom.BackgroundColor = global.customInvalidBackgroundColor;
                                isValid = false;
                                invalidSectionName = control.SectionDetails;
                            }
                            break;
                        case "number":
                            var fieldType = control.ConfigDetails.field_type;
                            // Only float and decimal entries are validated among number fields;
                            // integer sliders are not.
                            if (fieldType == "float" || fieldType == "decimal")
                            {
                                EntryCustom numericCustom = FindCustomControlByName<EntryCustom>(_container, control.ConfigDetails.field_name);
                                if (numericCustom.mainContainer.IsVisible && !numericCustom.IsValid())
                                {
                                    numericCustom.BackgroundColor = global.customInvalidBackgroundColor;
                                    isValid = false;
                                    invalidSectionName = control.SectionDetails;
                                }
                            }
                            break;
                        case "string_textarea":
                            EditorCustom editorCustom = FindCustomControlByName<EditorCustom>(_container, control.ConfigDetails.field_name);
                            if (editorCustom.mainContainer.IsVisible && !editorCustom.IsValid())
                            {
                                editorCustom.BackgroundColor = global.customInvalidBackgroundColor;
                                isValid = false;
                                invalidSectionName = control.SectionDetails;
                            }
                            break;
                        case "options_select":
                            ComboCustom optionsCustom = FindCustomControlByName<ComboCustom>(_container, control.ConfigDetails.field_name);
                            if (optionsCustom.IsHierarchicalCombo(control.ConfigOptions))
                            {
                                // A hierarchical combo is either marked at the top level or, when
                                // the top is valid, each visible child picker of a required
                                // control without a selection is marked.
                                if (optionsCustom.mainContainer.IsVisible && !optionsCustom.IsValid())
                                {
                                    optionsCustom.BackgroundColor = global.customInvalidBackgroundColor;
                                    isValid = false;
                                    invalidSectionName = control.SectionDetails;
                                }
                                else
                                {
                                    for (int j = 0; j < optionsCustom.onlyChildPickers.Count; j++)
                                    {
                                        ComboCustom childPickerCustom = optionsCustom.onlyChildPickers[j];

                                        if (((StackLayout)childPickerCustom.Parent).IsVisible && control.IsRequired() && childPickerCustom.SelectedIndex < 0)
                                        {
                                            childPickerCustom.BackgroundColor = global.customInvalidBackgroundColor;
                                            isValid = false;
                                            invalidSectionName = control.SectionDetails;
                                        }
                                    }
                                }
                            }
                            else if (optionsCustom.mainContainer.IsVisible && !optionsCustom.IsValid())
                            {
                                optionsCustom.BackgroundColor = global.customInvalidBackgroundColor;
                                isValid = false;
                                invalidSectionName = control.SectionDetails;
                            }
                            break;
                        case "image_image":
                            ImageSelectorCustom imageSelectorCustom = FindCustomControlByName<ImageSelectorCustom>(_container, control.ConfigDetails.field_name);
                            // Failing image selectors get no colour change; only the flag and
                            // section are set.
                            if (imageSelectorCustom.IsVisible && !imageSelectorCustom.IsValid())
                            {
                                isValid = false;
                                invalidSectionName = control.SectionDetails;
                            }
                            break;
                        case "entity_reference_autocomplete":
                            AutocompleteCustom autocompleteCustom = FindCustomControlByName<AutocompleteCustom>(_container, control.ConfigDetails.field_name);
                            // The customer name for the submit title is read here from every
                            // autocomplete control, visible or not, so the last one in the list
                            // wins.
                            CustomerName = autocompleteCustom.CustomerName;
                            if (autocompleteCustom.mainContainer.IsVisible && !autocompleteCustom.IsValid())
                            {
                                autocompleteCustom.BackgroundColor = global.customInvalidBackgroundColor;
                                isValid = false;
                                invalidSectionName = control.SectionDetails;
                            }
                            break;
                        case "computed_field_widget_default":
                            ComputedLocallyCustom computedLocallyCustom = FindCustomControlByName<ComputedLocallyCustom>(_container, control.ConfigDetails.field_name);
                            if (computedLocallyCustom.mainContainer.IsVisible && !computedLocallyCustom.IsValid())
                            {
                                computedLocallyCustom.BackgroundColor = global.customInvalidBackgroundColor;
                                isValid = false;
                                invalidSectionName = control.SectionDetails;
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            // A control that cannot be checked does not pass.
            catch (Exception) { isValid = false; }

            return new Tuple<bool, string>(isValid, invalidSectionName);
        }

        //Returns the ids of the submitted repeated content nodes
        async Task<List<string>> SubmitAutocompleteTag(string fieldCollectionName, List<List<ControlNew>> _ctrlitemsListAutocompleteTag)
        {
            // Sends each repeated-content item of one collection as its own node and returns the
            // node ids in item order for the main node to reference. On-screen items are paired
            // with stored drafts by position, and any failure is rethrown so the main submit
            // stops.
            var hud = CrossHud.Current;

            // true reloads only the repeated-content rows and leaves the main-form tuples as they
            // are, so items saved since the page opened are included; the rows are read by
            // draftTypeDetails.Guid.
            await GetDraftData(draftTypeDetails.Guid, true);

            List<string> autocompleteTagControlTids = new List<string> { };

            try
            {
                // Drafts belong to this collection when their FieldCollectionMachineName equals
                // the widget's Name passed in as fieldCollectionName.
                List<Tuple<DraftTypes, DraftNode>> collectionData = fieldCollectionsData.Where(dt => dt.Item1.FieldCollectionMachineName == fieldCollectionName).ToList();

                List<Tuple<DraftTypes, List<DraftImage>>> collectionImages = fieldCollectionsImages.Where(dt => dt.Item1.FieldCollectionMachineName == fieldCollectionName).ToList();

                int counter = 0;

                foreach (List<ControlNew> fieldCollection in _ctrlitemsListAutocompleteTag)
                {
                    // Items that were never opened have no draft and nothing to send, so the loop
                    // ends when the drafts do.
                    if (counter >= collectionData.Count)
                        break;

                    // The first control's bundle names the node type, and the title is the bundle,
                    // a dash and the item position, for example "bundle - 0" for the first item.
                    string fieldCollectionType = fieldCollection[0].ConfigDetails.bundle;

                    // collectionData[counter] pairs the Nth on-screen collection with the Nth
                    // stored draft ordered by FieldCollectionItemIndex.
                    SubmitNode submitNode = ReadFieldCollectionDataFromMobileControls(fieldCollectionType + " - " + counter, fieldCollectionType, collectionData[counter]); 

                    ///Images
                    if (collectionImages.Count > 0)
                    {
                        // Field collection images are looked up by the FieldCollectionItemIndex of
                        // the draft read at counter, so each item gets its own images.
                        List<SubmitImage> imagesFromMobileControls = ReadFieldCollectionImagesFromMobileControls(collectionData[counter].Item1.FieldCollectionItemIndex, collectionImages);
                     
                        if (imagesFromMobileControls != null)
                        {
                            foreach (SubmitImage submitImage in imagesFromMobileControls)
                            {
                                string submitResponse = await JsonService.SubmitImage(submitImage);
                                List<ImageResponseDetails> fids = JsonService.GetImageResponse(submitResponse).fid;

                                // Unlike the main form, an item node has no empty image list
                                // prepared, so the first picture of a field creates the list and
                                // later ones append to it.
                                if (submitNode.submitedControls.Keys.Contains(submitImage.Name))
                                {
                                    List<SubmitNodeControlDetails> imageListSend = (List<SubmitNodeControlDetails>)submitNode.submitedControls[submitImage.Name];

                                    imageListSend.Add(new SubmitNodeControlDetails
                                    {
                                        alt = "pic_" + formTypeDetails?.ToString(),
                                        target_id = fids[0].value,
                                    });

                                    submitNode.submitedControls[submitImage.Name] = imageListSend;
                                }
                                else
                                {
                                    List<SubmitNodeControlDetails> listValue = new List<SubmitNodeControlDetails>();

                                    listValue.Add(new SubmitNodeControlDetails
                                    {
                                        alt = "pic_" + formTypeDetails?.ToString(),
                                        target_id = fids[0].value,
                                    });

                                    submitNode.submitedControls.Add(submitImage.Name, listValue);
                                }

                                hud.Show("Submitting Repeated Content images: " + (imagesFromMobileControls.IndexOf(submitImage) + 1).ToString() + " of " + imagesFromMobileControls.Count().ToString(), -1f, MaskType.Black);
                            }
                        }
                    }
               
                    string responseSubmit = await JsonService.SubmitNode(submitNode);
                    List<NodeResponseDetails> nids = JsonService.GetNodeResponse(responseSubmit).nid;
                    // The server node id of each created collection item becomes a target_id in
                    // the main node. If the response has no nid, this throws and the submit stops.
                    autocompleteTagControlTids.Add(nids[0].value);

                    // Progress counts against all on-screen items, so with 3 items and 2 drafts
                    // the last message reads 2 of 3.
                    hud.Show("Submitting Repeated Content: " + (counter + 1).ToString() + " of " + _ctrlitemsListAutocompleteTag.Count().ToString(), -1f, MaskType.Black);
                    counter++;
                }
            }
            // An item that is not sent stops the submit, so the form is not sent without it.
            catch (Exception) { throw; }

            return autocompleteTagControlTids;
        }

        //Send form to local database as draft, causing no data loss if the application crashes or another problem happened
        //The form might not be ready for submission. We want to save it as draft and continue edit for the user
        public async Task SaveDraftForm(List<ControlNew> _controlsList, bool _isReadyForSubmision = false, bool _displayAlert = true)
        {
            // Writes the main-form values as one draft row and, when a picture exists, the
            // pictures as a second row, both under autoSaveDraftTitle with one timestamp.
            // Exceptions are swallowed: no alert appears, the HUD is dismissed, and rows written
            // before the failure stay.
            var hud = CrossHud.Current;

            try
            {
                // Silent autosaves show no HUD here; AutosaveDraft and OnAppearing show their own.
                if (_isReadyForSubmision || _displayAlert)
                {
                    hud.Show("Saving draft. Please wait..", -1f, MaskType.Black);
                }

                // Runs before the new rows are written, so the key is cleared through
                // DeleteMainDraftForGuid first and then filled again.
                await database.DeleteMainDraftForGuid(autoSaveDraftTitle);
                DateTime date = DateTime.Now;

                // The new main row replaces draftTypeDetails before any widget is read, so later
                // Guid lookups see this key even if the save then fails. FormattedTitle keeps at
                // most 20 characters plus an ellipsis when cut: a 19-character timestamp key stays
                // whole, while a 36-character key shows its first 20 characters followed by "...".
                draftTypeDetails = new DraftTypes
                {
                    Guid = autoSaveDraftTitle,
                    CreatedOn = date,
                    Department = formTypeDetails.Department,
                    MachineName = formTypeDetails.MachineName,
                    isMainForm = true,
                    Title = "Autosaved Draft",
                    FormattedTitle = autoSaveDraftTitle.Substring(0, Math.Min(20, autoSaveDraftTitle.Length)) + (autoSaveDraftTitle.Length > 20 ? "..." : ""),
                    isReadyForSubmision = _isReadyForSubmision
                };

                DraftNode draftNodeData = await ReadDraftDataFromMobileControls(_controlsList, draftTypeDetails);
                // Serialized with Newtonsoft's KeyValuePairConverter into
                // JsonControlsListWithData, which GetDraftData later deserializes back into a
                // DraftNode.
                string submitAsString = JsonConvert.SerializeObject(draftNodeData, new KeyValuePairConverter());
                draftTypeDetails.JsonControlsListWithData = submitAsString;
                await database.AddDraftType(draftTypeDetails);
             
                List<DraftImage> imagesListDraft = ReadDraftImagesFromMobileControls(_controlsList, controlsContainer);

                // The image row is written only when at least one picture exists.
                if (imagesListDraft.Count > 0)
                {
                    string submitAsStringImages = JsonConvert.SerializeObject(imagesListDraft);

                    // The image row shares the Guid, date and ready flag of the main row and is
                    // told apart by isMainFormImage.
                    DraftTypes draftImages = new DraftTypes
                    {
                        Guid = autoSaveDraftTitle,
                        CreatedOn = date,
                        Department = formTypeDetails.Department,
                        JsonControlsListWithData = submitAsStringImages,
                        MachineName = formTypeDetails.MachineName,
                        isMainFormImage = true,
                        Title = "Autosaved Draft",
                        FormattedTitle = autoSaveDraftTitle.Substring(0, Math.Min(20, autoSaveDraftTitle.Length)) + (autoSaveDraftTitle.Length > 20 ? "..." : ""),
                        isReadyForSubmision = _isReadyForSubmision
                    };

                    await database.AddDraftType(draftImages);
                }

                // Logged on every save, silent autosaves included.
                await database.AddLogMessage("The form was saved as draft - '" + autoSaveDraftTitle + "'");

                if (_displayAlert)
                {
                    hud.Dismiss();
                    await DisplayAlert("Draft status", "The form was saved as draft", "OK");
                }

            }
            catch (Exception) {
                hud.Dismiss();
            }
            finally
            {
                hud.Dismiss();
            }
        }

        /// <summary>
        /// Builds the draft from the visible controls, keyed by Name and tagged with the control
        /// type so PopulateMainFormWithDraftData can choose the widget kind when restoring. Combos
        /// keep display names, because restoring matches by name. An exception, such as a second
        /// control with the same Name, ends the walk and the partial draft is still saved.
        /// </summary>
        async Task<DraftNode> ReadDraftDataFromMobileControls(List<ControlNew> _controlsList, DraftTypes _draft)
        {
            DraftNode draftNode = new DraftNode();

            try
            {
                foreach (ControlNew control in _controlsList)
                {
                    switch (control.type)
                    {
                        case "string_textfield":
                        case "email_default":
                        case "link_default":
                            EntryCustom stringFieldCustom = FindCustomControlByName<EntryCustom>(this.controlsContainer, control.ConfigDetails.field_name);
                            // Blank text fields are left out, so restoring leaves those widgets at
                            // their initial value.
                            if (stringFieldCustom.mainContainer.IsVisible && !string.IsNullOrEmpty(stringFieldCustom.Text))
                            {
                                draftNode.draftControls.Add(stringFieldCustom.Name, new DraftControlsDetails { type = control.type, value = stringFieldCustom.Text });
                            }
                            break;
                        case "string_textarea":
                            EditorCustom stringAreaCustom = FindCustomControlByName<EditorCustom>(this.controlsContainer, control.ConfigDetails.field_name);
                            if (stringAreaCustom.mainContainer.IsVisible && !string.IsNullOrEmpty(stringAreaCustom.Text))
                            {
                                draftNode.draftControls.Add(stringAreaCustom.Name, new DraftControlsDetails { type = control.type, value = stringAreaCustom.Text });
                            }
                            break;
                        case "datetime_default":
                            DateTimeCustom dateCustom = FindCustomControlByName<DateTimeCustom>(this.controlsContainer, control.ConfigDetails.field_name);
                            if (dateCustom.IsVisible)
                            {
                                string dateTimeValue = dateCustom.DateRef.Date.Date.ToString("yyyy-MM-dd") + "T" + dateCustom.TimeRef.Time.ToString(@"hh\:mm\:ss");
                                draftNode.draftControls.Add(dateCustom.Name, new DraftControlsDetails { type = control.type, value = dateTimeValue });
                            }
                            break;
                        case "boolean_checkbox":
                            SwitchCustom booleanCustom = FindCustomControlByName<SwitchCustom>(this.controlsContainer, control.ConfigDetails.field_name);
                            if (booleanCustom.mainContainer.IsVisible)
                            {
                                string boolValue = booleanCustom.IsToggled ? "1" : "0";
                                draftNode.draftControls.Add(booleanCustom.Name, new DraftControlsDetails { type = control.type, value = boolValue });
                            }
                            break;
                        case "number":
                            var fieldType = control.ConfigDetails.field_type;

                            switch (fieldType)
                            {
                                case "integer":
                                    SliderCustom integerCustom = FindCustomControlByName<SliderCustom>(this.controlsContainer, control.ConfigDetails.field_name);
                                    if (integerCustom.mainContainer.IsVisible)
                                    {
                                        string sliderValue = integerCustom.lblSliderValue.Text;
                                        draftNode.draftControls.Add(integerCustom.Name, new DraftControlsDetails { type = control.type, value = sliderValue });
                                    }
                                    break;
                                case "float":
                                case "decimal":
                                    EntryCustom numericFieldCustom = FindCustomControlByName<EntryCustom>(this.controlsContainer, control.ConfigDetails.field_name);
                                    if (numericFieldCustom.mainContainer.IsVisible && !string.IsNullOrEmpty(numericFieldCustom.Text))
                                    {
                                        draftNode.draftControls.Add(numericFieldCustom.Name, new DraftControlsDetails { type = control.type, value = numericFieldCustom.Text });
                                    }
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case "options_select":
                            ComboCustom optionsCustom = FindCustomControlByName<ComboCustom>(this.controlsContainer, control.ConfigDetails.field_name);

                            //If combo has child pickers, store the selected name of each visible picker
                            if (optionsCustom.IsHierarchicalCombo(control.ConfigOptions))
                            {
                                DraftControlsDetails hierarchicalDetails = new DraftControlsDetails();

                                if (optionsCustom.mainContainer.IsVisible && optionsCustom.SelectedIndex >= 0)
                                {
                                    string selectedName = optionsCustom.Items[optionsCustom.SelectedIndex];
                                    hierarchicalDetails.type = control.type;
                                    // The top level is stored as a name/name pair and each visible
                                    // selected child as a name/term-id pair; restoring matches on
                                    // the names.
                                    hierarchicalDetails.listValues = new List<Tuple<string, string>> { new Tuple<string, string>(selectedName, selectedName) };

                                    for (int j = 0; j < optionsCustom.onlyChildPickers.Count; j++)
                                    {
                                        ComboCustom childPickerCustom = optionsCustom.onlyChildPickers[j];

                                        if (((StackLayout)childPickerCustom.Parent).IsVisible && childPickerCustom.SelectedIndex >= 0)
                                        {
                                            hierarchicalDetails.listValues.Add(new Tuple<string, string>(childPickerCustom.Items[childPickerCustom.SelectedIndex], childPickerCustom.tidTerms[childPickerCustom.SelectedIndex]));
                                        }
                                    }

                                    draftNode.draftControls.Add(optionsCustom.Name, hierarchicalDetails);
                                }
                            }
                            else if (optionsCustom.mainContainer.IsVisible && optionsCustom.SelectedIndex >= 0)
                            {
                                string selectedName = optionsCustom.Items[optionsCustom.SelectedIndex];
                                // Plain combos keep both the display name, used for restoring, and
                                // the term id.
                                draftNode.draftControls.Add(optionsCustom.Name, new DraftControlsDetails { type = control.type, value = selectedName, target_id = optionsCustom.tidTerms[optionsCustom.SelectedIndex] });
                            }
                            break;
                        case "entity_reference_autocomplete":
                            AutocompleteCustom autocompleteCustom = FindCustomControlByName<AutocompleteCustom>(this.controlsContainer, control.ConfigDetails.field_name);
                            if (autocompleteCustom.mainContainer.IsVisible && !string.IsNullOrEmpty(autocompleteCustom.Text))
                            {
                                draftNode.draftControls.Add(autocompleteCustom.Name, new DraftControlsDetails { type = control.type, value = autocompleteCustom.Text });
                            }
                            break;
                        case "inline_entity_form_simple":
                            AutocompleteTagsCustom autocompleteTagsCustom = FindCustomControlByName<AutocompleteTagsCustom>(this.controlsContainer, control.ConfigDetails.field_name);
                            if (autocompleteTagsCustom.mainContainer.IsVisible)
                            {
                                // Only the open item is closed here; repeated-content items are
                                // not written into this main draft.
                                await autocompleteTagsCustom.HideExpandedRepeatedContent();
                            }
                            break;
                        case "computed_field_widget_default":
                            ComputedLocallyCustom computeLocallyCustom = FindCustomControlByName<ComputedLocallyCustom>(this.controlsContainer, control.ConfigDetails.field_name);
                            if (computeLocallyCustom.mainContainer.IsVisible && !string.IsNullOrEmpty(computeLocallyCustom.Text))
                            {
                                draftNode.draftControls.Add(computeLocallyCustom.Name, new DraftControlsDetails { type = control.type, value = computeLocallyCustom.Text });
                            }
                            break;
                        case "entity_reference_paragraphs":
                            ParagraphCustom paragraphCustom = FindCustomControlByName<ParagraphCustom>(this.controlsContainer, control.ConfigDetails.field_name);
                            if (paragraphCustom.mainContainer.IsVisible && paragraphCustom.paragraphPicker.SelectedIndex >= 0)
                            {
                                int paragraphIndex = paragraphCustom.paragraphPicker.SelectedIndex;
                                string paragraphName = paragraphCustom.paragraphPicker.Items.ToList()[paragraphIndex];
                                // Keeps the chosen paragraph by name and term id, then lets the
                                // paragraph widget save its own fields.
                                draftNode.draftControls.Add(paragraphCustom.Name, new DraftControlsDetails { type = control.type, value = paragraphName, target_id = paragraphCustom.tidTerms[paragraphCustom.paragraphPicker.SelectedIndex] });

                                await paragraphCustom.SaveParagraphDraftFields();
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception) { }

            return draftNode;
        }

        /// <summary>
        /// Draft counterpart of ReadImagesFromMobileControls: one DraftImage per non-empty slot,
        /// keeping the control name and slot index that PopulateMainImagesWithDraftData uses to put
        /// each picture back.
        /// </summary>
        List<DraftImage> ReadDraftImagesFromMobileControls(List<ControlNew> _controlsList, StackLayout _container)
        {
            List<DraftImage> imagesList = new List<DraftImage>();

            try
            {
                foreach (ControlNew control in _controlsList)
                {
                    if (control.type == "image_image")
                    {
                        ImageSelectorCustom imageSelectorCustom = FindCustomControlByName<ImageSelectorCustom>(_container, control.ConfigDetails.field_name);

                        if (imageSelectorCustom != null && imageSelectorCustom.IsVisible)
                        {
                            foreach (ImageCustom imageCustom in imageSelectorCustom.customControl.imageCustomList)
                            {
                                if (imageCustom.ImageBase64 != string.Empty)
                                {
                                    DraftImage draftImage = new DraftImage(imageSelectorCustom.Name, imageSelectorCustom.customControl.imageCustomList.IndexOf(imageCustom), imageCustom);
                                    imagesList.Add(draftImage);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            return imagesList;
        }

        /// <summary>
        /// Builds one repeated-content item node from its stored draft rather than from on-screen
        /// widgets. Draft keys carry the item index as a suffix, which is removed to get the server
        /// field name; combos send a target_id and every other type sends its stored value. Errors
        /// are swallowed and the node built so far is returned.
        /// </summary>
        SubmitNode ReadFieldCollectionDataFromMobileControls(string _nodeTitle, string _nodeType, Tuple<DraftTypes, DraftNode> fieldDraft)
        {
            SubmitNode submitNode = new SubmitNode(_nodeType, _nodeTitle);

            try
            {
                foreach (var item in fieldDraft.Item2.draftControls.Keys)
                {
                    int itemIndex = fieldDraft.Item1.FieldCollectionItemIndex;

                    if (fieldDraft.Item2.draftControls[item].type == "options_select")
                    {
                        if (fieldDraft.Item2.draftControls[item].listValues == null)
                        {
                           string indexwithName = item;

                             string targetId = fieldDraft.Item2.draftControls[indexwithName].target_id;

                            // Strips as many trailing characters as the index has digits. Example:
                            // index 12 turns field_note12 into field_note, and index 3 turns
                            // field_note3 into field_note.
                            submitNode.submitedControls.Add(indexwithName.Remove(indexwithName.Length - itemIndex.ToString().Length), new List<object> { new SubmitNodeControlDetails { target_id = targetId } });
                        }
                        else
                        {
                            string indexwithName = item;

                            // Hierarchical combos send the second element of the last stored pair.
                            string lastChildOption = fieldDraft.Item2.draftControls[indexwithName].listValues.LastOrDefault().Item2;

                            submitNode.submitedControls.Add(indexwithName.Remove(indexwithName.Length - itemIndex.ToString().Length), new List<object> { new SubmitNodeControlDetails { target_id = lastChildOption } });

                        }
                    }
                    else
                    { 
                        string indexwithName = item;
                        string fieldValue = fieldDraft.Item2.draftControls[indexwithName].value;

                        submitNode.submitedControls.Add(indexwithName.Remove(indexwithName.Length - itemIndex.ToString().Length), new List<object> { new SubmitNodeControlDetails { value = fieldValue } });
                    }
                }              
            }
            catch (Exception) { }

            return submitNode;
        }

        /// <summary>
        /// Returns the pictures of one item with the index suffix stripped from their names, or
        /// null when the item has no image row; only the first matching row is used.
        /// </summary>
        List<SubmitImage> ReadFieldCollectionImagesFromMobileControls(int _itemIndex, List<Tuple<DraftTypes, List<DraftImage>>> _fieldCollectionImages)
        {
            /// Images
            List<SubmitImage> listItems = new List<SubmitImage>();

            try
            {
                List<Tuple<DraftTypes, List<DraftImage>>> filteredImagesForIndex = _fieldCollectionImages.Select(line => line).Where(dt => dt.Item1.FieldCollectionItemIndex == _itemIndex).ToList();

                if (filteredImagesForIndex != null)
                {
                    if (filteredImagesForIndex.Count > 0)
                    {
                        foreach (DraftImage item in filteredImagesForIndex[0].Item2)
                        {
                            var idx = filteredImagesForIndex[0].Item2.IndexOf(item);
                            string wholeName = filteredImagesForIndex[0].Item2[idx].name;
                            // The index sent is the picture's position in the stored list, not its
                            // original slot.
                            SubmitImage collectionImage = new SubmitImage(wholeName.Remove(wholeName.Length - filteredImagesForIndex[0].Item1.FieldCollectionItemIndex.ToString().Length), filteredImagesForIndex[0].Item2[idx].imageBase64, idx);

                            listItems.Add(collectionImage);
                        }
                    }
                    else { return null; }
                }
                else { return null; }
            }
            catch (Exception) { }

            return listItems;
        }

        /// <summary>
        /// Loads every row stored under draftTypeDetails.Guid and sorts it by flag into main data,
        /// main images, item data or item images, deserializing each JSON payload. The item lists
        /// start empty on every call. With readOnlyFieldCollection true the main-form tuples are
        /// not reassigned. A failure leaves the lists as far as they got.
        /// </summary>
        async Task GetDraftData(string _draftGuid, bool readOnlyFieldCollection)
        {
            try
            {
                List<DraftTypes> draftsList = await database.GetDraftForGuid(draftTypeDetails.Guid);

                fieldCollectionsData = new List<Tuple<DraftTypes, DraftNode>> { };
                fieldCollectionsImages = new List<Tuple<DraftTypes, List<DraftImage>>> { };

                // Flags are tested in order: main data, main images, item data, item images; a row
                // goes to the first one that matches.
                foreach (DraftTypes dt in draftsList)
                {
                    if (dt.isMainForm == true && readOnlyFieldCollection == false)
                    {
                        mainFormData = new Tuple<DraftTypes, DraftNode>(dt, JsonConvert.DeserializeObject<DraftNode>(dt.JsonControlsListWithData));
                    }
                    else if (dt.isMainFormImage == true && readOnlyFieldCollection == false)
                    {
                        mainFormImages = new Tuple<DraftTypes, List<DraftImage>>(dt, JsonConvert.DeserializeObject<List<DraftImage>>(dt.JsonControlsListWithData));
                    }
                    else if (dt.isFieldCollection == true)
                    {
                        fieldCollectionsData.Add(new Tuple<DraftTypes, DraftNode>(dt, JsonConvert.DeserializeObject<DraftNode>(dt.JsonControlsListWithData)));
                    }
                    else if (dt.isFieldCollectionImage == true)
                    {
                        fieldCollectionsImages.Add(new Tuple<DraftTypes, List<DraftImage>>(dt, JsonConvert.DeserializeObject<List<DraftImage>>(dt.JsonControlsListWithData)));
                    }
                }

                // Item order follows FieldCollectionItemIndex, which SubmitAutocompleteTag relies
                // on to pair drafts with on-screen items.
                fieldCollectionsData = fieldCollectionsData.OrderBy(dt => dt.Item1.FieldCollectionItemIndex).ToList();

                draftsList.Clear();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Writes stored values back into the widgets named by the draft keys, skipping keys with
        /// no matching widget. A conversion error, such as an unreadable date or a number outside
        /// Int16, ends the restore for all remaining fields.
        /// </summary>
        void PopulateMainFormWithDraftData()
        {
            try
            {
                if (mainFormData != null)
                {
                    foreach (var item in mainFormData.Item2.draftControls)
                    {
                        switch (item.Value.type)
                        {
                            case "string_textfield":
                            case "email_default":
                            case "link_default":
                                EntryCustom stringFieldCustom = FindCustomControlByName<EntryCustom>(this.controlsContainer, item.Key);
                                if (stringFieldCustom != null)
                                {
                                    stringFieldCustom.Text = item.Value.value;
                                }
    
                                break;
                            case "string_textarea":
                                EditorCustom stringAreaCustom = FindCustomControlByName<EditorCustom>(this.controlsContainer, item.Key);
                                if (stringAreaCustom != null)
                                {
                                    stringAreaCustom.Text = item.Value.value;
                                }
                                break;
                            case "datetime_default":
                                DateTimeCustom dateCustom = FindCustomControlByName<DateTimeCustom>(this.controlsContainer, item.Key);

                                if (dateCustom != null)
                                {
                                    // Stored as yyyy-MM-ddThh:mm:ss; the T becomes a space so
                                    // Convert.ToDateTime parses it with the current culture.
                                    DateTime dateTime = Convert.ToDateTime(item.Value.value.Replace('T', ' '));
                                    dateCustom.DateRef.Date = dateTime.Date;
                                    dateCustom.TimeRef.Time = new TimeSpan(dateTime.Hour, dateTime.Minute, dateTime.Second);
                                }
                                break;
                            case "boolean_checkbox":
                                SwitchCustom booleanCustom = FindCustomControlByName<SwitchCustom>(this.controlsContainer, item.Key);
                                if (booleanCustom != null)
                                {
                                    // "1" becomes true and "0" false through an Int16 conversion.
                                    booleanCustom.IsToggled = Convert.ToBoolean(Convert.ToInt16(item.Value.value));
                                }

                                break;
                            case "number":
                                // Number drafts share one type, so a slider is tried first and an
                                // entry is used when no slider has that name.
                                SliderCustom intCustom = FindCustomControlByName<SliderCustom>(this.controlsContainer, item.Key);
                                  

                                if (intCustom != null)
                                {
                                    // Slider values pass through Int16, so whole numbers from
                                    // -32768 to 32767 restore and any other text throws.
                                    intCustom.Value = Convert.ToDouble(Convert.ToInt16(item.Value.value));
                                }
                                else
                                {
                                    EntryCustom numericCustom = FindCustomControlByName<EntryCustom>(this.controlsContainer, item.Key);
                                    if (numericCustom != null)
                                    {
                                        numericCustom.Text = item.Value.value;
                                    }
                                }
                                break;
                            case "options_select":
                                ComboCustom optionsCustom = FindCustomControlByName<ComboCustom>(this.controlsContainer, item.Key);

                                if (optionsCustom != null)
                                {
                                    if (item.Value.listValues != null)
                                    {
                                        for (int i = 0; i < optionsCustom.Items.Count; i++)
                                        {
                                            // The first stored pair holds the top-level name.
                                            if (optionsCustom.Items[i] == item.Value.listValues[0].Item1)
                                            {
                                                optionsCustom.SelectedIndex = i;
                                                break;
                                            }
                                        }

                                        for (int j = 0; j < optionsCustom.onlyChildPickers.Count; j++)
                                        {
                                            ComboCustom childPickerCustom = optionsCustom.onlyChildPickers[j];

                                            // Each child picker gets the item matching any stored
                                            // name and its container is shown; when several items
                                            // match, the last one wins.
                                            for (int k = 0; k < childPickerCustom.Items.Count; k++)
                                            {
                                                for (int l = 0; l < item.Value.listValues.Count; l++)
                                                {
                                                    if (childPickerCustom.Items[k] == item.Value.listValues[l].Item1)
                                                    {
                                                        childPickerCustom.SelectedIndex = k;
                                                        ((StackLayout)childPickerCustom.Parent).IsVisible = true;
                                                        break;
                                                    }
                                                }
                                            }
                                        }

                                    }
                                    else
                                    {
                                        for (int i = 0; i < optionsCustom.Items.Count; i++)
                                        {
                                            // A stored name no longer among the items leaves the
                                            // combo unselected.
                                            if (optionsCustom.Items[i] == item.Value.value)
                                            {
                                                  optionsCustom.SelectedIndex = i;
                                                break;
                                            }
                                        }
                                    }
                                }
                                break;
                            case "entity_reference_autocomplete":
                                AutocompleteCustom autocompleteCustom = FindCustomControlByName<AutocompleteCustom>(this.controlsContainer, item.Key);
                                if (autocompleteCustom != null)
                                {
                                    autocompleteCustom.Text = item.Value.value;
                                    // Runs the customer lookup, which sets nodeID and shows the details.
                                    autocompleteCustom.SendCompleted();
                                }
                                break;
                            case "computed_field_widget_default":
                       
                                ComputedLocallyCustom computedLocallyCustom = FindCustomControlByName<ComputedLocallyCustom>(this.controlsContainer, item.Key);
                                if (computedLocallyCustom != null)
                                {
                                    computedLocallyCustom.Text = item.Value.value;
                                }

                                break;
                            case "entity_reference_paragraphs":

                                ParagraphCustom paragraphsCustom = FindCustomControlByName<ParagraphCustom>(this.controlsContainer, item.Key);
                                if (paragraphsCustom != null)
                                {
                                    for (int i = 0; i < paragraphsCustom.paragraphPicker.Items.Count; i++)
                                    {
                                        if (paragraphsCustom.paragraphPicker.Items[i] == item.Value.value)
                                        {
                                            paragraphsCustom.paragraphPicker.SelectedIndex = i;
                                            break;
                                        }
                                    }
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Restores pictures from the main image row, grouped by control name; a failure ends the
        /// restore for the remaining controls.
        /// </summary>
        void PopulateMainImagesWithDraftData()
        {
            try
            {
                if (mainFormImages != null)
                {
                    // Images are grouped per control. The control starts with a single slot, so
                    // slots are added up to the highest saved index: each image goes back into
                    // its own slot, and empty slots between them stay empty.
                    foreach (List<DraftImage> item in mainFormImages.Item2.GroupBy(img => img.name).Select(img => img.ToList()).ToList())
                    {
                        ImageSelectorCustom imageSelectorCustom = FindCustomControlByName<ImageSelectorCustom>(this.controlsContainer, item[0].name);

                        if (imageSelectorCustom != null)
                        {
                            if (item.Max(img => img.index) > 0)
                            {
                                // Example: saved indexes 0 and 2 give a maximum of 2, so two slots
                                // are added to the initial one, three in all, and slot 1 stays
                                // empty.
                                for (int i = 1; i <= item.Max(img => img.index); i++)
                                {
                                    imageSelectorCustom.BtnAddNewImage_Clicked(null, null);
                                }
                            }


                            foreach (DraftImage itemImg in item)
                            {
                                // Each picture is drawn from its stored file path into its stored
                                // slot.
                                ImageSelectorCustom.InvalidateImage(new ImageToDraw
                                {
                                    imageName = itemImg.name,
                                    imageIndex = itemImg.index,
                                    imagePath = itemImg.imagePath

                                }, imageSelectorCustom);

    
                            }


                        }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// For each collection with stored items, adds one item slot per item beyond the first,
        /// since the widget starts with one; three stored items give two BtnAddCollection_Clicked
        /// calls. There is no try here, so an error ends the ShowControls build through its catch.
        /// </summary>
        void PopulateFieldCollectionWithEmptyDynamicContainers()
        {
            foreach (List<Tuple<DraftTypes, DraftNode>> item in fieldCollectionsData.GroupBy(fc => fc.Item1.FieldCollectionMachineName).Select(fc => fc.ToList()).ToList())
            {
                var autocompleteTagsCustom = FindCustomControlByName<AutocompleteTagsCustom>(this.controlsContainer, item[0].Item1.FieldCollectionMachineName);
                if (autocompleteTagsCustom != null)
                {
                    if (item.Count > 1)
                    {
                        for (int i = 1; i < item.Count; i++)
                        {
                            autocompleteTagsCustom.BtnAddCollection_Clicked(null, null);
                        }
                    }
                }
            }
        }

        //Find a custom control by its name, searching through nested layouts
        public static T FindCustomControlByName<T>(StackLayout _container, string _name)
        {
            // Depth-first search of _container: a view of type T whose Name property equals _name
            // is returned at once, and any StackLayout child is searched recursively. The first
            // match in child order wins, so duplicate names resolve to the earliest one, and views
            // inside other layout types are not reached.
            try
            {
                foreach (View item in _container.Children)
                {
                    // Views without a Name property are never returned, even when they are of type
                    // T.
                    PropertyInfo propName = item.GetType().GetRuntimeProperty("Name");
                    if (item is T && propName != null)
                    {
                        if (_name != propName.GetValue(item).ToString())
                            continue;

                        return (T)Convert.ChangeType(item, typeof(T));
                    }
                    else if (item is StackLayout) //Horizontal layouts and vertical
                    {
                        T myObj = FindCustomControlByName<T>((StackLayout)item, _name);
                        if (myObj != null)
                        {
                            return myObj;
                        }
                    }
                }
            }
            catch (Exception) { }

            // Returns null for reference types when nothing matches. Callers that read members
            // without checking will throw, and their outer catch then drops the rest of the loop,
            // or stops the submit.
            return default(T);
        }

        /// <summary>
        /// Runs whenever the page leaves the screen, including when another page is pushed on top.
        /// With canClearMemory true it empties and drops the lists and layouts; shown stays true,
        /// so OnAppearing does not build them again afterwards.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            if (canClearMemory)
            {
                try
                {
                    mainFormData = null;
                    if (mainFormImages != null)
                    {
                        if (mainFormImages.Item2 != null)
                            mainFormImages.Item2.Clear();
                        mainFormImages = null;
                    }
                    if (fieldCollectionsData != null)
                    {
                        fieldCollectionsData.Clear();
                        fieldCollectionsData = null;
                    }
                    if (fieldCollectionsImages != null)
                    {
                        fieldCollectionsImages.Clear();
                        fieldCollectionsImages = null;
                    }
                    if (controlsList != null)
                    {
                        controlsList.Clear();
                        controlsList = null;
                    }
                    if (conditionedControlList != null)
                    {
                        conditionedControlList.Clear();
                        conditionedControlList = null;
                    }
                    if (controlSectionsNames != null)
                    {
                        controlSectionsNames.Clear();
                        controlSectionsNames = null;
                    }
                    if (headerContainer != null)
                    {
                        headerContainer.Children.Clear();
                        headerContainer = null;
                    }
                    if (controlsContainer != null)
                    {
                        controlsContainer.Children.Clear();
                        controlsContainer = null;
                    }
                    if (submitContainer != null)
                    {
                        submitContainer.Children.Clear();
                        submitContainer = null;
                    }
                    if (navigateSectionsContainer != null)
                    {
                        navigateSectionsContainer.Children.Clear();
                        navigateSectionsContainer = null;
                    }
                    if (mainContainer != null)
                    {
                        mainContainer.Children.Clear();
                        mainContainer = null;
                    }
                    if (repeatedContentsInForms != null)
                    {
                        repeatedContentsInForms.Clear();
                        repeatedContentsInForms = null;
                    }
                  

                }
                catch (Exception) { }
            }

            // Cleared in every case, whether or not the page state was kept.
            App.controlPage = null;
        }
    }
}
