/*
 * Shows the stored log entries in a list and lets the user delete them all. Each time the page
 * appears, OnAppearing reads the logs from the database, builds a new layout of header, list and
 * clear button, and replaces the page content. The clear button deletes through the same database
 * and then reloads the list from it.
 */
using System;
using System.Collections.ObjectModel;
using TorraLin.Data;
using TorraLin.CustomControls;
using TorraLin.Model;
using Xamarin.Forms;
using static TorraLin.LoginPage;

namespace TorraLin.Views
{
    public class LogsPage : ContentPage
    {
        TorraLinDB database;
        ContentPage parentPage;
        public ObservableCollection<Logs> logs { get; set; }


        /// <summary>
        /// The database is kept for OnAppearing and the clear command; the back button shows only
        /// on iOS, with an empty back-button title.
        /// </summary>
        public LogsPage(TorraLinDB _database, ContentPage _parentPage)
        {
            NavigationPage.SetHasBackButton(this, Device.RuntimePlatform == Device.iOS);
            NavigationPage.SetBackButtonTitle(this, "");
            NavigationPage.SetTitleIconImageSource(this, "navBarLogoGarvetec.png");

            database = _database;
            parentPage = _parentPage;
        }


        protected async override void OnAppearing()

        {
            base.OnAppearing();

            // Logs are read again on every appearance, so entries added while the page was hidden
            // show when it returns; the layout below is built only after this read finishes.
            logs = new ObservableCollection<Logs>(await database.GetLogs());
            var logsListView = new ListView
            {
                BackgroundColor = Color.White,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            // Every row gets this fixed height of 90 and is drawn by LogCellCustom.
            logsListView.RowHeight = 90;
            logsListView.ItemTemplate = new DataTemplate(typeof(LogCellCustom));
            logsListView.ItemsSource = logs;

            var contentNavigationLogsPage = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(20, 10, 20, 10),
                Children =
                {
                    logsListView
                }

            };

            var clearLogsButton = new ButtonCustom
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Text = "CLEAR LOGS",
                BackgroundColor = global.colorOrangeTertiary,
                CornerRadius = 0,
                FontAttributes = FontAttributes.Bold,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                FontFamily = global.fontFamilyBold,
                TextColor = Color.White,
                Command = new Command(async () =>
                {
                    // DisplayAlert returns true only for "Yes"; "No" leaves both the database and
                    // the list unchanged.
                    if (await DisplayAlert("Clear logs", "Are you sure you want to clear all the logs ?", "Yes", "No"))
                    {
                        //clear logs from database
                        await database.DeleteLogs();

                        //update listview
                        logs = new ObservableCollection<Logs>(await database.GetLogs());
                        // ItemsSource is set again because the logs property now holds a new
                        // collection, which the list would not otherwise pick up.
                        logsListView.ItemsSource = logs;
                    }
                })
            };

            var clearLogsButtonLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(20, 0, 20, 10),
                Children =
                {
                    clearLogsButton
                }

            };

            var row = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children =
                {                                                         
                    new TitlePageHeaderCustom().Create("Logs"),
                    contentNavigationLogsPage,
                    clearLogsButtonLayout
                }

            };

            // Content is replaced on each appearance, which discards the layout built the previous
            // time.
            Content = row;
            Content.BackgroundColor = Color.White;
        }
    }
}
