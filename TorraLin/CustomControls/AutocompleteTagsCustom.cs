/*
 * Builds and manages a collapsible group of numbered items for one form field, where each item
 * repeats the same set of field controls and is saved as draft rows in the local database.
 * CreateMain builds a container holding a group header, one stack per item, and add and remove
 * buttons; all state lives on an inner instance reached through autocompleteTagsCustom. Opening an
 * item builds its field controls with CreateField, loads that item's draft rows with GetDraftData
 * and fills the controls. Closing an item validates it, replaces its draft rows with the current
 * values, and cuts it back to its header. Only one item is open at a time, so any open item is
 * validated and saved before another opens, a new item is added, or the group is hidden.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Plugin.Hud;
using Plugin.Hud.Abstractions;
using TorraLin.Classes;
using TorraLin.Data;
using TorraLin.JsonClasses;
using TorraLin.Model;
using TorraLin.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace TorraLin.CustomControls
{
    /// <summary>
    /// A StackLayout that serves two roles: the instance the page calls builds the views and
    /// receives their events, and a second instance built in CreateMain holds the state and sits as
    /// the first child of the container.
    /// </summary>
    public class AutocompleteTagsCustom : StackLayout
    {
        /// <summary>
        /// Number of items in the group and also the number of the last item. Items are numbered
        /// from 1, so item n maps to CollectionControlsUnlimited[n - 1] and to
        /// mainContainer.Children[n + 1].
        /// </summary>
        public int btnNrCol = 1;
        /// <summary>
        /// Points at the inner instance that holds all state; CreateMain also sets the inner
        /// instance's own copy to itself, so code running on either instance reaches the same
        /// state.
        /// </summary>
        public AutocompleteTagsCustom autocompleteTagsCustom;
        public List<ControlNew> ctrlItems = new List<ControlNew>();
        /// <summary>
        /// Used for alerts; on the outer instance it is set by CreateMain, and on the inner
        /// instance it is passed into the field controls that CreateField builds.
        /// </summary>
        private ContentPage parentPage;
        /// <summary>
        /// The same page as parentPage, cast to ControlListPage to reach the draft and form details
        /// used when saving.
        /// </summary>
        private ControlListPage parentClass;
        public string Name { get; set; }
        public string TargetBundleType { get; set; }
        public ControlNew customControl { get; set; }
        /// <summary>
        /// Draft rows for the item being opened, each paired with its deserialized DraftNode.
        /// GetDraftData fills it and PopulateFieldCollectionWithDraftData reads it.
        /// </summary>
        private List<Tuple<DraftTypes, DraftNode>> fieldCollectionsData;
        /// <summary>
        /// Image draft rows for the item being opened, each paired with its deserialized list of
        /// images; read by PopulateFieldCollectionImagesWithDraftData.
        /// </summary>
        private List<Tuple<DraftTypes, List<DraftImage>>> fieldCollectionsImages;
        public TorraLinDB database;

        /// <summary>
        /// Children in order: the inner instance, the group header, item stacks 1 to btnNrCol, the
        /// add button and the remove button. The add and remove handlers find positions by counting
        /// back from the end, so this order must hold.
        /// </summary>
        public StackLayout mainContainer;
        public StackLayout dynamicContainer;
        /// <summary>
        /// Number of the item that is currently open, or 0 when none is open.
        /// HideExpandedRepeatedContent uses it to find what to save before another item opens.
        /// </summary>
        public int expandedIndex = 0;

        /// <summary>
        /// Builds the group and returns its container; the page adds this container, while the
        /// inner instance inside it keeps the state that every handler uses.
        /// </summary>
        public StackLayout CreateMain(ControlNew _control, ContentPage _parentPage, TorraLinDB _database)
        {
            // The instance built here, not the one this method runs on, holds all the state; every
            // handler below reads it through this.autocompleteTagsCustom. Only parentPage is also
            // kept on the outer instance, which the page holds and whose handlers show alerts.
            this.parentPage = _parentPage;
            // The new instance starts with btnNrCol at 1 and expandedIndex at 0, which means the
            // group has one item and none is open.
            this.autocompleteTagsCustom = new AutocompleteTagsCustom() { mainContainer = new StackLayout() { HorizontalOptions = LayoutOptions.FillAndExpand } };
            this.autocompleteTagsCustom.database = _database;

            this.autocompleteTagsCustom.customControl = _control;
            this.autocompleteTagsCustom.parentPage = _parentPage;
            this.autocompleteTagsCustom.parentClass = (ControlListPage)_parentPage;
            this.autocompleteTagsCustom.Name = _control.ConfigDetails.field_name;
            this.autocompleteTagsCustom.TargetBundleType = _control.GetTargetBundlesValue();
            // Registers the control list for item 1, so SaveDraftFieldCollection can look up item
            // n at position n - 1.
            this.autocompleteTagsCustom.customControl.CollectionControlsUnlimited.Add(_control.CollectionBaseControls);

            // A field whose name is in the page's conditionedControlList starts with its whole
            // group hidden; presumably another control makes it visible later.
            if (((ControlListPage)_parentPage).conditionedControlList.Contains(_control.ConfigDetails.field_name))
            {
                this.autocompleteTagsCustom.mainContainer.IsVisible = false;
            }
            // Adding the inner instance first places it at index 0; the Show All and Hide All
            // loops skip index 0 and index 1, so it never changes visibility.
            this.autocompleteTagsCustom.mainContainer.Children.Add(this.autocompleteTagsCustom);
            this.autocompleteTagsCustom.mainContainer.Children.Add(this.CreateMainHeader(_control));
            // Item 1 starts as a header only and stays hidden, together with the two buttons,
            // until Show All is pressed.
            this.autocompleteTagsCustom.mainContainer.Children.Add(this.CreateDynamic(_control, _parentPage));
            this.autocompleteTagsCustom.mainContainer.Children.LastOrDefault().IsVisible = false;

            this.autocompleteTagsCustom.mainContainer.Children.Add(this.AddBtnCollection(_control));
            this.autocompleteTagsCustom.mainContainer.Children.Add(this.RemoveBtnCollection(_control));
            //This needs to be done as we are using CustomControls that are rendered on each platform
            this.autocompleteTagsCustom.autocompleteTagsCustom = this.autocompleteTagsCustom;

            return this.autocompleteTagsCustom.mainContainer;
        }

        /// <summary>
        /// Builds the group header: the field label and a button whose text, "  Show All  " or "
        /// Hide All  ", is the only record of whether the group is shown.
        /// </summary>
        public StackLayout CreateMainHeader(ControlNew _control)
        {
            StackLayout headerStack = new StackLayout() { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = global.colorDarkGray };

            LabelCustom headerLbl = new LabelCustom() { FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), FontFamily = global.fontFamilyRegular, Text = _control.ConfigDetails.label, TextColor = Color.White, HorizontalOptions = LayoutOptions.StartAndExpand, VerticalTextAlignment = TextAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            ButtonCustom toggleExpand = new ButtonCustom() { Text = "  Show All  ", FontFamily = global.fontFamilyBold, TextColor = Color.White, CornerRadius = 0, HorizontalOptions = LayoutOptions.End, BackgroundColor = global.colorDarkGray };
            // Subscribed on the outer instance; the handler reads its state through
            // autocompleteTagsCustom.
            toggleExpand.Clicked += ToggleAllRepeatedContents;
            headerStack.Children.Add(headerLbl);
            headerStack.Children.Add(toggleExpand);
            return headerStack;
        }

        /// <summary>
        /// Builds the stack for one item, holding only its header. A stack with one child counts as
        /// closed and one with two as open. The header takes its number from btnNrCol, so callers
        /// increment btnNrCol before calling.
        /// </summary>
        public StackLayout CreateDynamic(ControlNew _control, ContentPage _parentPage)
        {
            StackLayout mainStack = new StackLayout() { HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor =  global.colorWhiteWatermark};
            mainStack.Children.Add(AddHeader(_control, this.autocompleteTagsCustom.btnNrCol));

            return mainStack;
        }

        /// <summary>
        /// Shows or hides every item stack and both buttons at once. The choice is made by
        /// comparing the button text exactly, so the literals here must match those in
        /// CreateMainHeader.
        /// </summary>
        public async void ToggleAllRepeatedContents(object sender, EventArgs e)
        {
            ButtonCustom btn = (ButtonCustom)sender;
            if (btn.Text == "  Show All  ")
            {
                foreach (View view in this.autocompleteTagsCustom.mainContainer.Children)
                {
                    // Indices 0 (the inner instance) and 1 (the group header) always stay visible;
                    // every other child, including the add and remove buttons, is toggled.
                    if (this.autocompleteTagsCustom.mainContainer.Children.IndexOf(view) != 0 && this.autocompleteTagsCustom.mainContainer.Children.IndexOf(view) != 1)
                        view.IsVisible = true;
                }
                btn.Text = "  Hide All  ";
            }
            else if (btn.Text == "  Hide All  ")
            {

                // The group only hides if the open item, when there is one, passes validation and
                // is saved. If validation fails the alert is shown and the button keeps "  Hide
                // All  ".
                if (await HideExpandedRepeatedContent() == true) {
                    foreach (View view in this.autocompleteTagsCustom.mainContainer.Children)
                    {
                        if (this.autocompleteTagsCustom.mainContainer.Children.IndexOf(view) != 0 && this.autocompleteTagsCustom.mainContainer.Children.IndexOf(view) != 1)
                            view.IsVisible = false;
                    }
                    btn.Text = "  Show All  ";
                }
            }
        }

        /// <summary>
        /// Opens or closes one item from its header button. Closing validates and saves; opening
        /// first saves any other open item and then builds and fills this one.
        /// </summary>
        public async void ToggleRepeatedContent(object sender, EventArgs e)
        {
            ButtonCustom btn = (ButtonCustom)sender;
            // The button's Name holds the item number set by AddHeader; for example, item 3 has
            // Name "3" and its stack is at mainContainer.Children[4].
            int index = int.Parse(btn.Name);
            StackLayout stack = (StackLayout)this.autocompleteTagsCustom.mainContainer.Children[index + 1];

            // More than one child means the fields container is present, so the item is open and
            // this press closes it.
            if (stack.Children.Count > 1)
            {
                // An invalid item stays open and nothing is saved; the invalid controls were
                // already marked by the validation pass.
                if (ValidateFieldCollectionControls(this.autocompleteTagsCustom.customControl.CollectionBaseControls, stack) == false)
                {
                    await parentPage.DisplayAlert("Validation", "The controls that did not pass validation were marked with the color red. Please validate your entry.", "Ok");
                    return;
                }
                // Saving happens inside HideRepeatedContent before the stack is cleared, because
                // the values are read from the live controls.
                await HideRepeatedContent(index, stack);
                btn.Text = "  Show  ";
            }
            else
            {
                // Closing another open item first keeps at most one item open. This matters
                // because CreateField renames the shared base controls for each item it builds.
                if (await HideExpandedRepeatedContent() == true)
                {
                    await ShowRepeatedContent(index, stack);
                    btn.Text = "  Save  ";
                    
                }
            }
        }

        /// <summary>
        /// Closes an item: resets expandedIndex, saves the item's values under its number, then
        /// rebuilds the stack with a fresh header whose button reads "  Show  ".
        /// </summary>
        public async Task HideRepeatedContent(int index, StackLayout stack)
        {
            this.autocompleteTagsCustom.expandedIndex = 0;
            await SaveDraftFieldCollection(index, stack, this.autocompleteTagsCustom.parentClass.draftTypeDetails);
            // Clear must follow the save; reversing the two would make the save find no controls
            // and store an empty row.
            stack.Children.Clear();
            stack.Children.Add(this.AddHeader(this.autocompleteTagsCustom.customControl, index));
           
        }

        /// <summary>
        /// Opens an item: builds its field controls, loads its draft rows and fills the controls,
        /// with a progress overlay shown meanwhile. If anything throws, the overlay is dismissed
        /// and the item is left as far as it got.
        /// </summary>
        public async Task ShowRepeatedContent(int index, StackLayout stack)
        {
            var hud = CrossHud.Current;
            try
            {
                hud.Show("Loading data...");
                // Set before the fields are built, so a later HideExpandedRepeatedContent finds
                // this item even if loading fails part way.
                this.autocompleteTagsCustom.expandedIndex = index;
                // The controls must exist before PopulateFieldCollectionWithDraftData runs, since
                // it finds them by name inside this stack.
                AddFieldsToDynamic(this.autocompleteTagsCustom.customControl, stack, index);

                await GetDraftData(this.autocompleteTagsCustom.parentClass.draftTypeDetails.Guid, index);
                PopulateFieldCollectionWithDraftData(this.autocompleteTagsCustom, index, stack);
                hud.Dismiss();
            }
            catch (Exception ex)
            {
                hud.Dismiss();
            }
        }

        /// <summary>
        /// Saves and closes whichever item is open. It returns false only when that item fails
        /// validation; with nothing open, or with the recorded item already closed, it returns true
        /// without saving.
        /// </summary>
        public async Task<bool> HideExpandedRepeatedContent()
        {
            if (this.autocompleteTagsCustom.expandedIndex != 0)
            {
                // Uses the same offset as ToggleRepeatedContent: item n sits at Children[n + 1].
                StackLayout stack = (StackLayout)this.autocompleteTagsCustom.mainContainer.Children[this.autocompleteTagsCustom.expandedIndex + 1];

                if (stack.Children.Count > 1)
                {
                    if (ValidateFieldCollectionControls(this.autocompleteTagsCustom.customControl.CollectionBaseControls, stack) == false)
                    {
                        await parentPage.DisplayAlert("Validation", "The controls that did not pass validation were marked with the color red. Please validate your entry.", "Ok");
                        return false;
                    }
                    var hud = CrossHud.Current;
                    hud.Show("Saving data...");
                    // HideRepeatedContent resets expandedIndex to 0, so a second call right after
                    // this one finds nothing open.
                    await HideRepeatedContent(this.autocompleteTagsCustom.expandedIndex, stack);

                    hud.Dismiss();
                }

            }

            return true;
        }


        //Add the fields controls to dynamic container
        public void AddFieldsToDynamic(ControlNew _control, StackLayout _dynamicContainer, int collectionIndex)
        {
            try
            {
                // With no base controls no container is added, so the stack keeps one child and is
                // still treated as closed.
                if (_control.CollectionBaseControls.Count > 0)
                {
                    // All fields of one item go into a single container, making the item stack
                    // exactly two children when open.
                    StackLayout collectionsContainer = new StackLayout() { HorizontalOptions = LayoutOptions.FillAndExpand, Padding = new Thickness(10, 0) };
                    foreach (ControlNew controlCollection in _control.CollectionBaseControls)
                    {
                        this.CreateField(collectionsContainer, controlCollection, collectionIndex);
                    }
                    _dynamicContainer.Children.Add(collectionsContainer);
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Builds an item header. The label shows the field label with the number in brackets
        /// (label "Visit", index 3 gives "Visit (3)"), and the button's Name carries the number for
        /// ToggleRepeatedContent.
        /// </summary>
        public StackLayout AddHeader(ControlNew _control, int index)
        {
            StackLayout headerStack = new StackLayout() { Orientation = StackOrientation.Horizontal, BackgroundColor = global.colorLightGray };
            LabelCustom headerLbl = new LabelCustom() { FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), Name = "lbl" + index, Text = _control.ConfigDetails.label +" ("+index+")", TextColor = Color.White, FontFamily = global.fontFamilyRegular, HorizontalOptions = LayoutOptions.StartAndExpand, VerticalTextAlignment = TextAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            ButtonCustom toggleExpand = new ButtonCustom() { Name = index.ToString(), Text = "  Show  ", FontFamily = global.fontFamilyBold, TextColor = Color.White, CornerRadius = 0, BackgroundColor = Color.Transparent, HorizontalOptions = LayoutOptions.End };
            // Subscribed on the instance running AddHeader; in every path here that is the outer
            // instance, so the handler works through autocompleteTagsCustom.
            toggleExpand.Clicked += ToggleRepeatedContent;
            headerStack.Children.Add(headerLbl);
            headerStack.Children.Add(toggleExpand);
            return headerStack;
        }

        public ButtonCustom AddBtnCollection(ControlNew _control)
        {
            // Built while btnNrCol is still 1, so its Name ends in 1 whatever the later count. It
            // starts hidden and appears with Show All.
            ButtonCustom collectionBtn = new ButtonCustom() { Name = "btnCollection" + this.autocompleteTagsCustom.btnNrCol, Text = "Add New " + _control.ConfigDetails.label, FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)) };
            collectionBtn.Clicked += BtnAddCollection_Clicked;
            collectionBtn.BackgroundColor = global.colorOrangeTertiary;
            collectionBtn.FontFamily = global.fontFamilyBold;
            collectionBtn.TextColor = Color.White;
            collectionBtn.CornerRadius = 0;
            collectionBtn.IsVisible = false;
            return collectionBtn;
        }


        public ButtonCustom RemoveBtnCollection(ControlNew _control)
        {
            // Same construction as the add button; it removes only the last item, never one in the
            // middle.
            ButtonCustom collectionBtn = new ButtonCustom() { Name = "btnRemoveCollection" + this.autocompleteTagsCustom.btnNrCol, Text = "Remove Last " + _control.ConfigDetails.label, FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)) };
            collectionBtn.Clicked += BtnRemoveCollection_Clicked;
            collectionBtn.BackgroundColor = global.colorOrangeTertiary;
            collectionBtn.FontFamily = global.fontFamilyBold;
            collectionBtn.TextColor = Color.White;
            collectionBtn.CornerRadius = 0;
            collectionBtn.IsVisible = false;
            return collectionBtn;
        }

        /// <summary>
        /// Appends a new item. With a non-null sender (a user press) the open item is saved first
        /// and the new item opens at once. With a null sender the item is added hidden and closed,
        /// for callers that build items in code.
        /// </summary>
        public async void BtnAddCollection_Clicked(object sender, EventArgs e)
        {
            if (sender != null)
            {
                // If the open item fails validation, nothing is added and that item stays open.
                if (await HideExpandedRepeatedContent() == false)
                {
                    return;
                }
            }

            // Incremented before CreateDynamic so the new header carries the new number.
            this.autocompleteTagsCustom.btnNrCol++;

            StackLayout collectionStack = this.CreateDynamic(this.autocompleteTagsCustom.customControl, autocompleteTagsCustom.parentPage);
            // Inserting at Count - 2 places the stack just before the two buttons. For example,
            // with two items the children are inner, header, item 1, item 2, add, remove (Count
            // 6), so item 3 goes in at index 4, which is 3 + 1.
            this.autocompleteTagsCustom.mainContainer.Children.Insert(this.autocompleteTagsCustom.mainContainer.Children.Count() - 2, collectionStack);
            // Keeps one entry per item, so CollectionControlsUnlimited[btnNrCol - 1] exists when
            // this item is saved.
            autocompleteTagsCustom.customControl.CollectionControlsUnlimited.Add(autocompleteTagsCustom.customControl.CollectionBaseControls);

            if (sender == null)
            {
                collectionStack.IsVisible = false;
            }
            else
            {
                // The new item has no saved rows yet, so opening it mainly builds empty controls.
                await ShowRepeatedContent(autocompleteTagsCustom.btnNrCol, collectionStack);
                StackLayout stack = (StackLayout)collectionStack.Children.FirstOrDefault();
                // The header is the first child of the new stack and its second child is the
                // toggle button; since the item is now open, the button is changed to "  Save  ".
                if (stack.Children.ElementAt(1) is ButtonCustom)
                    ((ButtonCustom)stack.Children.ElementAt(1)).Text = "  Save  ";
            }
        }

        /// <summary>
        /// Removes the last item after the user confirms. Item 1 is never removed, so the group
        /// keeps at least one item.
        /// </summary>
        public async void BtnRemoveCollection_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (this.autocompleteTagsCustom.btnNrCol > 1)
                {
                    if (await parentPage.DisplayAlert("Confirm remove?", "Are you sure you want to remove the last repeated content?", "Yes", "No") == true)
                    {
                        // The last item's draft rows are deleted before its view is removed; if
                        // the delete throws, the catch leaves both the view and the count
                        // unchanged.
                        await autocompleteTagsCustom.database.DeleteDraftForGuidAndFieldCollectionIndex(autocompleteTagsCustom.parentClass.draftTypeDetails.Guid, autocompleteTagsCustom.btnNrCol, autocompleteTagsCustom.Name);

                        // Count - 3 skips the add and remove buttons and lands on the last item.
                        // With three items Count is 7 and index 4 is removed, which is item 3's
                        // slot (3 + 1).
                        this.autocompleteTagsCustom.mainContainer.Children.RemoveAt(this.autocompleteTagsCustom.mainContainer.Children.Count() - 3);
                        // If the removed item was open, clearing expandedIndex stops
                        // HideExpandedRepeatedContent from reading a slot that now holds the add
                        // button.
                        if(this.autocompleteTagsCustom.btnNrCol == autocompleteTagsCustom.expandedIndex)
                        {
                            autocompleteTagsCustom.expandedIndex = 0;
                        }
                        this.autocompleteTagsCustom.btnNrCol--;
                        
                    }
                }
            }
            catch(Exception ex)
            {

            }
        }

        //Create the control of a field inside the repeated content
        private bool CreateField(StackLayout _collectionsContainer, ControlNew _control, int collectionIndex)
        {
            try
            {
                // Names the control after the field and the item number; for example, field
                // "notes" in item 3 becomes "notes3". The base controls are shared by every item,
                // so this name is overwritten each time an item opens. Validation and saving then
                // find the controls of the item that was opened last.
                _control.CollectionControlName = _control.ConfigDetails.field_name + collectionIndex;
                string controlName = _control.ConfigDetails.field_name + collectionIndex;
                // Chooses the view by widget type. Unlisted types, and "number" fields whose
                // field_type is neither integer, float nor decimal, add no view.
                switch (_control.type)
                {
                    case "label_field_widget_default":
                        _collectionsContainer.Children.Add(new TextCustom().Create(_control));
                        break;
                    case "string_textfield":
                        _collectionsContainer.Children.Add(new EntryCustom().Create(_control, controlName, this.autocompleteTagsCustom.parentPage, this.autocompleteTagsCustom.Name, collectionIndex));
                        break;
                    case "string_textarea":
                        _collectionsContainer.Children.Add(new EditorCustom().Create(_control, controlName, this.autocompleteTagsCustom.parentPage, this.autocompleteTagsCustom.Name, collectionIndex));
                        break;
                    case "datetime_default":
                        _collectionsContainer.Children.Add(new DateTimeCustom().Create(_control, controlName, this.autocompleteTagsCustom.parentPage, this.autocompleteTagsCustom.Name, collectionIndex));
                        break;
                    case "email_default":
                        _collectionsContainer.Children.Add(new EmailCustom().Create(_control, controlName, this.autocompleteTagsCustom.parentPage, this.autocompleteTagsCustom.Name, collectionIndex));
                        break;
                    case "boolean_checkbox":
                        _collectionsContainer.Children.Add(new SwitchCustom().Create(_control, controlName, this.autocompleteTagsCustom.parentPage, this.autocompleteTagsCustom.Name, collectionIndex));
                        break;
                    case "number":
                        switch (_control.ConfigDetails.field_type)
                        {
                            case "integer":
                                // Integer numbers use a slider, while float and decimal use a
                                // numeric entry; reading, filling and validation follow the same
                                // split.
                                _collectionsContainer.Children.Add(new SliderCustom().Create(_control, controlName, this.autocompleteTagsCustom.parentPage, this.autocompleteTagsCustom.Name, collectionIndex));
                                break;
                            case "float":
                            case "decimal":
                                _collectionsContainer.Children.Add(new NumericCustom().Create(_control, controlName, this.autocompleteTagsCustom.parentPage, this.autocompleteTagsCustom.Name, collectionIndex));
                                break;
                        }
                        break;
                    case "link_default":
                        _collectionsContainer.Children.Add(new LinkCustom().Create(_control, controlName, this.autocompleteTagsCustom.parentPage, this.autocompleteTagsCustom.Name, collectionIndex));
                        break;
                    case "options_select":
                        _collectionsContainer.Children.Add(new ComboCustom().Create(_control, controlName, this.autocompleteTagsCustom.parentPage, this.autocompleteTagsCustom.Name, collectionIndex));
                        break;
                    case "image_image":
                        _collectionsContainer.Children.Add(new ImageSelectorCustom().Create(_control, 0, controlName, this.autocompleteTagsCustom.parentPage, this.autocompleteTagsCustom.Name, collectionIndex));
                        break;
                    case "entity_reference_autocomplete":
                        _collectionsContainer.Children.Add(new AutocompleteCustom().Create(_control, controlName, this.autocompleteTagsCustom.parentPage, this.autocompleteTagsCustom.Name, collectionIndex));
                        break;
                    case "computed_field_widget_default":
                        _collectionsContainer.Children.Add(new ComputedLocallyCustom().Create(_control, controlName, this.autocompleteTagsCustom.parentPage, this.autocompleteTagsCustom.Name, collectionIndex));
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {

            }
            // An exception in one control's Create is swallowed, so that field is simply missing
            // from the item; the result is true in every case.
            return true;
        }

        //Get draft data
        private async Task GetDraftData(string _draftGuid, int index)
        {
            try
            {
                // Both lists are rebuilt on every load, so rows from an item opened earlier never
                // carry over.
                this.fieldCollectionsData = new List<Tuple<DraftTypes, DraftNode>>();
                this.fieldCollectionsImages = new List<Tuple<DraftTypes, List<DraftImage>>>();
                // Rows are selected by draft Guid, item number and this field's Name, which
                // matches the keys SaveDraftFieldCollection deletes and writes.
                List<DraftTypes> draftCollection = await this.autocompleteTagsCustom.database.GetDraftForGuidForFieldCollectionIndex(_draftGuid, index, this.autocompleteTagsCustom.Name);

                foreach (DraftTypes draftData in draftCollection)
                {
                    if (draftData.isFieldCollection == true)
                    {
                        this.fieldCollectionsData.Add(new Tuple<DraftTypes, DraftNode>(draftData, JsonConvert.DeserializeObject<DraftNode>(draftData.JsonControlsListWithData)));
                        // Rows are kept sorted by FieldCollectionItemIndex, so the first entry is
                        // the lowest index among the rows returned.
                        this.fieldCollectionsData = this.fieldCollectionsData.OrderBy(o => o.Item1.FieldCollectionItemIndex).ToList();
                    }
                    else if (draftData.isFieldCollectionImage == true)
                    {
                        // Image rows hold a JSON list of DraftImage rather than a DraftNode, so
                        // they are kept apart and applied after the fields.
                        this.fieldCollectionsImages.Add(new Tuple<DraftTypes, List<DraftImage>>(draftData, JsonConvert.DeserializeObject<List<DraftImage>>(draftData.JsonControlsListWithData)));
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        //Populate the fields inside the dynamic container with draft data from database
        private void PopulateFieldCollectionWithDraftData(AutocompleteTagsCustom fieldCollectionControl, int repeatedContentIndex, StackLayout fieldCollectionContainer)
        {
            try
            {
                // Only the first data row is applied. SaveDraftFieldCollection writes the data row
                // before any image row, so an item that has never been saved has neither. In that
                // case FirstOrDefault returns null, the access throws, and the catch leaves the
                // fields empty.
                foreach (KeyValuePair<string, DraftControlsDetails> control in this.fieldCollectionsData.FirstOrDefault().Item2.draftControls)
                {
                    switch (control.Value.type)
                    {
                        //EntryCustom
                        case "string_textfield":
                        case "email_default":
                        case "link_default":
                            // Keys are the names stored at save time, such as "notes3", and are
                            // looked up only inside this item's stack. Hidden controls are left
                            // untouched, matching the save side, which skips them.
                            EntryCustom entryControl = ControlListPage.FindCustomControlByName<EntryCustom>(fieldCollectionContainer, control.Key);
                            if (entryControl != null)
                                if (entryControl.mainContainer.IsVisible == true)
                                {
                                    entryControl.Text = control.Value.value;
                                }
                            break;
                        //EditorCustom
                        case "string_textarea":
                            EditorCustom editorControl = ControlListPage.FindCustomControlByName<EditorCustom>(fieldCollectionContainer, control.Key);
                            if (editorControl != null)
                                if (editorControl.mainContainer.IsVisible == true)
                                {
                                    editorControl.Text = control.Value.value;
                                }
                            break;

                        //DateTimeCustom
                        case "datetime_default":
                            DateTimeCustom dateTimeControl = ControlListPage.FindCustomControlByName<DateTimeCustom>(fieldCollectionContainer, control.Key);
                            if (dateTimeControl != null)
                                if (dateTimeControl.IsVisible == true)
                                {
                                    // The stored text looks like "2016-07-11T12:17:07"; replacing
                                    // 'T' gives "2016-07-11 12:17:07", which Convert.ToDateTime
                                    // parses using the current culture. The date then goes to the
                                    // date picker and the hours, minutes and seconds to the time
                                    // picker.
                                    DateTime dt = Convert.ToDateTime(control.Value.value.Replace('T', ' '));
                                    dateTimeControl.DateRef.Date = dt.Date;
                                    dateTimeControl.TimeRef.Time = new TimeSpan(dt.Hour, dt.Minute, dt.Second);

                                }
                            break;

                        //SwitchCustom
                        case "boolean_checkbox":
                            SwitchCustom switchControl = ControlListPage.FindCustomControlByName<SwitchCustom>(fieldCollectionContainer, control.Key);
                            if (switchControl != null)
                                if (switchControl.mainContainer.IsVisible == true)
                                {
                                    // Reverses the save side's "1" or "0": "1" becomes 1 and then
                                    // true, "0" becomes 0 and then false.
                                    switchControl.IsToggled = Convert.ToBoolean(Convert.ToInt16(control.Value.value));
                                }
                            break;

                        //SliderCustom, otherwise EntryCustom (numeric)
                        case "number":
                            // A visible slider is tried first, since integer fields were built as
                            // sliders. Float and decimal fields have no slider, so they fall
                            // through to the entry lookup.
                            SliderCustom scoreSlider = ControlListPage.FindCustomControlByName<SliderCustom>(fieldCollectionContainer, control.Key);
                            if (scoreSlider != null && scoreSlider.mainContainer.IsVisible == true)
                            {
                                // The value comes from the slider's label text saved earlier and
                                // must parse as a 16-bit integer.
                                scoreSlider.Value = Convert.ToDouble(Convert.ToInt16(control.Value.value));
                            }
                            else
                            {
                                EntryCustom numericControl = ControlListPage.FindCustomControlByName<EntryCustom>(fieldCollectionContainer, control.Key);
                                if (numericControl != null)
                                    if (numericControl.mainContainer.IsVisible == true)
                                    {
                                        numericControl.Text = control.Value.value;
                                    }
                            }

                            break;

                        case "label_field_widget_default":
                            break;

                        //Combo (SINGLE SELECT LIST)
                        case "options_select":
                            ComboCustom comboControl = ControlListPage.FindCustomControlByName<ComboCustom>(fieldCollectionContainer, control.Key);
                            if (comboControl != null)
                                if (comboControl.mainContainer.IsVisible == true)
                                {
                                    //hierarchical select list
                                    if (control.Value.listValues != null)
                                    {
                                        // For hierarchical lists, listValues[0] is the top
                                        // picker's selection and the rest are the chosen
                                        // children, which
                                        // ReadDraftFieldCollectionDataFromMobileControls writes
                                        // only for children with a selection; each child picker
                                        // takes the one whose tid it lists.
                                        for (int i = 0; i < comboControl.Items.Count(); i++)
                                        {
                                            // The top picker is matched by display text, not by
                                            // term id; if no item has that text, the selection
                                            // stays as it is.
                                            if (comboControl.Items[i] == control.Value.listValues[0].Item1)
                                            {
                                                comboControl.SelectedIndex = i;
                                                break;
                                            }
                                        }

                                        if (control.Value.listValues.Count > 1)
                                        {
                                            //iterate through the remaining child pickers. 
                                            for (int i = 0; i < comboControl.onlyChildPickers.Count; i++)
                                            {
                                                ComboCustom childPicker = comboControl.onlyChildPickers[i];
                                                for (int j = 0; j < childPicker.Items.Count(); j++)
                                                {
                                                    if (control.Value.listValues.Skip(1).Any(v => v.Item2 == childPicker.tidTerms[j]))
                                                    {
                                                        childPicker.SelectedIndex = j;
                                                        ((StackLayout)childPicker.Parent).IsVisible = true;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        for (int i = 0; i < comboControl.Items.Count(); i++)
                                        {
                                            // A plain select list is restored by matching the
                                            // stored display text against the picker's items.
                                            if (comboControl.Items[i] == control.Value.value)
                                            {
                                                comboControl.SelectedIndex = i;
                                                break;
                                            }
                                        }

                                    }
                                }
                            break;

                        //Custom (AUTOCOMPLETE)
                        case "entity_reference_autocomplete":
                            AutocompleteCustom autocompleteControl = ControlListPage.FindCustomControlByName<AutocompleteCustom>(fieldCollectionContainer, control.Key);
                            if (autocompleteControl != null)
                                if (autocompleteControl.mainContainer.IsVisible == true)
                                {
                                    // Text is set before SendCompleted so the completion step sees
                                    // the restored value.
                                    autocompleteControl.Text = control.Value.value;
                                    autocompleteControl.SendCompleted();
                                }
                            break;

                        //ComputedLocallyCustom
                        case "computed_field_widget_default":
                            ComputedLocallyCustom computedControl = ControlListPage.FindCustomControlByName<ComputedLocallyCustom>(fieldCollectionContainer, control.Key);
                            if (computedControl != null)
                                if (computedControl.mainContainer.IsVisible == true)
                                {
                                    computedControl.Text = control.Value.value;
                                }
                            break;

                        //Image (IMAGE) is populated separately
                        case "image_image":
                            break;
                        case "select_list_user_roles":
                            break;
                        default:
                            break;
                    }
                }

                //Populate images
                this.PopulateFieldCollectionImagesWithDraftData(fieldCollectionControl, repeatedContentIndex);
            }
            catch (Exception ex)
            {

            }
        }

        //Populate the images from the fields inside the dynamic container with draft data from database
        private void PopulateFieldCollectionImagesWithDraftData(AutocompleteTagsCustom fieldCollectionControl, int repeatedContentIndex)
        {
            try
            {
                foreach (Tuple<DraftTypes, List<DraftImage>> imageList in this.fieldCollectionsImages)
                {
                    // Images are grouped by selector name, so each selector gets all of its images
                    // together.
                    foreach (List<DraftImage> sameNameImages in imageList.Item2.GroupBy(img => img.name).Select(img => img.ToList()).ToList())
                    {
                        // The search covers the whole group container, but names carry the item
                        // number, so only the open item's selector matches.
                        ImageSelectorCustom imageSelectorControl = ControlListPage.FindCustomControlByName<ImageSelectorCustom>(fieldCollectionControl.mainContainer, sameNameImages[0].name);
                        if (imageSelectorControl != null)
                        {
                            // A selector is assumed to start with one slot, so it gets Count - 1
                            // extra slots; for example, three saved images named "photo2" add two
                            // slots before drawing.
                            if (sameNameImages.Count > 1)
                            {
                                //Add new field collection image (image)
                                for (int i = 1; i < sameNameImages.Count; i++)
                                {
                                    imageSelectorControl.BtnAddNewImage_Clicked(null, null);
                                }
                            }

                            foreach (DraftImage img in sameNameImages)
                            {
                                // Each image is drawn into the slot given by its saved index,
                                // which ReadDraftFieldCollectionImagesFromMobileControls took from
                                // the image's position in the list.
                                ImageSelectorCustom.InvalidateImage(new ImageToDraw() { imageName = img.name, imageIndex = img.index, imagePath = img.imagePath }, imageSelectorControl);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }


        //Saves draft data to database
        private async Task SaveDraftFieldCollection(int _collectionIndex, StackLayout _container, DraftTypes _draft)
        {
            // Deleting the rows first makes each save a replacement, so closing the same item
            // twice leaves one data row and at most one image row. FormattedTitle keeps the first
            // 20 characters and adds "..." only for longer titles; a 25-character title gives 20
            // characters plus "...", while a 12-character title is kept as it is.
            try
            {
                //Delete existing data if available 
                await this.autocompleteTagsCustom.database.DeleteDraftForGuidAndFieldCollectionIndex(_draft.Guid, _collectionIndex, this.autocompleteTagsCustom.Name);

                //Loop all controls to get info on which fields to save with data locally
                List<ControlNew> _controlsList = this.autocompleteTagsCustom.customControl.CollectionControlsUnlimited[_collectionIndex - 1];
                //Populate DraftTypes
                DraftTypes newDraft = new DraftTypes
                {
                    Guid = _draft.Guid,
                    CreatedOn = _draft.CreatedOn,
                    Department = this.autocompleteTagsCustom.parentClass.formTypeDetails.Department,
                    MachineName = this.autocompleteTagsCustom.parentClass.formTypeDetails.MachineName,
                    FieldCollectionMachineName = this.autocompleteTagsCustom.Name,
                    FieldCollectionItemIndex = _collectionIndex,
                    isFieldCollection = true,
                    Title = _draft.Title,
                    FormattedTitle = _draft.Title.Substring(0, Math.Min(20, _draft.Title.Length)) + (_draft.Title.Length > 20 ? "..." : ""),
                    isReadyForSubmision = _draft.isReadyForSubmision
                };

                // KeyValuePairConverter is passed so the dictionary entries inside the DraftNode
                // are written with this converter, which governs how GetDraftData's
                // DeserializeObject reads them back.
                string serializableString = JsonConvert.SerializeObject(ReadDraftFieldCollectionDataFromMobileControls(_controlsList, _container), new KeyValuePairConverter());
                newDraft.JsonControlsListWithData = serializableString;

                // The data row is written even when no control had a value, so a saved item always
                // has a row, possibly with an empty control map.
                await this.autocompleteTagsCustom.database.AddDraftType(newDraft);

                List<DraftImage> fieldCollectionImagesList = ReadDraftFieldCollectionImagesFromMobileControls(_controlsList, _container);
                // An image row is written only when at least one image has data, so items without
                // images have only the data row.
                if (fieldCollectionImagesList.Count > 0)
                {
                    string serializableListOfImages = JsonConvert.SerializeObject(fieldCollectionImagesList);
                    DraftTypes newImageDraft = new DraftTypes
                    {
                        Guid = _draft.Guid,
                        CreatedOn = _draft.CreatedOn,
                        Department = this.autocompleteTagsCustom.parentClass.formTypeDetails.Department,
                        JsonControlsListWithData = serializableListOfImages,
                        MachineName = this.autocompleteTagsCustom.parentClass.formTypeDetails.MachineName,
                        FieldCollectionMachineName = this.autocompleteTagsCustom.Name,
                        FieldCollectionItemIndex = _collectionIndex,
                        isFieldCollectionImage = true,
                        Title = _draft.Title,
                        FormattedTitle = _draft.Title.Substring(0, Math.Min(20, _draft.Title.Length)) + (_draft.Title.Length > 20 ? "..." : ""),
                        isReadyForSubmision = _draft.isReadyForSubmision
                    };

                    await this.autocompleteTagsCustom.database.AddDraftType(newImageDraft);
                }
            }
            catch (Exception ex)
            {

            }
        }

        //Read fields and return their data from each repeated control/collection
        private DraftNode ReadDraftFieldCollectionDataFromMobileControls(List<ControlNew> _controlsList, StackLayout _container)
        {
            // Builds the map that is saved, keyed by control name. Only visible controls with a
            // value are included, so hidden fields and empty entries leave no key. Any exception
            // ends the loop and returns the entries read so far.
            DraftNode retData = new DraftNode();
            try
            {
                foreach (ControlNew control in _controlsList)
                {
                    switch (control.type)
                    {
                        //EntryCustom
                        case "string_textfield":
                        case "email_default":
                        case "link_default":
                            EntryCustom entryControl = ControlListPage.FindCustomControlByName<EntryCustom>(_container, control.CollectionControlName);
                            // An empty entry adds no key, so when the item is opened again that
                            // control keeps its default rather than an empty string.
                            if (entryControl.mainContainer.IsVisible == true && !string.IsNullOrEmpty(entryControl.Text))
                            {
                                retData.draftControls.Add(control.CollectionControlName,
                                new DraftControlsDetails { type = control.type, value = entryControl.Text });
                            }
                            break;
                        //EditorCustom
                        case "string_textarea":
                            EditorCustom editorControl = ControlListPage.FindCustomControlByName<EditorCustom>(_container, control.CollectionControlName);
                            if (editorControl.mainContainer.IsVisible == true && !string.IsNullOrEmpty(editorControl.Text))
                            {
                                retData.draftControls.Add(control.CollectionControlName,
                                new DraftControlsDetails { type = control.type, value = editorControl.Text });
                            }
                            break;

                        //DateTimeCustom
                        case "datetime_default":
                            DateTimeCustom dateTimeControl = ControlListPage.FindCustomControlByName<DateTimeCustom>(_container, control.CollectionControlName);
                            // Unlike the other cases, this tests the control's own IsVisible, not
                            // a mainContainer.
                            if (dateTimeControl.IsVisible == true)
                            {
                                //Strip the time off the Date object and convert the date to text => 2016-07-11
                                string controlDate = dateTimeControl.DateRef.Date.Date.ToString("yyyy-MM-dd");
                                //Get time from Time object and convert the time to text => 12:17:07
                                string controlTime = dateTimeControl.TimeRef.Time.ToString(@"hh\:mm\:ss");

                                //Ugly but combining the date and the time in the format we need using concatenation => 2016-07-11T12:17:07
                                string dateAndTimeValue = controlDate + "T" + controlTime;

                                retData.draftControls.Add(control.CollectionControlName,
                                new DraftControlsDetails { type = control.type, value = dateAndTimeValue });
                            }
                            break;

                        //SwitchCustom
                        case "boolean_checkbox":
                            SwitchCustom switchControl = ControlListPage.FindCustomControlByName<SwitchCustom>(_container, control.CollectionControlName);
                            if (switchControl.mainContainer.IsVisible == true)
                            {
                                // Always writes an entry, even when the switch is off, as "1" or
                                // "0".
                                string switchValue = switchControl.IsToggled ? "1" : "0";
                                retData.draftControls.Add(control.CollectionControlName,
                                new DraftControlsDetails { type = control.type, value = switchValue });
                            }
                            break;

                        //SliderCustom
                        case "number":
                            //Handle sliders by type
                            switch (control.ConfigDetails.field_type)
                            {
                                case "integer":
                                    SliderCustom scoreSlider = ControlListPage.FindCustomControlByName<SliderCustom>(_container, control.CollectionControlName);

                                    if (scoreSlider.mainContainer.IsVisible == true)
                                    {
                                        // Saves the text of the slider's value label rather than
                                        // its numeric Value; the fill step parses this text back.
                                        string lblSliderValue = scoreSlider.lblSliderValue.Text;
                                        retData.draftControls.Add(control.CollectionControlName,
                                                new DraftControlsDetails { type = control.type, value = lblSliderValue });
                                    }
                                    break;
                                case "float":
                                case "decimal":
                                    EntryCustom numericControl = ControlListPage.FindCustomControlByName<EntryCustom>(_container, control.CollectionControlName);
                                    if (numericControl.mainContainer.IsVisible == true && !string.IsNullOrEmpty(numericControl.Text))
                                    {
                                        retData.draftControls.Add(control.CollectionControlName,
                                        new DraftControlsDetails { type = control.type, value = numericControl.Text });
                                    }
                                    break;
                            }
                            break;

                        //ComboCustom
                        case "options_select":
                            ComboCustom comboControl = ControlListPage.FindCustomControlByName<ComboCustom>(_container, control.CollectionControlName);
                            //HIERARCHICAL SELECT LIST
                            if (comboControl.IsHierarchicalCombo(control.ConfigOptions) == true)
                            {
                                Tuple<string, string> selectedEntry;
                                DraftControlsDetails retControl = new DraftControlsDetails();
                                // A hierarchical list is saved only if the top picker is visible,
                                // passes IsValid and has a selection. listValues[0] then holds the
                                // top picker's item and term id, and each visible child with a
                                // selection is appended after it.
                                if (comboControl.mainContainer.IsVisible == true && comboControl.IsValid() == true && comboControl.SelectedIndex >= 0)
                                {
                                    // tidTerms runs parallel to Items, so the same SelectedIndex
                                    // gives both the display text and the term id.
                                    selectedEntry = new Tuple<string, string>(comboControl.Items[comboControl.SelectedIndex], comboControl.tidTerms[comboControl.SelectedIndex]);

                                    retControl.type = control.type;
                                    retControl.listValues = new List<Tuple<string, string>>() { selectedEntry };

                                    //iterate through the child pickers, starting after the already read parent list.
                                    for (int i = 0; i < comboControl.onlyChildPickers.Count; i++)
                                    {
                                        ComboCustom childPicker = comboControl.onlyChildPickers[i];
                                        // A child is skipped when its enclosing stack is hidden or
                                        // nothing is selected, so listValues can be shorter than
                                        // the list of child pickers.
                                        if (((StackLayout)childPicker.Parent).IsVisible == true && childPicker.SelectedIndex >= 0)
                                        {
                                            selectedEntry = new Tuple<string, string>(childPicker.Items[childPicker.SelectedIndex], childPicker.tidTerms[childPicker.SelectedIndex]);

                                            retControl.listValues.Add(selectedEntry);
                                        }
                                    }

                                    // Keyed by the picker's own Name rather than
                                    // CollectionControlName, which matters because the fill step
                                    // looks controls up by this key.
                                    retData.draftControls.Add(comboControl.Name, retControl);
                                }
                            }

                            //SINGLE SELECT LIST
                            else
                            {
                                if (comboControl.mainContainer.IsVisible == true && comboControl.SelectedIndex >= 0)
                                {
                                    string selectedItem = comboControl.Items[comboControl.SelectedIndex];
                                    // A single select stores both the display text, which the fill
                                    // step matches against, and the term id at the same index as
                                    // target_id.
                                    retData.draftControls.Add(comboControl.Name,
                                    new DraftControlsDetails { type = control.type, value = selectedItem, target_id = comboControl.tidTerms[comboControl.SelectedIndex] });
                                }
                            }
                            break;

                        //AutocompleteCustom
                        case "entity_reference_autocomplete":
                            AutocompleteCustom autocompleteControl = ControlListPage.FindCustomControlByName<AutocompleteCustom>(_container, control.CollectionControlName);
                            if (autocompleteControl.mainContainer.IsVisible == true && !string.IsNullOrEmpty(autocompleteControl.Text))
                            {
                                retData.draftControls.Add(control.CollectionControlName,
                                new DraftControlsDetails { type = control.type, value = autocompleteControl.Text });
                            }
                            break;

                        //ComputedLocallyCustom
                        case "computed_field_widget_default":
                            ComputedLocallyCustom computedControl = ControlListPage.FindCustomControlByName<ComputedLocallyCustom>(_container, control.CollectionControlName);
                            if (computedControl.mainContainer.IsVisible == true && !string.IsNullOrEmpty(computedControl.Text))
                            {
                                retData.draftControls.Add(control.CollectionControlName,
                                new DraftControlsDetails { type = control.type, value = computedControl.Text });
                            }
                            break;

                        //Image (IMAGE) is read separately
                        case "image_image":
                            break;

                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {

            }
            return retData;
        }

        //Read images from fields and return their data from each repeated control/collection
        private List<DraftImage> ReadDraftFieldCollectionImagesFromMobileControls(List<ControlNew> _controlsList, StackLayout _container)
        {
            // Collects one DraftImage for each filled image slot in the visible selectors; empty
            // slots are skipped.
            List<DraftImage> retData = new List<DraftImage>();

            try
            {
                foreach (ControlNew control in _controlsList)
                {
                    switch (control.type)
                    {
                        //Image (IMAGE)
                        case "image_image":
                            ImageSelectorCustom imageSelectorControl = ControlListPage.FindCustomControlByName<ImageSelectorCustom>(_container, control.CollectionControlName);
                            if (imageSelectorControl != null)
                                if (imageSelectorControl.IsVisible == true)
                                {
                                    foreach (ImageCustom image in imageSelectorControl.customControl.imageCustomList)
                                    {
                                        if (image.ImageBase64 != string.Empty)
                                        {
                                            // The index is the slot's position in the full list,
                                            // so gaps are kept; slots holding an image, an empty
                                            // slot and an image give indices 0 and 2.
                                            DraftImage draftImage = new DraftImage(control.CollectionControlName, imageSelectorControl.customControl.imageCustomList.IndexOf(image), image);
                                            retData.Add(draftImage);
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

            return retData;
        }

        //Check for invalid controls
        private bool ValidateFieldCollectionControls(List<ControlNew> _controlsList, StackLayout _container)
        {
            // Checks every control instead of stopping at the first failure, so every invalid
            // control is marked before the result is returned. An exception ends the checks and
            // returns the result gathered up to that point.
            bool retVal = true;
            try
            {
                foreach (ControlNew control in _controlsList)
                {
                    switch (control.type)
                    {
                        //EntryCustom
                        case "string_textfield":
                        case "email_default":
                        case "link_default":
                            EntryCustom entryControl = ControlListPage.FindCustomControlByName<EntryCustom>(_container, control.CollectionControlName);
                            // Only visible controls are checked, so a hidden field never blocks
                            // closing the item.
                            if (entryControl.mainContainer.IsVisible == true && !entryControl.IsValid())
                            {
                                entryControl.BackgroundColor = global.customInvalidBackgroundColor;
                                retVal = false;
                            }
                            break;

                        //EntryCustom (NUMERIC)
                        case "number":
                            // Integer sliders are not validated; only float and decimal entries
                            // are.
                            switch (control.ConfigDetails.field_type)
                            {
                                case "float":
                                case "decimal":
                                    EntryCustom numericControl = ControlListPage.FindCustomControlByName<EntryCustom>(_container, control.CollectionControlName);
                                    if (numericControl.mainContainer.IsVisible == true && !numericControl.IsValid())
                                    {
                                        numericControl.BackgroundColor = global.customInvalidBackgroundColor;
                                        retVal = false;
                                    }
                                    break;
                            }
                            break;

                        //EditorCustom
                        case "string_textarea":
                            EditorCustom editorControl = ControlListPage.FindCustomControlByName<EditorCustom>(_container, control.CollectionControlName);
                            if (editorControl.mainContainer.IsVisible == true && !editorControl.IsValid())
                            {
                                editorControl.BackgroundColor = global.customInvalidBackgroundColor;
                                retVal = false;
                            }
                            break;

                        //ComboCustom
                        case "options_select":
                            ComboCustom comboControl = ControlListPage.FindCustomControlByName<ComboCustom>(_container, control.CollectionControlName);

                            //Hierarchical select list
                            if (comboControl.IsHierarchicalCombo(control.ConfigOptions) == true)
                            {
                                // Children are checked only when the top picker passes, so a
                                // failing parent marks just the parent.
                                if (comboControl.mainContainer.IsVisible == true && comboControl.IsValid() == false)
                                {
                                    comboControl.BackgroundColor = global.customInvalidBackgroundColor;
                                    retVal = false;
                                }
                                else
                                {
                                    //iterate through the remaining child pickers. 
                                    for (int i = 0; i < comboControl.onlyChildPickers.Count; i++)
                                    {
                                        ComboCustom childPicker = comboControl.onlyChildPickers[i];
                                        // A visible child with no selection fails only when the
                                        // field is required; an optional field may leave children
                                        // empty.
                                        if (((StackLayout)childPicker.Parent).IsVisible == true && control.IsRequired() == true && childPicker.SelectedIndex < 0)
                                        {
                                            childPicker.BackgroundColor = global.customInvalidBackgroundColor;
                                            retVal = false;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                if (comboControl.mainContainer.IsVisible == true && comboControl.IsValid() == false)
                                {
                                    comboControl.BackgroundColor = global.customInvalidBackgroundColor;
                                    retVal = false;
                                }
                            }
                            break;

                        //ImageSelectorCustom
                        case "image_image":
                            ImageSelectorCustom imageSelectorControl = ControlListPage.FindCustomControlByName<ImageSelectorCustom>(_container, control.CollectionControlName);
                            // An invalid image selector fails validation but, unlike the other
                            // controls, gets no background colour here.
                            if (imageSelectorControl.IsVisible == true && imageSelectorControl.IsValid() == false)
                            {
                                retVal = false;
                            }

                            break;

                        //AutocompleteCustom
                        case "entity_reference_autocomplete":
                            AutocompleteCustom autocompleteControl = ControlListPage.FindCustomControlByName<AutocompleteCustom>(_container, control.CollectionControlName);
                            if (autocompleteControl.mainContainer.IsVisible == true && !autocompleteControl.IsValid())
                            {
                                autocompleteControl.BackgroundColor = global.customInvalidBackgroundColor;
                                retVal = false;
                            }
                            break;

                        //ComputedLocallyCustom
                        case "computed_field_widget_default":
                            ComputedLocallyCustom computedControl = ControlListPage.FindCustomControlByName<ComputedLocallyCustom>(_container, control.CollectionControlName);
                            if (computedControl.mainContainer.IsVisible == true && !computedControl.IsValid())
                            {
                                computedControl.BackgroundColor = global.customInvalidBackgroundColor;
                                retVal = false;
                            }
                            break;

                        default:
                            break;

                    }
                }
            }
            catch (Exception ex)
            {

            }
            return retVal;
        }

        /// <summary>
        /// Builds the full control list for the bundle this field targets, one control at a time.
        /// It returns an empty list when nothing is found or when any step throws.
        /// </summary>
        public async Task<List<ControlNew>> PopulateControlsList(ControlNew _control)
        {
            List<ControlNew> retList = new List<ControlNew>();
            try
            {
                ControlServiceNew controlService;

                //Get controls for the current field collection
                IDictionary<string, ControlNew> fieldCollectionControls = await JsonService.GetContentTypeControlsNew(_control.ConfigDetails.settings[0].handler_settings[0].target_bundles[0].Values.FirstOrDefault());
                // Filters and orders the controls with the flag set to true before each one is
                // loaded.
                fieldCollectionControls = JsonService.FilterAndOrderControlsNew(fieldCollectionControls, true);
                //Check if there are controls in the list
                if (fieldCollectionControls.Count > 0)
                {
                    foreach (KeyValuePair<string, ControlNew> fieldCollectionControl in fieldCollectionControls)
                    {
                        controlService = new ControlServiceNew(fieldCollectionControl.Value);
                        // Each control is awaited in turn, so the list keeps the order produced by
                        // FilterAndOrderControlsNew.
                        ControlNew currentControl = await controlService.GetControlWithConfigAndStorageNew();

                        retList.Add(currentControl);
                    }
                }
            }
            catch (Exception ex)
            {

            }

            return retList;
        }
    }
}
