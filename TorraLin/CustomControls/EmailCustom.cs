/*
 * Builds an email field on top of the base labelled entry and colours its text by whether it
 * matches an address pattern on each change. Create runs the base Create first, which builds the
 * inner entry and its container, then sets the email keyboard, picks the starting text and sets
 * the starting visibility. The invalid colour set by the check is what the base IsValid reads to
 * fail the field.
 */
using System;
using Xamarin.Forms;
using System.Text.RegularExpressions;
using TorraLin.JsonClasses;
using System.Linq;
using TorraLin.Views;
using System.Collections.Generic;

namespace TorraLin.CustomControls
{
    class EmailCustom : EntryCustom
    {
        private const string emailRegex = @"^(?(\"")(\"".+?(?<!\\)\""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9]))$";

        public override StackLayout Create(ControlNew _control, string _name = "", ContentPage _parentPage = null, string _fieldCollectionName = null, int _fieldCollectionIndex = 0)
        {
            // The base call builds this.entryCustom and has already attached this control's
            // text-changed handler, so each text assignment below that changes the text is checked
            // and coloured as it is made.
            var stackLayoutResult = base.Create(_control, _name, _parentPage, _fieldCollectionName, _fieldCollectionIndex);

            try
            {
                this.entryCustom.Keyboard = Keyboard.Email;
                this.entryCustom.Text = _control.HasDefaultValue() ? _control.ConfigDetails.default_value[0].value : "email@email.com";
                // An empty default is treated like no default, and both fall back to the sample
                // address.
                if (_control.HasDefaultValue())
                {
                    if (_control.ConfigDetails.default_value[0].value == "")
                    {
                        this.entryCustom.Text = "email@email.com";
                    }
                    else
                    {
                        this.entryCustom.Text = _control.HasDefaultValue() ? _control.ConfigDetails.default_value[0].value : "";
                    }
                }
                else
                {
                    this.entryCustom.Text = "email@email.com";
                }

                // This field name always takes the logged-in user's address, overriding the
                // default chosen above.
                if (_control.ConfigDetails.field_name == "field_email_address")
                {
                    this.entryCustom.Text = global.loggedUser.Email;
                }
                this.entryCustom.TextChanged += EntryCustom_TextChanged;
                if (((ControlListPage)_parentPage).conditionedControlList.Contains(_control.ConfigDetails.field_name))
                {
                    ShowHideFieldBasedOnDependee(this.entryCustom, _parentPage);
                }
            }
            catch (Exception ex)
            {
            }

            return stackLayoutResult;
        }

        /// <summary>
        /// Hides the field, then shows it only when a condition of its conditioning parent names it
        /// and matches the parent's current state. With no parent, or with a page that is not a
        /// ControlListPage, it stays hidden.
        /// </summary>
        public static void ShowHideFieldBasedOnDependee(EmailCustom fieldCustom, ContentPage _parentPage)
        {
            if (_parentPage is ControlListPage)
            {
                string name = fieldCustom.Name;
                // Collection copies carry their index as a name suffix, which is cut by its digit
                // count: "field_x12" with index 12 loses two characters and becomes "field_x".
                if (fieldCustom.fieldCollectionIndex > 0)
                {
                    int numberOfChars = fieldCustom.fieldCollectionIndex.ToString().ToCharArray().Count();
                    name = fieldCustom.Name.Remove(fieldCustom.Name.Length - numberOfChars);
                }
                var superParentFieldCustom = global.IsConditionedFromMainForm(((ControlListPage)_parentPage).controlsContainer, ((ControlListPage)_parentPage).controlsList, name);
                if (superParentFieldCustom != null)
                {
                    fieldCustom.mainContainer.IsVisible = false;
                    if (superParentFieldCustom is SwitchCustom)
                    {
                        var switchcustom = (SwitchCustom)superParentFieldCustom;
                        foreach (var cd in switchcustom.customControl.ConditionalDetails)
                        {
                            // The condition value is read as an integer, with any non-zero value
                            // meaning on: "1" shows the field while the switch is on, and "0"
                            // shows it while the switch is off.
                            var cdValue = Convert.ToBoolean(Convert.ToInt32(cd.FirstOrDefault().Value));
                            if (cd.FirstOrDefault().Key == name && switchcustom.IsToggled == cdValue)
                            {
                                fieldCustom.mainContainer.IsVisible = true;
                            }
                        }
                    }
                    else if (superParentFieldCustom is EntryCustom)
                    {
                        var entrycustom = (EntryCustom)superParentFieldCustom;
                        foreach (var cd in entrycustom.customControl.ConditionalDetails)
                        {
                            if (cd.FirstOrDefault().Key == name)
                            {
                                // Compared ignoring case, so a parent text of "YES" matches a
                                // condition of "yes".
                                if (entrycustom.Text.ToUpper() == cd.FirstOrDefault().Value.ToUpper())
                                {
                                    fieldCustom.mainContainer.IsVisible = true;
                                }
                            }
                        }
                    }
                    else if (superParentFieldCustom is EditorCustom)
                    {
                        var editorCustom = (EditorCustom)superParentFieldCustom;
                        foreach (var cd in editorCustom.customControl.ConditionalDetails)
                        {
                            if (cd.FirstOrDefault().Key == name)
                            {
                                if (editorCustom.Text == cd.FirstOrDefault().Value)
                                {
                                    fieldCustom.mainContainer.IsVisible = true;
                                }
                            }
                        }
                    }
                    else if (superParentFieldCustom is ComboCustom)
                    {
                        var comboCustom = (ComboCustom)superParentFieldCustom;
                        foreach (var cd in comboCustom.customControl.ConditionalDetails)
                        {
                            if (cd.FirstOrDefault().Key == name)
                            {
                                // This indexes the selected term directly; with no selection
                                // nothing matches.
                                if (comboCustom.SelectedIndex >= 0 && comboCustom.tidTerms[comboCustom.SelectedIndex] == cd.FirstOrDefault().Value)
                                {
                                    fieldCustom.mainContainer.IsVisible = true;
                                }
                            }
                        }
                    }

                }
                else
                {
                    fieldCustom.mainContainer.IsVisible = false;
                    return;
                }
            }
            else
            {
                fieldCustom.mainContainer.IsVisible = false;
            }
        }

        /// <summary>
        /// The base handler runs first, clearing an invalid background and updating dependent
        /// fields, before the address check.
        /// </summary>
        public override void EntryCustom_TextChanged(object sender, TextChangedEventArgs e)
        {
            base.EntryCustom_TextChanged(sender, e);
            try
            {
                var emailControl = sender as Entry;
                var content = emailControl.Text;

                // The pattern is written with lower-case letters and matched ignoring case.
                Regex regex = new Regex(emailRegex, RegexOptions.IgnoreCase);
                var result = regex.Match(content);

                // A failed match turns the text the invalid colour and requests focus for the
                // entry; a match restores the normal colour.
                if (!result.Success)
                {
                    emailControl.TextColor = global.customInvalidTextColor;
                    emailControl.Focus();
                }
                else
                {
                    emailControl.TextColor = global.colorBlackText;
                }
            }
            catch (Exception exc)
            {
            }
        }
    }
}
