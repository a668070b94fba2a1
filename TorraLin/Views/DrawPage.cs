/*
 * A modal drawing screen. The caller constructs it, calls BuildGrid to load the photo from
 * imageToDraw.imagePath into the element and lay out the buttons, then pushes it. On Save, the
 * ISaveImage service first populates and then writes the drawn image. Only when the write succeeds
 * does the parent ControlListPage receive the element as its modifiedImage. Both buttons pop the
 * modal page.
 */
using System;
using System.Threading.Tasks;
using TorraLin.Classes;
using TorraLin.CustomControls;
using TorraLin.Interfaces;
using Xamarin.Forms;

namespace TorraLin.Views
{
    /// <summary>
    /// Modal page showing a photo in an ImageToDraw, where the platform renderer lets the finger
    /// draw. Save writes the drawn image over the photo's file and hands it back to the form;
    /// Cancel leaves the photo as it was.
    /// </summary>
    public class DrawPage : ContentPage
    {
        readonly ImageToDraw imageToDraw;
        readonly Page parentPage;

        public DrawPage(ImageToDraw _imageToDraw, Page _parentPage)
        {
            imageToDraw = _imageToDraw;
            parentPage = _parentPage;
            Title = "Draw on the photo";
            BackgroundColor = global.colorWhiteWatermark;
        }

        /// <summary>
        /// BuildGrid must run before the page is shown, because the constructor sets no Content. It
        /// finishes synchronously and returns an already-completed task.
        /// </summary>
        public Task BuildGrid()
        {
            imageToDraw.Source = ImageSource.FromFile(imageToDraw.imagePath);

            var btnSave = new ButtonCustom { Text = "Save", BackgroundColor = global.colorOrangeTertiary, FontFamily = global.fontFamilyBold };
            var btnCancel = new ButtonCustom { Text = "Cancel", BackgroundColor = global.colorOrangeTertiary, FontFamily = global.fontFamilyBold };
            btnSave.Clicked += BtnSave_Clicked;
            btnCancel.Clicked += async (sender, e) => await Navigation.PopModalAsync();

            var grid = new Grid
            {
                RowDefinitions = { new RowDefinition { Height = GridLength.Star }, new RowDefinition { Height = GridLength.Auto } },
                ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition() },
                Padding = new Thickness(10)
            };
            // The image spans both columns of the star-height first row. The two buttons share the
            // auto-height second row.
            grid.Children.Add(imageToDraw, 0, 2, 0, 1);
            grid.Children.Add(btnSave, 0, 1);
            grid.Children.Add(btnCancel, 1, 1);
            Content = grid;
            return Task.CompletedTask;
        }

        async void BtnSave_Clicked(object sender, EventArgs e)
        {
            var saveImage = DependencyService.Get<ISaveImage>();
            saveImage.PopulateModifiedImage();
            // A failed save still closes the page, leaving the parent's modifiedImage unchanged.
            if (saveImage.SaveModifiedImage())
                (parentPage as ControlListPage).modifiedImage = imageToDraw;
            await Navigation.PopModalAsync();
        }
    }
}
