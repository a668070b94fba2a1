/*
 * Builds a URL input field on top of EntryCustom. After the base class builds the layout, it
 * switches to a URL keyboard and fills the entry with the configured default link, or a fixed
 * fallback address. Text changes go to the inherited handler.
 */
using System;
using Xamarin.Forms;
using TorraLin.JsonClasses;

namespace TorraLin.CustomControls
{
    class LinkCustom : EntryCustom
    {
        private const string urlRegex = @"^http(s)?://([\w-]+.)+[\w-]+(/[\w- ./?%&=])?$";

        public override StackLayout Create(ControlNew _control, string _name = "", ContentPage _parentPage = null, string _fieldCollectionName = null, int _fieldCollectionIndex = 0)
        {
            StackLayout stk = base.Create(_control, _name, _parentPage, _fieldCollectionName, _fieldCollectionIndex);

            try
            {
                entryCustom.Keyboard = Keyboard.Url;
                entryCustom.Text = _control.HasDefaultValue() ? _control.ConfigDetails.default_value[0].uri : "http://google.com";

                // The text set by the branches below wins. A configured default uri is used only
                // when it is non-empty; otherwise the fixed fallback address is shown.
                if (!_control.HasDefaultValue())
                {
                    entryCustom.Text = "http://google.com";
                }
                else if (_control.ConfigDetails.default_value[0].uri == "")
                {
                    entryCustom.Text = "http://google.com";
                }
                else
                {
                    entryCustom.Text = _control.HasDefaultValue() ? _control.ConfigDetails.default_value[0].uri : "";
                }

                // Subscribed only after the initial text is set, so the assignments above do not
                // reach this handler through this subscription.
                entryCustom.TextChanged += EntryCustom_TextChanged;
            }
            catch (Exception excp)
            {

            }

            return stk;
        }

        /// <summary>
        /// Adds no behaviour of its own; text changes are handled entirely by EntryCustom.
        /// </summary>
        public override void EntryCustom_TextChanged(object sender, TextChangedEventArgs e)
        {
            base.EntryCustom_TextChanged(sender, e);
        }

    }
}
