/*
 * Shows the form templates stored on the device and lets the user download fresh copies from a
 * server, either all at once or one at a time; toolbar items open the logs or log out. When the
 * page appears, ShowForms loads the local templates from the database and builds one tappable row
 * for each. If firstTimeLoggedIn is set, ShowForms first replaces the stored templates with the
 * server's list through RefreshAllForms. Each download goes through SaveToLocalDB, which fetches a
 * template's controls, completes each one, and stores them as JSON in a new row. The status row,
 * the indicator and dynamicContainer are shared by all these paths, which toggle their visibility
 * to switch between a progress view and the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Plugin.Hud;
using TorraLin.Model;
using TorraLin.CustomControls;
using TorraLin.Data;
using TorraLin.JsonClasses;
using TorraLin.Views;
using Xamarin.Forms;

namespace TorraLin
{
    public class FormListPage : ContentPage
    {
        #region Fields
        /// <summary>
        /// Set by the code that opens this page. When true, the next ShowForms downloads every
        /// template before listing them and then clears the flag. Refresh All sets it again to
        /// force the same path.
        /// </summary>
        public bool firstTimeLoggedIn;
        /// <summary>
        /// Assigned once in the constructor and passed on to LogsPage and DraftPage, so all three
        /// pages work on the same database object.
        /// </summary>
        private TorraLinDB database;
        /// <summary>
        /// Guards OnAppearing, which runs each time the page comes back into view, so the two
        /// toolbar items are added only once.
        /// </summary>
        public bool hasAddedIcons=false;
        #endregion

        #region Form elements
        private Grid mainGrid;
        /// <summary>
        /// Reused across rebuilds of the list, so it is cleared each time before rows are added.
        /// </summary>
        private StackLayout formsStack;
        private Label lblStatusForms, lblLoggedUser;
        private ActivityIndicator searchFormsIndicator;
        /// <summary>
        /// Holds either the download progress view or the Refresh All button followed by
        /// formsStack, and is cleared before each switch.
        /// </summary>
        private StackLayout dynamicContainer;
        /// <summary>
        /// Horizontal row showing lblStatusForms next to the indicator; visible while checks and
        /// downloads run, and hidden once the list is built.
        /// </summary>
        private StackLayout searchFormsLayout;
        #endregion

        #region Properties
        /// <summary>
        /// Filled from the database by PopulateLocalFormsList; OnAppearing loads forms only while
        /// this is still null.
        /// </summary>
        public List<FormTypes> localFormsList { get; set; }
        /// <summary>
        /// Built from the server list by PopulateOnlineFormsList. Null means the download failed,
        /// while an empty list means the server returned no forms.
        /// </summary>
        public List<FormTypes> onlineFormsList { get; set; }
        #endregion

        #region CONSTRUCTOR
        public FormListPage(TorraLinDB _database)
        {
            // The greeting, page header and status row size to their content, and the last row,
            // holding dynamicContainer, takes the remaining height.
            mainGrid = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                ColumnSpacing = 0,
                RowSpacing = 0,
                RowDefinitions =
                {
                    new RowDefinition {Height = GridLength.Auto },
                    new RowDefinition {Height = GridLength.Auto },
                    new RowDefinition {Height = GridLength.Auto },
                    new RowDefinition {Height = new GridLength(1, GridUnitType.Star) }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star) }
                }
            };

            formsStack = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            lblStatusForms = new Label
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontFamily = global.fontFamilyRegular,
                TextColor = global.colorBlackText
            };

            lblLoggedUser = new Label
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontFamily = global.fontFamilyRegular,
                TextColor = global.colorBlueText,
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(0,40,0,5)
            };

            // Starts hidden and stopped; the download and check paths switch it on, and the
            // finally block in ShowForms switches it off.
            searchFormsIndicator = new ActivityIndicator
            {
                Color = global.colorBlueGarvetec,
                IsRunning = false,
                IsVisible = false,
                HorizontalOptions = LayoutOptions.EndAndExpand
            };

            dynamicContainer = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(20, 0, 20, 10)
            };

            searchFormsLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(20, 10, 20, 10),
                Orientation = StackOrientation.Horizontal
            };

            // Hides the back button on this page; the empty back title keeps text off the back
            // button of pages pushed from here.
            NavigationPage.SetHasBackButton(this, false);
            NavigationPage.SetBackButtonTitle(this, "");
            NavigationPage.SetTitleIconImageSource(this, "navBarLogoGarvetec.png");

            database = _database;

            // One-cell grid holding the status label so it can stretch beside the indicator in the
            // horizontal searchFormsLayout.
            Grid loadingForms = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star) }
                }
            };

            loadingForms.Children.Add(lblStatusForms, 0, 0);
            searchFormsLayout.Children.Add(loadingForms);
            searchFormsLayout.Children.Add(searchFormsIndicator);

            mainGrid.Children.Add(lblLoggedUser, 0, 0);
            mainGrid.Children.Add(new TitlePageHeaderCustom().Create("Available forms"), 0, 1);
            mainGrid.Children.Add(searchFormsLayout, 0, 2);
            mainGrid.Children.Add(dynamicContainer, 0, 3);

            // The grid sits in a ScrollView, so a long list of templates scrolls instead of being
            // cut off.
            Content = new ScrollView { Content = mainGrid };
            Content.BackgroundColor = Color.White;
        }
        #endregion

        #region BUTTONS CLICKED
        /// <summary>
        /// Called from the Logout toolbar item. After confirmation it deletes the stored users,
        /// logs the name still held in global.loggedUser, and returns to the root page. Any failure
        /// is swallowed, and the page then stays open.
        /// </summary>
        private async void BtnLogout_Clicked(object sender, EventArgs e)
        {
            var confirmResult = await DisplayAlert("Logout", "Do you really want to log out ?", "Yes", "No");
            if (confirmResult)
            {
                try
                {
                    // Remove users from the database
                    await database.DeleteUsers();

                    await database.AddLogMessage("The user '" + global.loggedUser.Username + "' logged out.");

                    await Navigation.PopToRootAsync();
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Opens LogsPage with the shared database and a reference back to this page; navigation
        /// failures are ignored.
        /// </summary>
        private async void BtnOpenLog_Clicked(object sender, EventArgs e)
        {
            try
            {
                LogsPage logView = new LogsPage(database, this);
                await Navigation.PushAsync(logView);
            }
            catch (Exception) { }
        }
        #endregion

        #region OVERRIDE METHODS
        /// <summary>
        /// Runs each time the page becomes visible, including on return from DraftPage or LogsPage.
        /// </summary>
        protected async override void OnAppearing()
        {
            base.OnAppearing();

            if (!hasAddedIcons)
            {
                // Each toolbar Command calls its handler with null arguments, and neither handler
                // reads them.
                ToolbarItem btnOpenLog = new ToolbarItem
                {
                    IconImageSource = "Edit.png",
                    Text = "View logs",
                    Command = new Command(() => BtnOpenLog_Clicked(null,null))
                };
                ToolbarItem btnLogout = new ToolbarItem
                {
                    IconImageSource = "Exit.png",
                    Text = "Logout",
                    Command = new Command(() => BtnLogout_Clicked(null, null))
                };

                ToolbarItems.Add(btnOpenLog);
                ToolbarItems.Add(btnLogout);

                hasAddedIcons = true;
            }
            

            // Forms load only while localFormsList is null, so returning from another page keeps
            // the current list. If ShowForms fails before PopulateLocalFormsList runs, the list
            // stays null and the next appearance tries again.
            if(localFormsList == null)
                await ShowForms();
        }
        #endregion

        #region METHODS
        /// <summary>
        /// Builds the list view: an optional full download, the greeting, reading the local
        /// templates and drawing the rows. All errors are swallowed, and the finally block stops
        /// the indicator on every path.
        /// </summary>
        private async Task ShowForms()
        {
            try
            {
                if (firstTimeLoggedIn)
                {
                    // RefreshAllForms swallows its own errors, so the flag below is cleared even
                    // when the download failed.
                    await RefreshAllForms();

                    firstTimeLoggedIn = false;
                }

                dynamicContainer.IsVisible = true;
                // Hides the status row once the list is about to be drawn, so none of the download
                // view stays on screen.
                searchFormsLayout.IsVisible = false;

                FormattedString wordString = new FormattedString();
                wordString.Spans.Add(new Span { Text = "Hello ", FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), FontFamily = global.fontFamilyRegular, ForegroundColor = global.colorBlueText });
                // The username is bold between the regular "Hello " and "!" spans. A missing
                // logged user throws here, and the local list is then not loaded.
                wordString.Spans.Add(new Span { Text = global.loggedUser.Username.ToUpperFirstLetter(), FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), FontFamily = global.fontFamilyBold, ForegroundColor = global.colorBlueText });
                wordString.Spans.Add(new Span { Text = "!", FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), FontFamily = global.fontFamilyRegular, ForegroundColor = global.colorBlueText });
                lblLoggedUser.FormattedText = wordString;

                lblStatusForms.Text = "Available forms";
                await PopulateLocalFormsList();

                // Rows are drawn from the list just read, so templates saved by a refresh show
                // here with their new CreatedOn.
                CreateDynamicFormsLink(localFormsList);
            }
            catch (Exception) {}
            finally
            {
                searchFormsIndicator.IsRunning = false;
                searchFormsIndicator.IsVisible = false;
            }
        }

        /// <summary>
        /// Replaces every stored template with the server's list and shows progress inside
        /// dynamicContainer. The first 10% of the bar marks the list download, and the remaining
        /// 90% is split evenly among the forms.
        /// </summary>
        private async Task RefreshAllForms()
        {
            searchFormsIndicator.IsVisible = true;
            searchFormsIndicator.IsRunning = true;
            dynamicContainer.IsVisible = true;

            try
            {
                lblStatusForms.Text = "Downloading forms. Please wait...";
                // Removes the old list so only the progress view shows while downloading.
                dynamicContainer.Children.Clear();
                var progress = new ProgressBar()
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Start,
                    ProgressColor = global.colorBlueGarvetec
                };
                var progressText = new Label()
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Start,
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                    FontFamily = global.fontFamilyBold,
                    TextColor = global.colorBlueText,
                    Text = "1%"
                };

                StackLayout stack = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.StartAndExpand
                };

                stack.Children.Add(progressText);
                stack.Children.Add(progress);

                dynamicContainer.Children.Add(stack);

                await PopulateOnlineFormsList();

                // The online list is null only when its download failed; the stored templates are
                // then kept.
                if (onlineFormsList == null)
                    return;
                double size = onlineFormsList.Count;

                // With 4 online forms each step is 0.9 / 4 = 0.225, so the bar shows about 10%,
                // 32.5%, 55%, 77.5% and 100%. With no forms the step is infinite but never used:
                // the bar stays at 10% and nothing is saved after the delete.
                double relativeProgressPercent = 0.9 / size;
                double progressPercent = 0.1;

                // ProgressTo animates for 250 ms and is awaited, so each step adds about a quarter
                // second to the refresh.
                await progress.ProgressTo(progressPercent, 250, Easing.Linear);
                progressText.Text = (progressPercent * 100).ToString() + "%";

                // The local templates are deleted before the new ones are saved.
                await database.DeleteAllFormTypes();
                await database.AddLogMessage("delete all content types from local DB.");

                // Forms are saved one after another, and the bar moves after each save returns.
                // The bar still advances when a save fails and returns false, but that form is
                // then missing from the device.
                foreach (var formType in onlineFormsList)
                {
                    await SaveToLocalDB(formType);

                    progressPercent += relativeProgressPercent;
                    await progress.ProgressTo(progressPercent, 250, Easing.Linear);
                    progressText.Text = (progressPercent * 100).ToString() + "%";
                }
            }
            catch (Exception) {}
        }

        /// <summary>
        /// Refreshes a single template by deleting its stored row by ID and saving a freshly
        /// downloaded copy. dynamicContainer is emptied here, so the caller redraws the list with
        /// ShowForms afterwards.
        /// </summary>
        private async Task RefreshForm(FormTypes _formTypeDetails)
        {
            searchFormsLayout.IsVisible = true;
            searchFormsIndicator.IsVisible = true;
            searchFormsIndicator.IsRunning = true;

            try
            {
                lblStatusForms.Text = "Downloading form '" + _formTypeDetails.Title + "' from the server. Please wait...";

                dynamicContainer.Children.Clear();

                await database.DeleteFormType(_formTypeDetails.ID);
                await database.AddLogMessage("delete content type '"+ _formTypeDetails.MachineName + "' from local DB.");

                // The new row is built from the details already shown in the list, so its Title
                // and Department come from the local copy and not from the server. If the new
                // definition cannot be downloaded, the stored row is put back as it was.
                if (await SaveToLocalDB(_formTypeDetails) == false)
                    await database.AddFormType(_formTypeDetails);
            }
            catch (Exception) {}
        }

        /// <summary>
        /// Each pair from GetFormsList becomes a FormTypes with the key as MachineName and the
        /// value as Title. No Department is set, so templates saved by Refresh All get their
        /// Department from these new objects.
        /// </summary>
        private async Task PopulateOnlineFormsList()
        {
            onlineFormsList = new List<FormTypes>();

            try
            {
                var formsListDictionary = await JsonService.GetFormsList();
                foreach (var pair in formsListDictionary)
                    onlineFormsList.Add(new FormTypes
                    {
                        MachineName = pair.Key,
                        Title = pair.Value
                    });
            }
            catch (Exception) { onlineFormsList = null; }
        }

        /// <summary>
        /// Leaves a list rather than null. On a database error it keeps the rows read so far, which
        /// may be none, and OnAppearing then does not retry.
        /// </summary>
        private async Task PopulateLocalFormsList()
        {
            localFormsList = new List<FormTypes>();

            try
            {
                foreach (var type in await database.GetFormTypes())
                    localFormsList.Add(type);
            }
            catch (Exception) {}
        }

        /// <summary>
        /// Returns true only after the row and its log entry are written. It fetches the control
        /// definitions by MachineName, filters and orders them, fetches each control's
        /// configuration, and stores the result as indented JSON that leaves out null values.
        /// </summary>
        private async Task<bool> SaveToLocalDB(FormTypes _formTypeDetails)
        {
            try
            {
                // A failure at any step in this method is swallowed, no row is added and false is
                // returned. After a delete, that template is then missing from the device unless
                // the caller puts it back.
                var jsonControlList = await JsonService.GetContentTypeControlsNew(_formTypeDetails.MachineName);
                
                IDictionary<string, ControlNew> dictControls = JsonService.FilterAndOrderControlsNew(jsonControlList, false);
                var controlsWithConfig = await GetFormControlsList(_formTypeDetails.MachineName, dictControls);
                string controlsJson = JsonConvert.SerializeObject(controlsWithConfig, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                // Local device time; CreateFormStack shows it as the "Last updated on" value.
                DateTime createdOn = DateTime.Now;

                // Add new item
                FormTypes formType = new FormTypes
                {
                    MachineName = _formTypeDetails.MachineName,
                    Title = _formTypeDetails.Title,
                    JsonControlsList = controlsJson,
                    CreatedOn = createdOn,
                    Department = _formTypeDetails.Department
                };

                // The log message comes after the insert, so a failed insert writes no log line
                // and the method returns false.
                await database.AddFormType(formType);

                await database.AddLogMessage("content type '" + _formTypeDetails.MachineName + "' was saved in local DB.");
                return true;
            }
            catch(Exception){}
            return false;
        }

        /// <summary>
        /// Completes each control through ControlServiceNew, one awaited call at a time, in the
        /// order the dictionary enumerates its entries.
        /// </summary>
        private async Task<List<ControlNew>> GetFormControlsList(string _formMachineName, IDictionary<string,ControlNew> _controls)
        {
            var controlsListNew = new List<ControlNew>();

            try
            {
                // If one control fails, the loop stops and the failure goes to the caller, so no
                // template is saved with only part of its controls.
                foreach (var kvp in _controls)
                {
                    var control = new ControlServiceNew(kvp.Value);
                    var controlNew = await control.GetControlWithConfigAndStorageNew();
                    controlsListNew.Add(controlNew);
                }
            }
            catch (Exception){ throw; }

            return controlsListNew;
        }

        /// <summary>
        /// Rebuilds the list area with the Refresh All button on top, then one row per template
        /// sorted by Title. Both containers are cleared first because formsStack is reused and
        /// would otherwise gain duplicate rows.
        /// </summary>
        private void CreateDynamicFormsLink(List<FormTypes> _formTypes)
        {
            formsStack.Children.Clear();
            dynamicContainer.Children.Clear();

            try
            {
                // After confirmation, checks the server and then the logged user before any
                // download. Only when both pass does it set firstTimeLoggedIn and call ShowForms,
                // which downloads everything and redraws the list.
                ButtonCustom refreshForms = new ButtonCustom
                {
                    BackgroundColor = global.colorOrangeTertiary,
                    CornerRadius = 0,
                    FontAttributes = FontAttributes.Bold,
                    FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                    FontFamily = global.fontFamilyBold,
                    Text = "Refresh All",
                    TextColor = Color.White,
                    HeightRequest = 48,
                    Command = new Command(async () =>
                    {
                        var confirmResult = await DisplayAlert("Confirm download", "The local form definitions will be deleted and they will be replaced with the new online versions. Do you wish to continue?", "Yes", "No");
                        if (confirmResult)
                        {
                            searchFormsIndicator.IsVisible = true;
                            searchFormsIndicator.IsRunning = true;
                            searchFormsLayout.IsVisible = true;
                            dynamicContainer.IsVisible = false;
                            lblStatusForms.Text = "The user is being verified...";

                            // Both checks run before anything is deleted, so a failed check leaves
                            // the stored templates untouched and only restores the list view with
                            // a warning.
                            if (await JsonService.IsServerOnline())
                            {
                                if (await JsonService.IsUserValid(global.loggedUser))
                                {
                                    firstTimeLoggedIn = true;
                                    await ShowForms();
                                }
                                else
                                {
                                    dynamicContainer.IsVisible = true;
                                    searchFormsLayout.IsVisible = false;

                                    await DisplayAlert("Warning", "The logged user is no longer valid on the server.", "OK");
                                }
                            }
                            else
                            {
                                dynamicContainer.IsVisible = true;
                                searchFormsLayout.IsVisible = false;

                                await DisplayAlert("Warning", "There is no connection with the server.", "OK");
                            }
                        }
                    })
                };

                dynamicContainer.Children.Add(refreshForms);
                dynamicContainer.Children.Add(formsStack);

                // OrderBy is stable, so templates with the same Title keep their database order. A
                // null list throws here after the button has been added, and the error is
                // swallowed.
                foreach (var formDetails in _formTypes.OrderBy(f => f.Title))
                    formsStack.Children.Add(CreateFormStack(formDetails));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Builds one row 62 units high, with the title and last-update time on the left and a
        /// refresh icon on the right. Tapping the text opens DraftPage for this template, and
        /// tapping the icon re-downloads only this one.
        /// </summary>
        private StackLayout CreateFormStack(FormTypes _formDetails)
        {
            StackLayout mainStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = global.colorWhiteWatermark
            };

            StackLayout titleStack = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            Label formTitle = new Label
            {
                Text = _formDetails.Title,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontFamily = global.fontFamilyBold,
                TextColor = global.colorBlackText,
                Margin = Device.RuntimePlatform == "iOS" ? new Thickness(10, 18, 0, 0) : new Thickness(10, 8, 0, 0)
            };

            Label lastUpdatedOn = new Label
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.End,
                Margin = Device.RuntimePlatform == "iOS" ? new Thickness(10, 0, 0, 8) : new Thickness(10, 0, 0, 18)
            };

            Image refreshImageButton = new Image
            {
                Source = "Refresh.png",
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                BackgroundColor = global.colorWhiteWatermark,
                Margin = new Thickness(0, 0, 16, 0)
            };

            FormattedString wordString = new FormattedString();
            wordString.Spans.Add(new Span { Text = "Last updated on: ", FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), FontFamily = global.fontFamilyRegular, ForegroundColor = global.colorBlackText });
            // CreatedOn is shown year first, with a 24-hour clock, to the second.
            wordString.Spans.Add(new Span { Text = _formDetails.CreatedOn.ToString("yyyy-MM-dd HH:mm:ss"), FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), FontFamily = global.fontFamilyBold, ForegroundColor = global.colorBlackText });
            lastUpdatedOn.FormattedText = wordString;

            titleStack.Children.Add(formTitle);
            titleStack.Children.Add(lastUpdatedOn);

            mainStack.Children.Add(titleStack);
            mainStack.Children.Add(refreshImageButton);

            mainStack.HeightRequest = 62;
            // The tap target is titleStack and not the whole row, so a tap on the refresh icon
            // does not also open the draft page.
            titleStack.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () => await Navigation.PushAsync(new DraftPage(_formDetails, database)))
            });
            // Runs the same server and user checks as Refresh All. After RefreshForm, ShowForms
            // runs with firstTimeLoggedIn false, so it only rereads the local templates and
            // redraws the list.
            refreshImageButton.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () =>
                {
                    var confirmResult = await DisplayAlert("Confirm download", "The local form definition will be deleted and it will be replaced with the new online version. Do you wish to continue?", "Yes", "No");
                    if (confirmResult)
                    {
                        searchFormsIndicator.IsVisible = true;
                        searchFormsIndicator.IsRunning = true;
                        searchFormsLayout.IsVisible = true;
                        dynamicContainer.IsVisible = false;
                        lblStatusForms.Text = "The user is being verified...";

                        if (await JsonService.IsServerOnline())
                        {
                            if (await JsonService.IsUserValid(global.loggedUser))
                            {
                                await RefreshForm(_formDetails);
                                await ShowForms();
                            }
                            else
                            {
                                dynamicContainer.IsVisible = true;
                                searchFormsLayout.IsVisible = false;

                                await DisplayAlert("Warning", "The logged user is no longer valid on the server.", "OK");
                            }
                        }
                        else
                        {
                            dynamicContainer.IsVisible = true;
                            searchFormsLayout.IsVisible = false;

                            await DisplayAlert("Warning", "There is no connection with the server.", "OK");
                        }
                    }
                })
            });

            return mainStack;
        }
        #endregion
    }
}
