/*
 * Shows one saved draft as a list row with its title and Guid, and adds a destructive context
 * action that deletes that draft. The row's binding context is the draft item, and the delete
 * action receives it as its command parameter. If the user confirms, the handler deletes the draft
 * from the database and from DraftPage's static collection, then resets that page's list source so
 * the row disappears.
 */
using System;
using System.Linq;
using TorraLin.Model;
using Xamarin.Forms;

namespace TorraLin.Views
{
    public class DraftCell : ViewCell
    {
        public DraftCell()
        {
            var title = new Label
            {
                TextColor = global.colorBlackText,
                FontFamily = global.fontFamilyBold,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
            };
            // Title and Guid resolve against the row's binding context, which the list's
            // ItemTemplate sets to one DraftTypes item.
            title.SetBinding(Label.TextProperty, "Title");
            title.Margin = Device.RuntimePlatform == "iOS" ? new Thickness(10, 18, 0, 0) : new Thickness(10, 8, 0, 0);
            title.VerticalOptions = LayoutOptions.Start;
            title.HorizontalOptions = LayoutOptions.Start;

            var date = new Label
            {
                TextColor = global.colorBlackText,
                FontFamily = global.fontFamilyRegular,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
            };
            date.SetBinding(Label.TextProperty, "Guid");
            date.VerticalOptions = LayoutOptions.End;
            date.VerticalOptions = LayoutOptions.Start;
            date.Margin = Device.RuntimePlatform == "iOS" ? new Thickness(10, 0, 0, 8) : new Thickness(10, 0, 0, 18);

            var viewCell = new StackLayout
            {
                BackgroundColor = global.colorWhiteWatermark
            };

            viewCell.Children.Add(title);
            viewCell.Children.Add(date);

            var menuItem = new MenuItem
            {
                IsDestructive = true,
                Text = "        ",
                // Change delete image for iOS/Android
                IconImageSource = Device.RuntimePlatform == "iOS" ? "" : "DeleteWhite.png"
            };

            // Binding to "." passes the row's whole binding context, the DraftTypes item, so
            // OnDelete knows which draft to remove.
            menuItem.SetBinding(MenuItem.CommandParameterProperty, new Binding("."));
            menuItem.Clicked += OnDelete;
            ContextActions.Add(menuItem);

            View = viewCell;
            View.Margin = new Thickness(0, 0, 0, 6);
        }



        /// <summary>
        /// Any exception is swallowed, including a failed database delete, and the draft then stays
        /// on screen; answering No changes nothing.
        /// </summary>
        private async void OnDelete(object sender, EventArgs e)
        {
            try
            {
                MenuItem mi = (MenuItem)sender;

                if (mi != null && mi.CommandParameter is DraftTypes)
                {
                    DraftTypes draftItem = (DraftTypes)mi.CommandParameter;

                    var answer = await Application.Current.MainPage.DisplayAlert("Confirm delete", "Do you really want to delete draft '" + draftItem.Title + "' ?", "Yes", "No");

                    // Refresh grid
                    if (answer)
                    {
                        // The in-memory list is changed only after the database delete completes,
                        // so a throw here leaves the displayed list as it was.
                        await DraftPage.database.DeleteEntireDraftForGuid(draftItem.Guid);
                        DraftPage.draftItems.Remove(draftItem);
                        // ItemsSource holds a reversed sequence, not the observable collection, so
                        // it must be reassigned for the removal to show.
                        DraftPage.draftsListView.ItemsSource = DraftPage.draftItems.Reverse();
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
