/*
 * An EntryCustom that switches to the numeric keyboard and checks the typed text against a number
 * pattern after the base text-change handling has run. Text that does not match turns the invalid
 * colour and the entry takes focus again; matching text turns black.
 */
using Xamarin.Forms;
using TorraLin.JsonClasses;
using System.Text.RegularExpressions;
using System;

namespace TorraLin.CustomControls
{
	class NumericCustom : EntryCustom
	{
		/// <summary>
		/// Optional sign, an optional run of digits followed by a dot, then at least one digit:
		/// "-12.5" and ".5" match, while "5.", "1,5" and the empty string do not.
		/// </summary>
		const string numericRegex = "^[+-]?(\\d*\\.)?\\d+$";
		
		public override StackLayout Create(ControlNew _control, string _name = "", ContentPage _parentPage = null, string _fieldCollectionName = null, int _fieldCollectionIndex = 0)
		{
			StackLayout numericContainer = base.Create(_control, _name, _parentPage, _fieldCollectionName, _fieldCollectionIndex);
			// entryCustom is set by base.Create, so this must come after that call.
			entryCustom.Keyboard = Keyboard.Numeric;
			
			return numericContainer;
		}
		
		public override void EntryCustom_TextChanged(object sender, TextChangedEventArgs e)
		{
			base.EntryCustom_TextChanged(sender, e);
			
			try
			{
                Entry eNumeric = sender as Entry;
                string sCurrentText = eNumeric.Text;
                // Regex.Match throws on null text; the catch below swallows it and leaves the
                // colour unchanged.
                Match m = new Regex(numericRegex).Match(sCurrentText);

                if (!m.Success)
                {
                	eNumeric.TextColor = global.customInvalidTextColor;
                    // Focus is taken back so the user keeps editing the invalid value.
                    eNumeric.Focus();
                }
                else
                {
					eNumeric.TextColor = global.colorBlackText;
                }
			}
            catch (Exception ex)
            {
                ex.ToString();
            }
		}
	}
}
