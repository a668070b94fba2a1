/*
 * Fills in the nested controls of one ControlNew according to its type and hands back the same
 * instance, changed in place. The constructor stores the control given to it.
 */
using TorraLin.CustomControls;
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Plugin.Hud;
using Xamarin.Forms;

namespace TorraLin.JsonClasses
{
	public class ControlServiceNew
	{
		ControlNew controlNew;

		public ControlServiceNew(ControlNew _controlNew)
		{
			if (controlNew == null)
				controlNew = _controlNew;
		}

		/// <summary>
		/// "inline_entity_form_simple" gets its CollectionBaseControls from AutocompleteTagsCustom.
		/// "entity_reference_paragraphs" gets both controls and paragraphMappings from one
		/// ParagraphCustom instance. Any other type is returned untouched.
		/// </summary>
		public async Task<ControlNew> GetControlWithConfigAndStorageNew()
		{
			// Exceptions are swallowed, so the result may be partly filled, e.g.
			// CollectionBaseControls set but paragraphMappings still null.
			try
			{
				// Autocomplete Tags
				if (controlNew.type == "inline_entity_form_simple")
				{
					controlNew.CollectionBaseControls = await new AutocompleteTagsCustom().PopulateControlsList(controlNew);
				}
				else if (controlNew.type == "entity_reference_paragraphs")
				{
					var paragraphCustomControl = new ParagraphCustom();

					controlNew.CollectionBaseControls = await paragraphCustomControl.PopulateParagraphControlsList(controlNew);

					controlNew.paragraphMappings = await paragraphCustomControl.ReadMappings(controlNew);
				}
			}
			catch (Exception)
			{
			}

			return controlNew;
		}
	}
}
