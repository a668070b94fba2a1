/*
 * Basic user data; roles accepts an array or one value, but a bare string yields an empty list,
 * since the converter wraps only objects.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
namespace TorraLin.JsonClasses
{
    public class UserInfoBasic
    {
        public string uid { get; set; }
        public string name { get; set; }
        [JsonConverter(typeof(SingleValueArrayConverter<string>))]
        public List<string> roles { get; set; }
    }
}
