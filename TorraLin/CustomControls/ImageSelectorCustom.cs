/*
 * Builds a form field that collects a growing list of images, one row each with pick, take and
 * draw buttons above an image view. Create with index zero makes a new selector that holds the
 * shared state, and later calls with higher indexes append rows to it. The click handlers reach
 * that selector through imageSelectorCustomRef. Three button lists and the control's image list
 * run in parallel, so a button's position in its list is its row's image index. Picked, taken or
 * drawn images pass through InvalidateImage, which stores the path, source and Base64 text for
 * that row, and IsValid later checks the first row.
 */
using Plugin.Media;
using Plugin.Media.Abstractions;
using TorraLin.Classes;
using TorraLin.Interfaces;
using TorraLin.JsonClasses;
using TorraLin.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace TorraLin.CustomControls
{
    /// <summary>
    /// Two instances matter here: the one whose Create is called and the one Create returns.
    /// Handlers wired in Create belong to the calling instance, which forwards all work to its
    /// imageSelectorCustomRef.
    /// </summary>
    public class ImageSelectorCustom : StackLayout
    {
        /// <summary>
        /// Holds one row per image, in the same order as the button lists and imageCustomList;
        /// Remove Last drops its last child to stay in step.
        /// </summary>
        StackLayout imagesContainer = new StackLayout();

        /// <summary>
        /// Set by Create to the selector it builds, and on that selector to itself, so handlers on
        /// either instance reach the same lists.
        /// </summary>
        public ImageSelectorCustom imageSelectorCustomRef;
        public ControlConfig imageCustomControlCol;

        /// <summary>
        /// Create fills the three button lists one entry per row, so the same position in each list
        /// holds one row's buttons.
        /// </summary>
        public List<Button> PickPhotoButtonRef { get; set; }
        public List<Button> TakePhotoButtonRef { get; set; }

        public List<Button> DrawPhotoButtonRef { get; set; }

        public string Name { get; set; }

        public ControlNew customControl { get; set; }
        public ContentPage parentPage;
        public string fieldCollectionName { get; set; }
        /// <summary>
        /// ShowHideFieldBasedOnDependee trims as many trailing characters from Name as this index
        /// has digits.
        /// </summary>
        public int fieldCollectionIndex;

        /// <summary>
        /// Index zero builds a fresh selector with its background, Add New and Remove Last buttons,
        /// description and empty lists; every call then appends one row. Callers must pass an index
        /// equal to the current row count, because the new buttons are read back by that index
        /// right after being appended; Add New does this by passing imageCustomList.Count.
        /// Exceptions in either stage are caught and dropped.
        /// </summary>
        public StackLayout Create(ControlNew _control, int _index = 0, string _name = "", ContentPage _parentPage = null, string _fieldCollectionName = null, int _fieldCollectionIndex = 0)
        {
            if (_index == 0)
            {
                //Store the entire control, instead just of a few properties
                imageSelectorCustomRef = new ImageSelectorCustom();

                try
                {
                    imageSelectorCustomRef.BackgroundColor = global.colorWhiteWatermark;
                    imageSelectorCustomRef.Padding = new Thickness(10, 12, 10, 10);

                    imageSelectorCustomRef.parentPage = _parentPage;

                    imageSelectorCustomRef.fieldCollectionName = _fieldCollectionName;
                    imageSelectorCustomRef.fieldCollectionIndex = _fieldCollectionIndex;

                    // A freshly created selector has no control yet, so the passed control is
                    // stored on it.
                    if (imageSelectorCustomRef.customControl == null)
                    {
                        imageSelectorCustomRef.customControl = _control;
                    }

                    //Set the images container in the stacklayout
                    imageSelectorCustomRef.Children.Add(imageSelectorCustomRef.imagesContainer);

                    // An empty _name falls back to the field name from the control's
                    // configuration.
                    imageSelectorCustomRef.Name = _name != string.Empty ? _name : _control.ConfigDetails.field_name;

                    Button btnAddNewImage = new ButtonCustom
                    {
                        BackgroundColor = global.colorOrangeTertiary,
                        FontFamily = global.fontFamilyBold,
                        Text = "Add New",
                        TextColor = Color.White,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        CornerRadius = 0
                    };
                    btnAddNewImage.Clicked += BtnAddNewImage_Clicked;

                    Button btnRemoveImage = new ButtonCustom
                    {
                        BackgroundColor = global.colorOrangeTertiary,
                        FontFamily = global.fontFamilyBold,
                        Text = "Remove Last",
                        TextColor = Color.White,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        CornerRadius = 0
                    };
                    btnRemoveImage.Clicked += BtnRemoveLastImage_Clicked;

                    var addRemove = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Orientation = StackOrientation.Horizontal
                    };
                    addRemove.Children.Add(btnAddNewImage);
                    addRemove.Children.Add(btnRemoveImage);

                    imageSelectorCustomRef.Children.Add(addRemove);

                    if (_control.HasDescriptionValue())
                    {
                        var lblDescription = new Label
                        {
                            Text = _control.ConfigDetails.description,
                            TextColor = global.colorPurpleText,
                            FontFamily = global.fontFamilyRegular,
                            FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                        };
                        imageSelectorCustomRef.Children.Add(lblDescription);
                    }

                    // The lists are created before the conditional visibility check, so an error
                    // in that check still leaves them ready for the row added below.
                    imageSelectorCustomRef.PickPhotoButtonRef = new List<Button>();
                    imageSelectorCustomRef.TakePhotoButtonRef = new List<Button>();
                    imageSelectorCustomRef.customControl.imageCustomList = new List<ImageCustom>();
                    imageSelectorCustomRef.DrawPhotoButtonRef = new List<Button>();

                    // Only fields listed as conditioned on the page get their visibility decided
                    // here; the others keep the default visible state.
                    if ((_parentPage as ControlListPage).conditionedControlList.Contains(_control.ConfigDetails.field_name))
                    {
                        ShowHideFieldBasedOnDependee(imageSelectorCustomRef, _parentPage);
                    }
                }
                catch (Exception)
                {
                }
            }

            // Runs for every index, including zero, and adds exactly one row.
            try
            {
                // Labels carry the row number only from the second row on: index 0 gives "Pick "
                // and index 1 gives "Pick 2".
                Button btnPickPhoto = new ButtonCustom
                {
                    Text = "Pick " + (_index > 0 ? (_index + 1).ToString() : ""),
                    BackgroundColor = Color.White,
                    FontFamily = global.fontFamilyBold,
                    TextColor = global.colorOrangeTertiary,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    CornerRadius = 0,
                    BorderColor = global.colorOrangeTertiary,
                    BorderWidth = 1
                };

                Button btnTakePhoto = new ButtonCustom
                {
                    Text = "Take " + (_index > 0 ? (_index + 1).ToString() : ""),
                    BackgroundColor = Color.White,
                    FontFamily = global.fontFamilyBold,
                    TextColor = global.colorOrangeTertiary,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    CornerRadius = 0,
                    BorderColor = global.colorOrangeTertiary,
                    BorderWidth = 1
                };

                Button btnDrawPhoto = new ButtonCustom
                {
                    IsEnabled = true,
                    Text = "Draw " + (_index > 0 ? (_index + 1).ToString() : ""),
                    BackgroundColor = Color.White,
                    FontFamily = global.fontFamilyBold,
                    TextColor = global.colorOrangeTertiary,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    CornerRadius = 0,
                    BorderColor = global.colorOrangeTertiary,
                    BorderWidth = 1
                };

                // Each list grows by exactly one here, which keeps positions aligned for the
                // IndexOf lookups in the click handlers.
                imageSelectorCustomRef.PickPhotoButtonRef.Add(btnPickPhoto);
                imageSelectorCustomRef.TakePhotoButtonRef.Add(btnTakePhoto);
                imageSelectorCustomRef.DrawPhotoButtonRef.Add(btnDrawPhoto);
                imageSelectorCustomRef.customControl.imageCustomList.Add(new ImageCustom { Aspect = Aspect.AspectFit });

                // The handlers are this instance's methods, and they act on imageSelectorCustomRef
                // rather than on the button's own parent layout.
                imageSelectorCustomRef.PickPhotoButtonRef[_index].Clicked += PickButtonRef_Clicked;
                imageSelectorCustomRef.TakePhotoButtonRef[_index].Clicked += TakePhotoButtonRef_Clicked;
                imageSelectorCustomRef.DrawPhotoButtonRef[_index].Clicked += DrawPhotoButtonRef_Clicked;

                var mainImageContainer = new StackLayout();

                var btns = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal
                };
                btns.Children.Add(imageSelectorCustomRef.PickPhotoButtonRef[_index]);
                btns.Children.Add(imageSelectorCustomRef.TakePhotoButtonRef[_index]);
                btns.Children.Add(imageSelectorCustomRef.DrawPhotoButtonRef[_index]);

                // Each row stacks its label, the three buttons and the image view in that order.
                mainImageContainer.Children.Add(new LabelCustom().Create(_control, _index));
                mainImageContainer.Children.Add(btns);
                mainImageContainer.Children.Add(imageSelectorCustomRef.customControl.imageCustomList[_index]);

                imageSelectorCustomRef.imagesContainer.Children.Add(mainImageContainer);
            }
            catch (Exception)
            {
            }

            // Pointing the built selector at itself lets a later Create or handler call on it find
            // the same state.
            imageSelectorCustomRef.imageSelectorCustomRef = imageSelectorCustomRef;

            return imageSelectorCustomRef;
        }

        /// <summary>
        /// Hides the field unless the field it depends on currently holds a value listed for it.
        /// The field starts hidden and becomes visible if any matching condition entry holds.
        /// </summary>
        public static void ShowHideFieldBasedOnDependee(ImageSelectorCustom fieldCustom, ContentPage _parentPage)
        {
            if (_parentPage is ControlListPage)
            {
                // Name may end with the collection index, and as many characters are cut from the
                // end as that index has digits. For example, Name "photo12" with index 12 gives a
                // count of 2 and "photo"; index 0 leaves Name unchanged.
                string cleanImageSelectorName = fieldCustom.Name;
                if (fieldCustom.fieldCollectionIndex > 0)
                {
                    int count = fieldCustom.fieldCollectionIndex.ToString().ToCharArray().Count();
                    cleanImageSelectorName = fieldCustom.Name.Remove(fieldCustom.Name.Length - count);
                }

                // The lookup returns the control this field depends on, or null when there is
                // none, in which case the field is hidden.
                var dependee = global.IsConditionedFromMainForm((_parentPage as ControlListPage).controlsContainer, (_parentPage as ControlListPage).controlsList, cleanImageSelectorName);

                if (dependee != null)
                {
                    fieldCustom.IsVisible = false;

                    if (dependee is SwitchCustom)
                    {
                        SwitchCustom switchCustom = dependee as SwitchCustom;

                        // Only the first key/value pair of each condition entry is read, and its
                        // key must equal this field's trimmed name.
                        foreach (var item in switchCustom.customControl.ConditionalDetails)
                        {
                            // The stored value is parsed as an integer, and any nonzero number
                            // means on: "1" requires the switch to be toggled and "0" requires it
                            // off. A non-numeric value throws out of this method.
                            bool requiredState = Convert.ToBoolean(Convert.ToInt32(item.FirstOrDefault().Value));

                            if (item.FirstOrDefault().Key == cleanImageSelectorName && switchCustom.IsToggled == requiredState)
                            {
                                fieldCustom.IsVisible = true;
                            }
                        }
                    }
                    else if (dependee is EntryCustom)
                    {
                        EntryCustom entryCustom = dependee as EntryCustom;

                        foreach (var item in entryCustom.customControl.ConditionalDetails)
                        {
                            if (item.FirstOrDefault().Key == cleanImageSelectorName)
                            {
                                // Entry text is compared without regard to letter case through
                                // ToUpper, unlike the editor branch below, which needs an exact
                                // match.
                                if (entryCustom.Text.ToUpper() == item.FirstOrDefault().Value.ToUpper())
                                {
                                    fieldCustom.IsVisible = true;
                                }
                            }
                        }
                    }
                    else if (dependee is EditorCustom)
                    {
                        EditorCustom editorCustom = dependee as EditorCustom;

                        foreach (var item in editorCustom.customControl.ConditionalDetails)
                        {
                            if (item.FirstOrDefault().Key == cleanImageSelectorName)
                            {
                                if (editorCustom.Text == item.FirstOrDefault().Value)
                                {
                                    fieldCustom.IsVisible = true;
                                }
                            }
                        }
                    }
                    else if (dependee is ComboCustom)
                    {
                        ComboCustom comboCustom = dependee as ComboCustom;

                        foreach (var item in comboCustom.customControl.ConditionalDetails)
                        {
                            if (item.FirstOrDefault().Key == cleanImageSelectorName)
                            {
                                // The comparison uses the tidTerms entry at the selected position
                                // rather than the shown text; with nothing selected, SelectedIndex
                                // is -1 and the check is skipped.
                                if (comboCustom.SelectedIndex >= 0 && comboCustom.tidTerms[comboCustom.SelectedIndex] == item.FirstOrDefault().Value)
                                {
                                    fieldCustom.IsVisible = true;
                                }
                            }
                        }
                    }
                }
                else
                {
                    fieldCustom.IsVisible = false;
                    return;
                }
            }
            else
            {
                // Outside a ControlListPage no dependee can be looked up, so the field is hidden.
                fieldCustom.IsVisible = false;
            }
        }

        /// <summary>
        /// Removes the last row after the user confirms. The first row is never removed, because
        /// more than one pick button is required.
        /// </summary>
        async void BtnRemoveLastImage_Clicked(object sender, EventArgs e)
        {

            try
            {
                if (imageSelectorCustomRef.PickPhotoButtonRef.Count > 1 && imageSelectorCustomRef.TakePhotoButtonRef.Count > 0 && imageSelectorCustomRef.customControl.imageCustomList.Count > 0)
                {
                    var resp = await imageSelectorCustomRef.parentPage.DisplayAlert("Confirm remove?", "Are you sure you want to remove the last image control?", "Yes", "No");

                    if (resp)
                    {
                        // Each button's handler is detached before the button leaves its list. The
                        // button lists, the image list and the container child are all trimmed
                        // from the end so that positions stay aligned.
                        imageSelectorCustomRef.PickPhotoButtonRef[imageSelectorCustomRef.PickPhotoButtonRef.Count - 1].Clicked -= PickButtonRef_Clicked;
                        imageSelectorCustomRef.PickPhotoButtonRef.RemoveAt(imageSelectorCustomRef.PickPhotoButtonRef.Count - 1);

                        imageSelectorCustomRef.TakePhotoButtonRef[imageSelectorCustomRef.TakePhotoButtonRef.Count - 1].Clicked -= TakePhotoButtonRef_Clicked;
                        imageSelectorCustomRef.TakePhotoButtonRef.RemoveAt(imageSelectorCustomRef.TakePhotoButtonRef.Count - 1);

                        imageSelectorCustomRef.DrawPhotoButtonRef[imageSelectorCustomRef.DrawPhotoButtonRef.Count - 1].Clicked -= DrawPhotoButtonRef_Clicked;
                        imageSelectorCustomRef.DrawPhotoButtonRef.RemoveAt(imageSelectorCustomRef.DrawPhotoButtonRef.Count - 1);

                        imageSelectorCustomRef.customControl.imageCustomList.RemoveAt(imageSelectorCustomRef.customControl.imageCustomList.Count - 1);

                        imageSelectorCustomRef.imagesContainer.Children.RemoveAt(imageSelectorCustomRef.imagesContainer.Children.Count - 1);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Appends a row whose index is the current image count: with two rows it passes 2, and the
        /// new buttons read "Pick 3", "Take 3" and "Draw 3". The collection index passed is 0,
        /// whatever the stored one is.
        /// </summary>
        public void BtnAddNewImage_Clicked(object sender, EventArgs e)
        {
            try
            {
                Create(imageSelectorCustomRef.customControl, imageSelectorCustomRef.customControl.imageCustomList.Count, "", imageSelectorCustomRef.parentPage, imageSelectorCustomRef.fieldCollectionName, 0);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Takes a camera photo for the row whose Take button was clicked.
        /// </summary>
        async void TakePhotoButtonRef_Clicked(object sender, EventArgs e)
        {
            var _parentPage = imageSelectorCustomRef.parentPage as ControlListPage;

            try
            {
                // canClearMemory stays false while the camera is open and is set back in finally,
                // even when an error is swallowed.
                _parentPage.canClearMemory = false;
                Button take = (Button)sender;

                // The sender's position in TakePhotoButtonRef is the row's image index.
                var picIndex = imageSelectorCustomRef.TakePhotoButtonRef.IndexOf(take);

                // Initialize is awaited before camera support is checked.
                await CrossMedia.Current.Initialize();

                if (CrossMedia.Current.IsCameraAvailable && CrossMedia.Current.IsTakePhotoSupported)
                {
                    // The file name uses the current time down to the second, on a 12-hour clock
                    // with an AM/PM marker.
                    var file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
                    {
                        PhotoSize = PhotoSize.Small,
                        Name = string.Format("torralin_img_{0}.jpg", DateTime.Now.ToString("yyyy-MM-dd_hh-mm-ss-tt"))
                    });

                    if (file != null)
                    {
                        // The path is read before Dispose releases the MediaFile.
                        var photoPath = file.Path;
                        file.Dispose();

                        // Path and Base64 are set here, and InvalidateImage sets them again along
                        // with the shown source.
                        imageSelectorCustomRef.customControl.imageCustomList[picIndex].ImagePath = photoPath;
                        imageSelectorCustomRef.customControl.imageCustomList[picIndex].ImageBase64 = ConvertToBase64(photoPath);
                        InvalidateImage(new ImageToDraw { imageName = imageSelectorCustomRef.Name, imageIndex = picIndex, imagePath = photoPath }, imageSelectorCustomRef);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                _parentPage.canClearMemory = true;
            }
        }

        /// <summary>
        /// Picks a gallery photo for the clicked row. The file is first copied through the platform
        /// IFileHelper under a timestamped name, and the path returned for the copy is what gets
        /// stored.
        /// </summary>
        async void PickButtonRef_Clicked(object sender, EventArgs e)
        {
            var _parentPage = imageSelectorCustomRef.parentPage as ControlListPage;

            try
            {
                _parentPage.canClearMemory = false;
                Button pick = (Button)sender;
                var picIndex = imageSelectorCustomRef.PickPhotoButtonRef.IndexOf(pick);

                await CrossMedia.Current.Initialize();

                if (CrossMedia.Current.IsPickPhotoSupported)
                {
                    MediaFile file = await CrossMedia.Current.PickPhotoAsync(new PickMediaOptions { PhotoSize = PhotoSize.Small });

                    if (file != null)
                    {
                        string photoPath = DependencyService.Get<IFileHelper>().CopyFile(file.Path, string.Format("torralin_img_{0}.jpg", DateTime.Now.ToString("yyyy-MM-dd_hh-mm-ss-tt")), true);
                        // The MediaFile is disposed only after its path has been used for the
                        // copy.
                        file.Dispose();

                        imageSelectorCustomRef.customControl.imageCustomList[picIndex].ImagePath = photoPath;
                        imageSelectorCustomRef.customControl.imageCustomList[picIndex].ImageBase64 = ConvertToBase64(photoPath);
                        InvalidateImage(new ImageToDraw { imageName = imageSelectorCustomRef.Name, imageIndex = picIndex, imagePath = photoPath }, imageSelectorCustomRef);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                _parentPage.canClearMemory = true;
            }
        }

        /// <summary>
        /// Opens the drawing page on the row's current image; a row whose path equals the empty
        /// string does nothing.
        /// </summary>
        async void DrawPhotoButtonRef_Clicked(object sender, EventArgs e)
        {
            var _parentPage = imageSelectorCustomRef.parentPage as ControlListPage;

            try
            {
                _parentPage.canClearMemory = false;
                Button draw = (Button)sender;

                var picIndex = imageSelectorCustomRef.DrawPhotoButtonRef.IndexOf(draw);

                if (imageSelectorCustomRef.customControl.imageCustomList[picIndex].ImagePath != string.Empty)
                {
                    var drawImageData = new ImageToDraw();
                    drawImageData.imageName = imageSelectorCustomRef.Name;
                    drawImageData.imageIndex = picIndex;
                    drawImageData.imagePath = imageSelectorCustomRef.customControl.imageCustomList[picIndex].ImagePath;

                    // DrawPage receives the selector's Name, the row index and the path, in the
                    // same ImageToDraw shape that InvalidateImage accepts.
                    DrawPage drawPage = new DrawPage(drawImageData, this.imageSelectorCustomRef.parentPage);
                    // The grid is built before the page is pushed, so the modal opens with it in
                    // place.
                    await drawPage.BuildGrid();
                    await imageSelectorCustomRef.parentPage.Navigation.PushModalAsync(drawPage);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                _parentPage.canClearMemory = true;
            }
        }

        /// <summary>
        /// Any exception while reading or encoding returns an empty string, which IsValid treats as
        /// no image.
        /// </summary>
        private static string ConvertToBase64(string _imagePath)
        {
            try
            {
                return DependencyService.Get<IFileHelper>().GetBase64ImageString(_imagePath);
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Shows the image file at the given row index and refreshes its stored Base64 and path. It
        /// is static and takes the selector explicitly, and an index outside the list is swallowed
        /// by the catch.
        /// </summary>
        public static void InvalidateImage(ImageToDraw _image, ImageSelectorCustom _imageSelectorCustom)
        {
            try
            {
                var imageFile = ImageSource.FromFile(_image.imagePath);
                _imageSelectorCustom.customControl.imageCustomList[_image.imageIndex].Source = imageFile;
                _imageSelectorCustom.customControl.imageCustomList[_image.imageIndex].ImageBase64 = ConvertToBase64(_image.imagePath);
                _imageSelectorCustom.customControl.imageCustomList[_image.imageIndex].ImagePath = _image.imagePath;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads this instance's own customControl. A required field is valid only when its first
        /// image has non-empty Base64 text, and later rows are not checked. Any exception, such as
        /// an empty image list, counts as invalid; a field that is not required stays valid unless
        /// an exception occurs.
        /// </summary>
        public bool IsValid()
        {
            var isValid = true;
            try
            {
                if (customControl.IsRequired())
                {
                    isValid = customControl.imageCustomList[0].ImageBase64 != "" ? true : false;
                }
            }
            catch (Exception)
            {
                isValid = false;
            }

            return isValid;
        }
    }
}
