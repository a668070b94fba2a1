/*
 * User account details where every field becomes a list of Value wrappers.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
namespace TorraLin.JsonClasses
{
    public class UserInfo
    {
        /// <summary>
        /// Each list also accepts a single value object.
        /// </summary>
        [JsonConverter(typeof(SingleValueArrayConverter<Value>))]
        public List<Value> uid { get; set; }
        /// <summary>
        /// "uuid": {"value":"x"} yields one entry, and null yields an empty list.
        /// </summary>
        [JsonConverter(typeof(SingleValueArrayConverter<Value>))]
        public List<Value> uuid { get; set; }
        [JsonConverter(typeof(SingleValueArrayConverter<Value>))]
        public List<Value> mail { get; set; }
        [JsonConverter(typeof(SingleValueArrayConverter<Value>))]
        public List<Value> field_project_leader_s_name { get; set; }
    }

    /// <summary>
    /// Wraps one string under the JSON key "value".
    /// </summary>
    public class Value
    {
        public string value { get; set; }
    }
}
