/*
 * Display and field settings shared by ControlNew.settings and ControlConfig.settings. ControlNew
 * reads only the first entry.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
namespace TorraLin.JsonClasses
{
    public class SettingsDetails
    {
        /// <summary>
        /// Nullable so a missing display_label (null) can be told apart from an explicit false,
        /// which is the only case IsVisible hides.
        /// </summary>
        public bool? display_label { get; set; }
        public string match_operator { get; set; }
        /// <summary>
        /// Kept as strings; HasMinValue and HasMaxValue treat null and "" as unset.
        /// </summary>
        public string max { get; set; }
        public string min { get; set; }
        public string on_label { get; set; }
        public string off_label { get; set; }
        public string placeholder { get; set; }
        public string placeholder_title { get; set; }
        public string placeholder_url { get; set; }
        public string prefix { get; set; }
        public string preview_image_style { get; set; }
        public string progress_indicator { get; set; }
        /// <summary>
        /// An int, so it is 0 when absent, which HasRows reads as "no rows".
        /// </summary>
        public int rows { get; set; }
        public string size { get; set; }
        public string suffix { get; set; }
        public string summary_rows { get; set; }
        public string handler { get; set; }
        [JsonConverter(typeof(SingleValueArrayConverter<HandlerSettingsDetails>))]
        public List<HandlerSettingsDetails> handler_settings { get; set; }
    }
}
