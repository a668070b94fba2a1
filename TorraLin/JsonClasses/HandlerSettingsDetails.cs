/*
 * Handler settings for a reference field; target_bundles and sort accept one object or an array.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
namespace TorraLin.JsonClasses
{
    public class HandlerSettingsDetails
    {
        /// <summary>
        /// Each entry is a string-to-string dictionary. ControlNew reads only the first key and
        /// value of the first one.
        /// </summary>
        [JsonConverter(typeof(SingleValueArrayConverter<IDictionary<string, string>>))]
        public List<IDictionary<string, string>> target_bundles { get; set; }
        [JsonConverter(typeof(SingleValueArrayConverter<HandlerSettingsDetailSort>))]
        public List<HandlerSettingsDetailSort> sort { get; set; }
        public bool auto_create { get; set; }
        public string auto_create_bundle { get; set; }
    }

    public class HandlerSettingsDetailSort
    {
        public string field { get; set; }
    }
}
