/*
 * Builds a login screen in code and checks typed credentials against a server before opening the
 * form list. The constructor creates every control, stacks a header logo, the entry area and a
 * disclaimer in a three-row grid, and wraps that grid in an absolute layout. The same absolute
 * layout later takes a full-page web view overlay for password reset, which the Close button
 * removes again. Pressing Return in the password entry or tapping Login both run OnLogin. On
 * success, OnLogin fills global.loggedUser, replaces the locally stored user and pushes
 * FormListPage.
 */
using System;
using Plugin.Hud;
using Plugin.Hud.Abstractions;
using TorraLin.CustomControls;
using TorraLin.Data;
using TorraLin.JsonClasses;
using TorraLin.Model;
using TorraLin.Views;
using Xamarin.Forms;

namespace TorraLin
{
    public class LoginPage : ContentPage
    {
        #region Resources

        /// <summary>
        /// Local store passed in by the caller; it is handed on to SettingsPage and FormListPage
        /// and used to save the user and write log entries.
        /// </summary>
        TorraLinDB database;
        /// <summary>
        /// Root of the page content: holds mainGrid and, while the reset window is open, the
        /// browser overlay on top of it.
        /// </summary>
        AbsoluteLayout mainAbsoluteLayout;

        /// <summary>
        /// These four fields are created fresh on each OpenResetWindow call, so they only refer to
        /// the latest reset overlay.
        /// </summary>
        StackLayout browserContainer;
        WebView browser;
        ActivityIndicator loadingIndicator;
        Label loadingLabel;

        LabelCustom lblName;
        LabelCustom lblPassword;
        EntryCustom txtName;
        EntryCustom txtPassword;
        /// <summary>
        /// Shows validation and server messages under the Login button; OnLogin clears it at the
        /// start of each attempt.
        /// </summary>
        Label lblAvertizare;
        Label lblDisclaimer;
        Button btnLogin;
        Button btnReset;
        Image logoAppHeader;
        StackLayout usernameContainer;
        StackLayout passwordContainer;
        Grid mainGrid;

        #endregion

        #region Constructor

        /// <summary>
        /// Only builds and wires the UI and stores the database; no network call is made until the
        /// user logs in or opens the reset window.
        /// </summary>
        public LoginPage(TorraLinDB _database)
        {
            #region Controls Setup
            lblName = new LabelCustom
            {
                Text = "User name",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                TextColor = global.colorBlackText,
                FontFamily = global.fontFamilyRegular,
                VerticalTextAlignment = TextAlignment.End,
                VerticalOptions = LayoutOptions.Fill
            };

            lblPassword = new LabelCustom
            {
                Text = "Password",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                TextColor = global.colorBlackText,
                FontFamily = global.fontFamilyRegular,
                VerticalTextAlignment = TextAlignment.End,
                VerticalOptions = LayoutOptions.Fill
            };

            txtName = new EntryCustom
            {
                BackgroundColor = Color.White,
                Placeholder = "Type user name here",
                PlaceholderColor = global.colorPurpleText,
                TextColor = global.colorBlackText,
                FontFamily = global.fontFamilyRegular
            };

            txtPassword = new EntryCustom
            {
                BackgroundColor = Color.White,
                Placeholder = "Type password here",
                PlaceholderColor = global.colorPurpleText,
                TextColor = global.colorBlackText,
                FontFamily = global.fontFamilyRegular,
                IsPassword = true
            };

            lblAvertizare = new Label()
            {
                Text = "",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                TextColor = global.customInvalidTextColor,
                FontFamily = global.fontFamilyRegular,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
            };

            // Starts at the Micro size; the height check at the end of the constructor can raise
            // it to Small.
            lblDisclaimer = new Label
            {
                Text = "NOTICE: This system is for authorized use only. If you are not an " +
                    "authorized user, then disconnect immediately. Users, authorized or not, are " +
                    "subject to Garvetec's policies and procedures including the user acceptance policy. " +
                    "All activity is subject to monitoring, collection and review. Suspicious activity " +
                    "may be reported to the appropriate law enforcement agency.",
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                TextColor = global.colorLightGray,
                FontFamily = global.fontFamilyRegular,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.End,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.End
            };

            // The field is typed as Button, but a ButtonCustom is assigned to it, so only Button
            // members are reachable through it.
            btnLogin = new ButtonCustom
            {
                Text = "Login",
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                BackgroundColor = global.colorOrangeTertiary,
                TextColor = Color.White,
                FontFamily = global.fontFamilyBold,
                CornerRadius = 0,
                HeightRequest = 48
            };

            btnReset = new ButtonCustom
            {
                Text = "Reset Password",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                BackgroundColor = Color.Transparent,
                TextColor = global.colorBlueText,
                FontFamily = global.fontFamilyRegular,
                CornerRadius = 0,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center
            };

            logoAppHeader = new Image
            {
                Aspect = Aspect.AspectFit,
                Source = ImageSource.FromFile("logoGarvetec.png"),
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };

            usernameContainer = new StackLayout()
            {
                BackgroundColor = global.colorWhiteWatermark,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(10, 12, 10, 10),
            };

            passwordContainer = new StackLayout()
            {
                BackgroundColor = global.colorWhiteWatermark,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(10, 12, 10, 10),
            };


            // The star rows split the height left after the 20-unit padding in the ratio 2:4:1;
            // for 700 units that gives 200 for the header, 400 for the login fields and 100 for
            // the disclaimer.
            mainGrid = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White,
                Padding = new Thickness(20, 20, 20, 20),
                ColumnSpacing = 0,
                RowSpacing = 0,
                RowDefinitions = {
                    new RowDefinition { Height =new GridLength (2, GridUnitType.Star) },
                    new RowDefinition { Height =new GridLength (4, GridUnitType.Star) },
                    new RowDefinition { Height =new GridLength (1, GridUnitType.Star) }
                },
                ColumnDefinitions = {
                    new ColumnDefinition {  Width = new GridLength (1, GridUnitType.Star) },
                }
            };


            #endregion

            #region Validation Setup

            #endregion

            #region Page Setup

            // The back button is shown on iOS and hidden on every other platform.
            NavigationPage.SetHasBackButton(this, Device.RuntimePlatform == Device.iOS ? true : false);
            NavigationPage.SetBackButtonTitle(this, "");
            NavigationPage.SetTitleIconImageSource(this, "navBarLogoGarvetec.png");

            database = _database;

            #endregion

            #region Binding Events

            // Both the password entry's Completed event and the Login button lead to the same
            // OnLogin call.
            txtPassword.Completed += TxtPassword_Completed;
            btnLogin.Clicked += BtnLogin_Clicked;
            btnReset.Clicked += BtnReset_Clicked;

            usernameContainer.Children.Add(lblName);
            usernameContainer.Children.Add(txtName);

            passwordContainer.Children.Add(lblPassword);
            passwordContainer.Children.Add(txtPassword);

            #endregion
            #region Setting Content

            // The order of children sets the top-to-bottom order: user name, password, Reset link,
            // Login, then the message label.
            var umbrellaView = new StackLayout()
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    usernameContainer,
                    passwordContainer,
                    btnReset,
                    btnLogin,
                    lblAvertizare,
                }
            };

            // The logo sits in the centre cell, which gets 3/5 of the header height and 4/6 of its
            // width, leaving a margin around it.
            var headerGrid = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                RowSpacing = 0,
                ColumnSpacing = 0,
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(3, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                }
            };

            headerGrid.Children.Add(logoAppHeader, 1, 1);
            mainGrid.Children.Add(headerGrid, 0, 0);
            mainGrid.Children.Add(umbrellaView, 0, 1);
            mainGrid.Children.Add(lblDisclaimer, 0, 2);

            mainAbsoluteLayout = new AbsoluteLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            // The proportional rectangle with AbsoluteLayoutFlags.All makes the grid fill the
            // whole absolute layout at any page size.
            mainAbsoluteLayout.Children.Add(mainGrid, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);

            Content = mainAbsoluteLayout;

            #endregion

            #region Toolbar Item Setup

            // The toolbar command calls the handler with null sender and arguments, because the
            // handler uses neither.
            ToolbarItem btnSetting = new ToolbarItem
            {
                IconImageSource = "Settings.png",
                Text = "Settings",
                Command = new Command(async () => await BtnSetting_Clicked(null, null))
            };
            ToolbarItems.Add(btnSetting);

            #endregion

            // ajustare to iPad Air 2
            if (Application.Current.MainPage.Height >= 1024)
            {
                // This reads the current main page height while the page is being built; at 1024
                // units or more, the disclaimer grows from Micro to Small.
                lblDisclaimer.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
            }
        }

        #endregion

        /// <summary>
        /// Returns a Task rather than being async void, so the toolbar Command lambda can await it.
        /// </summary>
        private async System.Threading.Tasks.Task BtnSetting_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new SettingsPage(database));
        }

        /// <summary>
        /// async void is needed to match the event signature; exceptions inside OnLogin are caught
        /// there, not here.
        /// </summary>
        private async void TxtPassword_Completed(object sender, EventArgs e)
        {
            await OnLogin();
        }

        private async void BtnLogin_Clicked(object sender, EventArgs e)
        {
            await OnLogin();
        }

        private void BtnReset_Clicked(object sender, EventArgs e)
        {
            OpenResetWindow();
        }

        /// <summary>
        /// Builds a full-page overlay holding a web view of the server's password page, a loading
        /// indicator, a status label and a Close button, then adds it on top of the login grid.
        /// </summary>
        private void OpenResetWindow()
        {
            loadingIndicator = new ActivityIndicator
            {
                IsRunning = true,
                IsVisible = true,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.End
            };

            // The address is global.serverURL followed by "/user/password"; the page is shown in
            // the app, not in an external browser.
            browser = new WebView
            {
                Source = global.serverURL + "/user/password",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

	        // The loading indicator and label stay visible until the first Navigated event removes
	        // them.
	        browser.Navigated += WebViewNavigated;

            var btnClose = new ButtonCustom
            {
                Text = "Close",
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                BackgroundColor = global.colorOrangeTertiary,
                TextColor = Color.White,
                FontFamily = global.fontFamilyBold,
                CornerRadius = 0,
                Margin = new Thickness(0, 0, 0, 10),
            };

            loadingLabel = new Label
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.End,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                FontFamily = global.fontFamilyRegular,
                TextColor = global.colorBlueText,
                HorizontalTextAlignment = TextAlignment.Center,
                Text = "Connecting to server ..."
            };

            btnClose.Clicked += BtnCloseBrowser;

            // A white background and full-size layout options make the overlay hide the login form
            // completely.
            browserContainer = new StackLayout()
            {
                Padding = new Thickness(20, 20, 20, 20),
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White,
                Children =
                {
                    browser,
                    loadingIndicator,
                    loadingLabel,
                    btnClose
                }
            };

            // Added after mainGrid, so it is drawn above it; the same full-size proportional
            // rectangle is used as for the grid.
            mainAbsoluteLayout.Children.Add(browserContainer, new Rectangle(0,0,1,1), AbsoluteLayoutFlags.All);
        }

        /// <summary>
        /// Called when a page in the web view has finished loading; once both items have been
        /// removed, later navigations leave the children unchanged.
        /// </summary>
        private void WebViewNavigated(object sender, EventArgs e)
        {
            browserContainer.Children.Remove(loadingLabel);
            browserContainer.Children.Remove(loadingIndicator);
        }

        /// <summary>
        /// Removes the overlay and shows the login form again; the web view is not reused, and the
        /// next Reset tap builds a new one.
        /// </summary>
        private void BtnCloseBrowser(object sender, EventArgs e)
        {
            mainAbsoluteLayout.Children.Remove(browserContainer);

        }

        /// <summary>
        /// Shows a HUD, checks that the server is reachable, validates that both fields are filled,
        /// fetches basic and full user info, and on a name match saves the user locally and
        /// navigates on. Every failure path sets lblAvertizare, and the finally block dismisses the
        /// HUD.
        /// </summary>
        private async System.Threading.Tasks.Task OnLogin()
        {
            var _loading = CrossHud.Current;

            try
            {
              
                // Clearing the message first keeps an error from an earlier attempt from staying
                // on screen.
                _loading.Show("The user is being verified. Please wait ...");
                lblAvertizare.Text = "";

                // When the server is offline, no credentials are read and only the unreachable
                // message is shown.
                if (await JsonService.IsServerOnline())
                {
                    /////////////////////////////// salvare user in appData  ////////////////////////////////
                    if (!String.IsNullOrEmpty(txtName.Text) && !string.IsNullOrEmpty(txtPassword.Text))
                    {
                        // The credentials are placed on global.loggedUser before GetUserInfoBasic
                        // runs, and that call takes no arguments of its own. The user name is
                        // stored in lower case.
                        global.loggedUser = new Users();
                        global.loggedUser.Username = txtName.Text.ToLower();
                        global.loggedUser.Password = txtPassword.Text;
                    }
                    else
                    {
                        lblAvertizare.Text = "Enter a user name and a password";
                        _loading.Dismiss();
                        return;
                    }

                    // A null name in the reply is treated the same as a name mismatch: both show
                    // the wrong-credentials message.
                    UserInfoBasic userInfoBasic = await JsonService.GetUserInfoBasic();
                    if (userInfoBasic.name != null)
                    {
                        // Both sides are lower-cased, so the match ignores case; a typed "Ana"
                        // matches a returned "ana".
                        if (userInfoBasic.name.ToLower() == txtName.Text.ToLower()) // User is valid
                        {
                            // The uid from the basic reply is used to ask for the full profile,
                            // and it is also copied onto the logged-in user.
                            UserInfo userInfo = await JsonService.GetUserInfo(userInfoBasic.uid);
                            global.loggedUser.Uid = userInfoBasic.uid;

                            // Email and project leader are copied only when their lists have
                            // entries; otherwise those fields stay at the values new Users() gave
                            // them.
                            if (userInfo.mail.Count > 0)
                            {
                                global.loggedUser.Email = userInfo.mail[0].value;
                            }

                            if (userInfo.field_project_leader_s_name.Count > 0)
                            {
                                global.loggedUser.ProjectLeader = userInfo.field_project_leader_s_name[0].value;
                            }

                            // Unlike the lists above, uuid is read at index 0 with no count check.
                            global.loggedUser.Uuid = userInfo.uuid[0].value;
                            // One captured timestamp is used for both fields, so CreatedOn and
                            // ModifiedOn are equal for a fresh login.
                            DateTime _now = DateTime.Now;
                            global.loggedUser.CreatedOn = _now;
                            global.loggedUser.ModifiedOn = _now;

                            ////********** Add to APP database

                            await database.DeleteUsers();

                            // The stored users are deleted before this add, so the freshly added
                            // user is not affected by the delete.
                            await database.AddUser(global.loggedUser);

                            await database.AddLogMessage("The user '" + global.loggedUser.Username + "' was added.");

                            // firstTimeLoggedIn is set before the push so the page has it when it
                            // appears.
                            FormListPage formListPage = new FormListPage(database);
                            formListPage.firstTimeLoggedIn = true;
                            await Navigation.PushAsync(formListPage);

                        }
                        else // Wrong username and/or password
                        {
                            // The same message is used for a name mismatch and for a missing name,
                            // so the user cannot tell which check failed.
                            lblAvertizare.Text = "Wrong user name or password";
                            _loading.Dismiss();
                            return;
                        }
                    }
                    else // Wrong username and/or password
                    {
                        lblAvertizare.Text = "Wrong user name or password";
                        _loading.Dismiss();
                        return;
                    }
                }
                else
                {
                    // This branch does not return early; the finally block still runs Dismiss
                    // after it.
                    _loading.Dismiss();
                    lblAvertizare.Text = "The server is unreachable. Check internet connection.";
                }
            }
            catch (Exception ex) //**************  Trimitere eroare la server
            {
                // Any exception in the login flow, whether from the network, the reply data or the
                // database, shows the unreachable-server message.
                lblAvertizare.Text = "The server is unreachable. Check internet connection.";

                // The log entry has the form "TorraLin.LoginPage.OnLogin - " followed by the
                // exception message.
                string errorMessage = this.GetType().FullName + ".OnLogin - " + ex.Message;

                await database.AddLogError(errorMessage);
            }
            finally
            {

                // Runs on every path, including the early returns, so the HUD is always closed
                // once OnLogin finishes.
                _loading.Dismiss();
            }
        }
    }
}
