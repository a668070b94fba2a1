/*
 * Combines a control's display definition with its field configuration (ConfigDetails) and any
 * nested controls built for collections and paragraphs. Its predicate methods answer layout
 * questions by reading only the first entry of settings, ConfigDetails.settings or
 * ConfigDetails.default_value. The Has* checks that reach into ConfigDetails assume it is set.
 * HasConfigSettings is the guard the min, max, on/off and target-bundle checks build on.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using TorraLin.CustomControls;

namespace TorraLin.JsonClasses
{
	public class ControlNew
	{
		/// <summary>
		/// JsonIgnore keeps this out of JSON; the other public fields below, such as
		/// imageCustomList, are read and written by Json.NET by default.
		/// </summary>
		[JsonIgnore]
		public string CollectionControlName;
		
		public string type { get; set; }
		public int weight { get; set; }
		public string SectionDetails { get; set; }
		public string term_details { get; set; }
		[JsonConverter(typeof(SingleValueArrayConverter<SettingsDetails>))]
		public List<SettingsDetails> settings { get; set; } // Settings that are for control display properties
		[JsonConverter(typeof(SingleValueArrayConverter<ThirdPartySettings>))]
		public List<ThirdPartySettings> third_party_settings { get; set; }
		public ControlConfig ConfigDetails { get; set; }
		/// <summary>
		/// Starts as an empty list, so callers can enumerate it without a null check.
		/// </summary>
		public List<OptionsValues> ConfigOptions { get; set; } = new List<OptionsValues>(); // stays empty for a definition without options
		public int ConfigOptionsCardinality { get; set; }
		public List<Dictionary<string, string>> ConditionalDetails { get; set; }
		public List<ControlNew> CollectionBaseControls { get; set; }
		public List<List<ControlNew>> CollectionControlsUnlimited = new List<List<ControlNew>>(); // this variable will hold all the unlimited collection data
		public List<ParagraphMappings> paragraphMappings { get; set; }

		public List<ImageCustom> imageCustomList = new List<ImageCustom>();

		// not part of the deserialized json
		public bool HasConditionalDetails()
		{
			return ConditionalDetails != null && ConditionalDetails.Count > 0;
		}

		public bool HasDefaultValue()
		{
			// Only the first entry counts, and only string.Empty is compared, so a null value
			// passes: [{value:""}] gives false, [{value:"5"}] or [{value:null}] gives true.
			return ConfigDetails.default_value != null && ConfigDetails.default_value.Count > 0 && ConfigDetails.default_value[0].value != string.Empty;
		}

		public bool HasDefaultDate()
		{
			// Like HasDefaultValue, a missing default_value list means no default.
			return ConfigDetails.default_value != null && ConfigDetails.default_value.Count > 0 && ConfigDetails.default_value[0].default_date != string.Empty && ConfigDetails.default_value[0].default_date_type != string.Empty;
		}

		public bool HasOnOffLabel()
		{
			// Both labels must be non-empty; setting only one of them gives false.
			return HasConfigSettings() && ConfigDetails.settings[0].on_label != string.Empty && ConfigDetails.settings[0].off_label != string.Empty;
		}
			
		/// <summary>
		/// Returns false only when display_label is explicitly false; null settings, an empty list
		/// or a missing display_label all count as visible.
		/// </summary>
		public bool IsVisible()
		{
			if(HasGeneralSettings())
			{
				if (settings[0].display_label != null)
				{
					if (settings[0].display_label.Value == false)
					{
						return false;
					}
				}
			}
			return true;
		}

		public bool HasRows()
		{
			// rows is an int, so a JSON entry without it reads as 0 and gives false.
			return settings.Count > 0 && settings[0].rows > 0;
		}

		public bool HasConfigSettings()
		{
			return ConfigDetails.settings.Count > 0;
		}

		public bool HasGeneralSettings()
		{
			return settings != null && settings.Count > 0;
		}

		public bool HasThirdPartySettings()
		{
			return third_party_settings.Count > 0;
		}

		public bool HasMinValue()
		{
			// min is a string, so "0" counts as a value, while null and "" count as none.
			return HasConfigSettings() && ConfigDetails.settings[0].min != string.Empty && ConfigDetails.settings[0].min != null;
		}

		public bool HasMaxValue()
		{
			return HasConfigSettings() && ConfigDetails.settings[0].max != string.Empty && ConfigDetails.settings[0].max != null;
		}
			
		private bool HasHandlerSettings()
		{
			return (HasConfigSettings() && ConfigDetails.settings[0].handler_settings.Count > 0);
		}
		private bool HasTargetBundles()
		{
			return (HasConfigSettings() && HasHandlerSettings() && ConfigDetails.settings[0].handler_settings[0].target_bundles.Count > 0);
		}
		/// <summary>
		/// Returns "" when there is no first target_bundles dictionary, and null when that
		/// dictionary exists but is empty.
		/// </summary>
		public string GetTargetBundlesKey()
		{
			if (!HasTargetBundles())
				return "";

			return ConfigDetails.settings[0].handler_settings[0].target_bundles[0].Keys.FirstOrDefault();
		}
		public string GetTargetBundlesValue()
		{
			if (!HasTargetBundles())
				return "";

			// Reads the same first dictionary as GetTargetBundlesKey.
			return ConfigDetails.settings[0].handler_settings[0].target_bundles[0].Values.FirstOrDefault();
		}

		public bool HasDescriptionValue()
		{
			// Treats null and "" alike as no description.
			return ConfigDetails.description != null && ConfigDetails.description != string.Empty;
		}

		public bool IsRequired()
		{
			return ConfigDetails.required;
		}
	}
}
