/*
 * Lists the saved drafts for one form type's machine name and lets the user either open a draft or
 * start a new form; both push a ControlListPage. The list view, database and draft collection are
 * static so that DraftCell rows can delete drafts and refresh the list, and each new DraftPage
 * overwrites them. The constructor only builds the layout. On every appearance the page reloads
 * drafts through RefreshDraftsList and then binds them in reverse collection order, so changes
 * made on the pushed page show up when the user comes back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using TorraLin.CustomControls;
using TorraLin.Data;
using TorraLin.Model;
using Xamarin.Forms;

namespace TorraLin.Views
{
    public class DraftPage : ContentPage
    {
        /// <summary>
        /// Static so DraftCell.OnDelete can reassign its ItemsSource; it holds the list view of the
        /// most recently built DraftPage.
        /// </summary>
        public static ListView draftsListView;
        public static TorraLinDB database;
        private Button btnAddNewForm;
        /// <summary>
        /// Created once and shared across pages; RefreshDraftsList clears and refills it rather
        /// than replacing it.
        /// </summary>
        public static ObservableCollection<DraftTypes> draftItems { get; set; }
        private Label lblLoggedUser;

        private Grid mainGrid;
        private FormTypes formTypeDetails { get; set; }

        /// <summary>
        /// Any exception while building the layout is swallowed, which leaves Content unset.
        /// </summary>
        public DraftPage(FormTypes _formTypeDetails, TorraLinDB _database)
		{

            lblLoggedUser = new Label
            {
                Text = "Hello!",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontFamily = global.fontFamilyRegular,
                TextColor = Color.White,
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 40, 0, 5)
            };

            // Four rows from top to bottom: greeting, form title header, Add New button, and the
            // draft list, which takes the remaining height.
            mainGrid = new Grid
            {
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(20, 0, 20, 0),
                ColumnSpacing = 0,
                RowSpacing = 0,
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },// Title
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }

                },
                ColumnDefinitions = {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
            }
            };

            try
            {
                // The back button is shown only on iOS.
                NavigationPage.SetHasBackButton(this, Device.RuntimePlatform == Device.iOS ? true : false);
                NavigationPage.SetBackButtonTitle(this, "");
                NavigationPage.SetTitleIconImageSource(this, "navBarLogoGarvetec.png");

                database = _database;
                formTypeDetails = _formTypeDetails;

                if (DraftPage.draftItems == null)
                {
                    DraftPage.draftItems = new ObservableCollection<DraftTypes>();
                }

                btnAddNewForm = new ButtonCustom
                {
                    BackgroundColor = global.colorOrangeTertiary,
                    CornerRadius = 0,
                    FontAttributes = FontAttributes.Bold,
                    FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                    FontFamily = global.fontFamilyBold,
                    Text = "Add New",
                    TextColor = Color.White,
					HeightRequest = 48
                };
                btnAddNewForm.Clicked += BtnAddNewForm_Clicked;

                DraftPage.draftsListView = new ListView
                {
                    BackgroundColor = Color.White,
                    Margin = new Thickness(0, 6, 0, 0), 
                    RowHeight = 68,
                    SeparatorVisibility = SeparatorVisibility.None // Removed default "Cells seperator" - SEE-266
                };

                DraftPage.draftsListView.IsPullToRefreshEnabled = false;
                DraftPage.draftsListView.ItemTapped += OnTap;

                // Each row is a DraftCell whose binding context becomes one DraftTypes item from
                // ItemsSource.
                var templateDraft = new DataTemplate(typeof(DraftCell));
                DraftPage.draftsListView.ItemTemplate = templateDraft;

                mainGrid.Children.Add(lblLoggedUser, 0, 0);
                mainGrid.Children.Add(new TitlePageHeaderCustom().Create(_formTypeDetails.Title), 0, 1);
                mainGrid.Children.Add(btnAddNewForm, 0, 2);
                mainGrid.Children.Add(DraftPage.draftsListView, 0, 3);
                Content = mainGrid;
                Content.BackgroundColor = Color.White;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs again whenever the user returns from ControlListPage, so a draft saved or changed
        /// there is reloaded.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // Load any saved drafts for given form
            await RefreshDraftsList();

            // Reverse() yields a new sequence, not the observable collection, so later changes to
            // draftItems appear only after ItemsSource is reassigned, as DraftCell.OnDelete does.
            DraftPage.draftsListView.ItemsSource = DraftPage.draftItems.Reverse();
        }

        private async void OnTap(object sender, ItemTappedEventArgs e)
        {
            try
            {
                if (e == null)
                {
                    return;
                }

                // The tapped item is cast to DraftTypes; clearing SelectedItem afterwards removes
                // the highlight so the same row can be tapped again.
                var draftItem = (DraftTypes)e.Item;

                (sender as ListView).SelectedItem = null;

                // Set local to Draft
                FormTypes localFormDetails = new FormTypes
                {
                    CreatedOn = draftItem.CreatedOn,
                    Department = draftItem.Department,
                    MachineName = draftItem.MachineName,
                    Title = this.formTypeDetails.Title + "(Draft)"
                };

                // The draft opens with new form details built from its CreatedOn, Department and
                // MachineName, with "(Draft)" appended to the page's title; for example
                // "Inspection" becomes "Inspection(Draft)".
                await Navigation.PushAsync(new ControlListPage(localFormDetails, draftItem, DraftPage.database));
            }
            catch (Exception)
            {
            }
        }

        private async void BtnAddNewForm_Clicked(object sender, EventArgs e)
        {
            // Passes the page's own form details and null in place of a draft, unlike OnTap.
            await Navigation.PushAsync(new ControlListPage(this.formTypeDetails, null, DraftPage.database));
        }

        /// <summary>
        /// Selects drafts by the form's MachineName alone. Clear runs first, so a failing database
        /// call is swallowed and leaves the collection empty.
        /// </summary>
        public async Task RefreshDraftsList()
        {
            try
            {
                DraftPage.draftItems.Clear();

                List<DraftTypes> localItems = await DraftPage.database.GetListOfDraftsForMachineName(formTypeDetails.MachineName);

                foreach (var item in localItems)
                {
                    DraftPage.draftItems.Add(item);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
