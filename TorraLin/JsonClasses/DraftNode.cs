using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using TorraLin.CustomControls;
using Xamarin.Forms;

namespace TorraLin.JsonClasses
{
	public class DraftNode
	{
		/// <summary>
		/// Keyed by control name, so a second control with the same name overwrites the first.
		/// </summary>
		public Dictionary<string, DraftControlsDetails> draftControls { get; set; }

		public DraftNode()
		{
			draftControls = new Dictionary<string, DraftControlsDetails>();
		}
	}

	public class DraftControlsDetails
	{
		public string type { get; set; } // Type of the control
		public string value { get; set; } // Value in the control (alt for images, select controls, etc.)
		public string target_id { get; set; } // Mainly for image types, but this might be used for other type of controls
		/// <summary>
		/// Each tuple is a pair of strings used to set the picker index quickly.
		/// </summary>
		public List<Tuple<string, string>> listValues { get; set; } // used for dropdown lists to quickly set the index for the control 
	}

	public class Forms
	{
		/// <summary>
		/// Every JSON property lands in formDetails, because no other members are declared.
		/// </summary>
		[JsonExtensionData]
		public Dictionary<string, object> formDetails { get; set; }
	}
}
