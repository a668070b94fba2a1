/*
 * A field description and label color, both strings.
 */
namespace TorraLin.JsonClasses
{
    public class LabeInfo
    {
        public string field_description { get; set; }
        public string label_color { get; set; }
    }
}
