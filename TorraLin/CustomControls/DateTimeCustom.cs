/*
 * Builds a form field for picking a date and a time. It is laid out as a caption label, a
 * DatePicker, a TimePicker and an optional description, all in one StackLayout. Create makes a
 * fresh DateTimeCustom, fills it from the ControlNew configuration and, when the configuration
 * asks for it, presets both pickers through SetDefaultDate, which reads that fresh instance
 * through the dateTimeCustomContainer field. If the parent page lists this field's name as
 * conditioned, ShowHideFieldBasedOnDependee hides the field unless the controlling switch, entry,
 * editor or combo currently holds a value that matches one of its conditional entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorraLin.JsonClasses;
using TorraLin.Views;
using Xamarin.Forms;

namespace TorraLin.CustomControls
{

    /* Custom control for picking dates*/

    class DateTimeCustom : StackLayout
    {
        #region Fields

        /// <summary>
        /// Create sets this to the newly built field and returns it. SetDefaultDate reads the
        /// configuration and pickers through it, so SetDefaultDate must run only after this is
        /// assigned.
        /// </summary>
        public DateTimeCustom dateTimeCustomContainer;
        public ContentPage parentPage;
        /// <summary>
        /// Position within a repeated field collection. ShowHideFieldBasedOnDependee treats any
        /// value above zero as a numeric suffix on Name and strips it before looking up conditions.
        /// </summary>
        public int fieldCollectionIndex;

        #endregion

        #region Properties

        public DatePicker DateRef { get; set; }

        public TimePicker TimeRef { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Configuration the field was built from; SetDefaultDate reads its first default_value
        /// entry.
        /// </summary>
        public ControlNew customControl { get; set; }

        public string fieldCollectionName { get; set; }
      
        #endregion

        #region Methods

        /// <summary>
        /// An empty _name falls back to the configured field_name. Near the end the parent is cast
        /// to ControlListPage; a null or different page throws there, and the catch then returns
        /// the container as built so far, without conditional visibility applied.
        /// </summary>
        public StackLayout Create(ControlNew _control, string _name = "", ContentPage _parentPage = null, string _fieldCollectionName = null, int _fieldCollectionIndex = 0)
        {
            dateTimeCustomContainer = new DateTimeCustom();

            try
            {
                dateTimeCustomContainer.parentPage = _parentPage;
                dateTimeCustomContainer.fieldCollectionName = _fieldCollectionName;
                dateTimeCustomContainer.fieldCollectionIndex = _fieldCollectionIndex;
                dateTimeCustomContainer.BackgroundColor = global.colorWhiteWatermark;
                dateTimeCustomContainer.Padding = new Thickness(10, 12, 10, 10);
                dateTimeCustomContainer.DateRef = new DatePicker { BackgroundColor = Color.White, TextColor = global.colorBlackText };
                dateTimeCustomContainer.TimeRef = new TimePicker { BackgroundColor = Color.White, TextColor = global.colorBlackText };
                dateTimeCustomContainer.Name = _name != string.Empty ? _name : _control.ConfigDetails.field_name;

                if (dateTimeCustomContainer.customControl == null)
                {
                    dateTimeCustomContainer.customControl = _control;
                }

                dateTimeCustomContainer.Children.Add(new LabelCustom().Create(_control, 0));

                // Runs after customControl is assigned, because SetDefaultDate reads the default
                // settings from the new instance rather than from _control.
                if (_control.HasDefaultDate())
                {
                    SetDefaultDate();
                }

                dateTimeCustomContainer.Children.Add(dateTimeCustomContainer.DateRef);
                dateTimeCustomContainer.Children.Add(dateTimeCustomContainer.TimeRef);

                if (_control.HasDescriptionValue())
                {
                    Label descriptionLabel = new Label()
                    {
                        Text = _control.ConfigDetails.description,
                        TextColor = global.colorPurpleText,
                        FontFamily = global.fontFamilyRegular,
                        FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                    };

                    dateTimeCustomContainer.Children.Add(descriptionLabel);
                }

                // Only names that other controls have registered in the page's
                // conditionedControlList are checked; all other fields keep their default
                // visibility.
                if (((ControlListPage)_parentPage).conditionedControlList.Contains(_control.ConfigDetails.field_name))
                    ShowHideFieldBasedOnDependee(dateTimeCustomContainer, _parentPage);
            }
            catch (Exception)
            {
                return dateTimeCustomContainer;
            }

            return dateTimeCustomContainer;
        }

        /// <summary>
        /// Visibility follows the current value of the field's dependee; with no dependee found
        /// the field is hidden.
        /// </summary>
        public static void ShowHideFieldBasedOnDependee(DateTimeCustom fieldCustom, ContentPage _parentPage)
        {
            if (_parentPage is ControlListPage)
            {
                string conditionedFieldName = fieldCustom.Name;

                // Repeated fields carry the collection index as a name suffix. For Name "start12"
                // with index 12, the two characters of "12" are removed, giving "start", which is
                // the name the dependee's conditions use.
                if (fieldCustom.fieldCollectionIndex > 0)
                {
                    int conditionedFieldTotalCharNumber = fieldCustom.fieldCollectionIndex.ToString().ToCharArray().Count();
                    conditionedFieldName = fieldCustom.Name.Remove(fieldCustom.Name.Length - conditionedFieldTotalCharNumber);
                }

                var fieldCustomToBeConditioned = global.IsConditionedFromMainForm(((ControlListPage)_parentPage).controlsContainer, ((ControlListPage)_parentPage).controlsList, conditionedFieldName);

                if (fieldCustomToBeConditioned != null)
                {
                    // The field starts hidden. Any conditional entry whose key is this name and
                    // whose value matches the dependee's current state turns it back on, so
                    // several matching entries act the same as one.
                    fieldCustom.IsVisible = false;

                    if (fieldCustomToBeConditioned is SwitchCustom)
                    {
                        SwitchCustom controlCustomConditioned = (SwitchCustom)fieldCustomToBeConditioned;
                        foreach (var item in controlCustomConditioned.customControl.ConditionalDetails)
                        {
                            // The stored value is read as an integer, so "0" means off and any
                            // other number means on. Non-numeric text throws out of this method,
                            // since nothing here catches it.
                            bool conditionedValue = Convert.ToBoolean(Convert.ToInt32(item.FirstOrDefault().Value));

                            if (item.FirstOrDefault().Key == conditionedFieldName && controlCustomConditioned.IsToggled == conditionedValue)
                            {
                                fieldCustom.IsVisible = true;
                            }
                        }
                    }
                    else if (fieldCustomToBeConditioned is EntryCustom)
                    {
                        EntryCustom controlCustomConditioned = (EntryCustom)fieldCustomToBeConditioned;

                        foreach (var item in controlCustomConditioned.customControl.ConditionalDetails)
                        {
                            if (item.FirstOrDefault().Key == conditionedFieldName)
                            {
                                // This comparison ignores case, unlike the editor branch below,
                                // which compares the text exactly.
                                if (controlCustomConditioned.Text.ToUpper() == item.FirstOrDefault().Value.ToUpper())
                                {
                                    fieldCustom.IsVisible = true;
                                }
                            }
                        }
                    }
                    else if (fieldCustomToBeConditioned is EditorCustom)
                    {
                        EditorCustom controlCustomConditioned = (EditorCustom)fieldCustomToBeConditioned;

                        foreach (var item in controlCustomConditioned.customControl.ConditionalDetails)
                        {
                            if (item.FirstOrDefault().Key == conditionedFieldName)
                            {
                                if (controlCustomConditioned.Text == item.FirstOrDefault().Value)
                                {
                                    fieldCustom.IsVisible = true;
                                }
                            }
                        }
                    }
                    else if (fieldCustomToBeConditioned is ComboCustom)
                    {
                        ComboCustom controlCustomConditioned = (ComboCustom)fieldCustomToBeConditioned;

                        foreach (var item in controlCustomConditioned.customControl.ConditionalDetails)
                        {
                            if (item.FirstOrDefault().Key == conditionedFieldName)
                            {
                                // Compares the term at the selected index; with no selection
                                // nothing matches.
                                if (controlCustomConditioned.SelectedIndex >= 0 && controlCustomConditioned.tidTerms[controlCustomConditioned.SelectedIndex] == item.FirstOrDefault().Value)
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
                // A page that is not a ControlListPage offers no container to search for a
                // dependee, so the field is hidden.
                fieldCustom.IsVisible = false;
            }
        }

        /// <summary>
        /// Only the first default_value entry is read. The literal "now" sets both pickers to the
        /// current local date and time; otherwise only the "relative" date type is parsed. An empty
        /// default_value list or a string matching no format leaves the pickers at their initial
        /// values, because the failure is swallowed.
        /// </summary>
        private void SetDefaultDate()
        {
            // Accepted layouts are US month-first forms with a 12- or 24-hour clock and dotted
            // day-first forms with a 24-hour clock. For example, a time part of 2:30 PM under
            // "M/d/yyyy h:mm tt" yields a TimeOfDay of 14:30.
            string[] formats = {
                            "M/d/yyyy h:mm:ss tt",
                            "M/d/yyyy h:mm tt",
                            "MM/dd/yyyy HH:mm:ss",
                            "M/d/yyyy H:mm:ss",
                            "M/d/yyyy hh:mm tt",
                            "M/d/yyyy hh tt",
                            "M/d/yyyy H:mm",
                            "M/d/yyyy H:mm",
                            "MM/dd/yyyy HH:mm",
                            "M/dd/yyyy HH:mm",
                            "dd.MM.yyyy HH:mm",
                            "dd.MM.yyyy HH:mm:ss",
                            "dd.MM.yyyy HH.mm",
                            "dd.MM.yyyy HH.mm.ss"
                        };

            try
            {
                if (dateTimeCustomContainer.customControl.ConfigDetails.default_value[0].default_date == "now")
                {
                    dateTimeCustomContainer.DateRef.Date = DateTime.Now.Date;
                    dateTimeCustomContainer.TimeRef.Time = DateTime.Now.TimeOfDay;
                }
                else if (dateTimeCustomContainer.customControl.ConfigDetails.default_value[0].default_date_type == "relative")
                {
                    var defDateString = dateTimeCustomContainer.customControl.ConfigDetails.default_value[0].default_date;
                    var parsedDate = default(DateTime);

                    // A fixed en-US culture keeps the AM/PM designators and separators independent
                    // of the device locale; on failure parsedDate is left unused.
                    if (DateTime.TryParseExact(defDateString, formats, new CultureInfo("en-US"), DateTimeStyles.None, out parsedDate))
                    {
                        dateTimeCustomContainer.DateRef.Date = parsedDate.Date;
                        dateTimeCustomContainer.TimeRef.Time = parsedDate.TimeOfDay;
                    }
                }
            }
            catch (Exception) { }
        }

        #endregion
    }
}
