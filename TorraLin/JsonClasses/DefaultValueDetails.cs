/*
 * One default-value entry; ControlNew checks value and both date fields of the first entry.
 */
namespace TorraLin.JsonClasses
{
    public class DefaultValueDetails
    {
        public string value { get; set; }
        public string default_date_type { get; set; }
        public string default_date { get; set; }
        public string target_uuid { get; set; }
        public string uri { get; set; }
    }
}
