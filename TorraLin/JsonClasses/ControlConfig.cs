/*
 * Describes one field's configuration as read from JSON: identity, label, description, required
 * and translatable flags, and a field type. Its list members accept either one JSON object or an
 * array and are never null once the property is present. ControlNew reads these lists through its
 * predicate methods, always looking at the first entry.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
namespace TorraLin.JsonClasses
{
    public class ControlConfig
    {
        public string id { get; set; }
        public string field_name { get; set; }
        public string entity_type { get; set; } // Node/paragraph/etc
        public string bundle { get; set; } // Form ID
        public string label { get; set; }
        public string description { get; set; }
        public bool required { get; set; }
        public bool translatable { get; set; }
        [JsonConverter(typeof(SingleValueArrayConverter<LabeInfo>))]
        public List<LabeInfo> label_info { get; set; }
        [JsonConverter(typeof(SingleValueArrayConverter<DefaultValueDetails>))]
        public List<DefaultValueDetails> default_value { get; set; }
        public string default_value_callback { get; set; }
        [JsonConverter(typeof(SingleValueArrayConverter<SettingsDetails>))]
        public List<SettingsDetails> settings { get; set; }
        public string field_type { get; set; }
        [JsonConverter(typeof(SingleValueArrayConverter<OptionsValues>))]
        public List<OptionsValues> options { get; set; }  // Options that are for the select lists
    }
}
