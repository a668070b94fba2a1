/*
 * Lets the user view and change the server address and the debug mode, and shows the app version.
 * The constructor builds the form, keeps the Entry and Switch in fields, and then fills them from
 * the global values. Saving writes both values to the database as key/value settings, sets the
 * globals again through calls given the database, and reports either success or the error in an
 * alert.
 */
using System;
using System.Threading.Tasks;
using TorraLin.CustomControls;
using TorraLin.Data;
using TorraLin.Model;
using Xamarin.Forms;

namespace TorraLin.Views
{
    public class SettingsPage : ContentPage
    {
        TorraLinDB database;
        StackLayout mainContainer;

        /// <summary>
        /// These two controls are held in fields so PopulateSettings can fill them and
        /// OnSaveSettings can read them after the constructor has finished.
        /// </summary>
        Entry txtServerUrl;
        Switch debugSwitch;

        public SettingsPage(TorraLinDB _database)
        {
            // Any exception while building the page is caught with no action, so the page keeps
            // whatever content was set up before it.
            try
            {
                NavigationPage.SetHasBackButton(this, Device.RuntimePlatform == Device.iOS);
                NavigationPage.SetBackButtonTitle(this, "");
                NavigationPage.SetTitleIconImageSource(this, "navBarLogoGarvetec.png");

                database = _database;

                mainContainer = new StackLayout
                {
                    Padding = new Thickness(20)
                };

                var serverUrlContainer = new StackLayout
                {
                    VerticalOptions = LayoutOptions.Start,
                    BackgroundColor = global.colorWhiteWatermark,
                    Padding = new Thickness(10, 12, 10, 10),
                    Children =
                    {
                        new Label
                        {
                            Text = "Server URL",
                            TextColor = global.colorBlackText,
                            FontFamily = global.fontFamilyRegular
                        },

                        (txtServerUrl = new Entry
                        {
                            BackgroundColor = Color.White,
                            TextColor = global.colorBlackText,
                            Placeholder = "Type Server URL Here",
                            PlaceholderColor = global.colorPurpleText,
                            FontFamily = global.fontFamilyRegular
                        })
                    }
                };

                var versionContainer = new StackLayout
                {
                    VerticalOptions = LayoutOptions.Start,
                    BackgroundColor = global.colorWhiteWatermark,
                    Padding = new Thickness(10, 12, 10, 10),
                    Children =
                    {
                        new Label
                        {
                            // The version is fixed text in this label; it is not read from the
                            // database or the globals.
                            Text = "Mobile app version - 4.2.7",
                            TextColor = global.colorBlackText,
                            FontFamily = global.fontFamilyRegular
                        
                        }
                    }
                };

                // One row and two equal star-sized columns, so the label and the switch each get
                // half of the width.
                var debugModeContainer = new Grid
                {
                    VerticalOptions = LayoutOptions.Start,
                    BackgroundColor = global.colorWhiteWatermark,
                    Padding = new Thickness(10, 12, 10, 10),
                    RowDefinitions =
                    {
                        new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
                    },
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                    }
                };

                debugModeContainer.Children.Add(
                    new Label
                    {
                        Text = "Debug Mode",
                        TextColor = global.colorBlackText,
                        HorizontalOptions = LayoutOptions.StartAndExpand,
                        VerticalOptions = LayoutOptions.Center,
                        FontFamily = global.fontFamilyRegular

                    }, 0, 0);

                // The switch is stored in debugSwitch in the same expression that places it at
                // column 1, row 0, beside the label at column 0.
                debugModeContainer.Children.Add(
                    debugSwitch = new Switch
                    {
                        HorizontalOptions = LayoutOptions.EndAndExpand,
                        VerticalOptions = LayoutOptions.Center
                    }, 1, 0);


                // The order of these adds sets the order on screen from top to bottom: header,
                // version, server address, debug mode, and the save button last.
                mainContainer.Children.Add(new TitlePageHeaderCustom().Create("Settings"));
                mainContainer.Children.Add(versionContainer);
                mainContainer.Children.Add(serverUrlContainer);
                mainContainer.Children.Add(debugModeContainer);

                mainContainer.Children.Add(new ButtonCustom
                {
                    BackgroundColor = global.colorOrangeTertiary,
                    CornerRadius = 0,
                    FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                    FontFamily = global.fontFamilyBold,
                    TextColor = Color.White,
                    Text = "Save Settings",
                    Margin = new Thickness(0, 20, 0, 0),
                    Command = new Command(async () => await OnSaveSettings()),
                    HeightRequest = 48
                });

                // The form is wrapped in a ScrollView so it can still be reached when it is taller
                // than the screen.
                Content = new ScrollView
                {
                    Content = mainContainer
                };
                Content.BackgroundColor = Color.White;

                // This must run after txtServerUrl and debugSwitch are created above, because it
                // writes straight into both controls.
                PopulateSettings();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Fills the form with the values currently held in global, so the page opens showing them
        /// rather than blank controls.
        /// </summary>
        private void PopulateSettings()
        {
            txtServerUrl.Text = global.serverURL;
            debugSwitch.IsToggled = global.debugMode;
        }

        /// <summary>
        /// Builds one Settings item per control, writes both with AddSetting, then sets the globals
        /// again; the Save Settings button's Command runs it.
        /// </summary>
        private async Task OnSaveSettings()
        {
            try
            {
                // The address is stored lower-cased, so mixed-case input comes back lower-case. An
                // empty Entry can have null Text, making ToLower throw; the catch below then says
                // that nothing was saved.
                Settings ServerUrlSetting = new Settings()
                {
                    Key = "serverURL",
                    Value = txtServerUrl.Text.ToLower()
                };

                // On is stored as "1" and off as "2", so a toggled switch saves Value "1" and an
                // untoggled one saves "2".
                Settings debugSetting = new Settings()
                {
                    Key = "debugMode",
                    Value = debugSwitch.IsToggled ? "1" : "2"
                };

                // The server address is written before the debug flag; if the second write fails,
                // the first is already stored and the catch below says so.
                await database.AddSetting(ServerUrlSetting);
                await database.AddSetting(debugSetting);

                // set global variables
                await global.SetGlobalServerURL(database);
                // The globals are set by calls that are given the database, not directly from the
                // controls.
                await global.SetGlobalDebugMode(database);

                // This confirmation shows only when every step above succeeded; any exception
                // shows why instead.
                await this.DisplayAlert("Save settings", "The settings were saved.", "OK");
            }
            catch (Exception ex)
            {
                // The exception's message is added to the alert so the user sees what went wrong.
                await this.DisplayAlert("Save settings", "The settings were not all saved: " + ex.Message, "OK");
            }
        }

     
    }
}
