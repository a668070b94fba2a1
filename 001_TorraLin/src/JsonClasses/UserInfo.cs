using System.Collections.Generic;
using Newtonsoft.Json;
namespace TorraLin.JsonClasses
{
    public class UserInfo
    {
        /// <summary>
        /// The converter is typed string, but the property holds Value; a single-object payload
        /// would fail the string cast, and the converter then returns a bare object.
        /// </summary>
        [JsonConverter(typeof(SingleValueArrayConverter<string>))]
        public List<Value> uid { get; set; }
        [JsonConverter(typeof(SingleValueArrayConverter<string>))]
        public List<Value> uuid { get; set; }
        [JsonConverter(typeof(SingleValueArrayConverter<string>))]
        public List<Value> mail { get; set; }
        [JsonConverter(typeof(SingleValueArrayConverter<string>))]
        public List<Value> field_project_leader_s_name { get; set; }
    }

    public class Value
    {
        public string value { get; set; }
    }
}
