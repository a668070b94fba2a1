/*
 * A single string property; other JSON members are skipped under Json.NET's default handling.
 */
namespace TorraLin.JsonClasses
{
    public class ThirdPartySettings
    {
        public string propertyNotSet { get; set; }
    }
}
