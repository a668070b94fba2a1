/*
 * Builds the JSON body for creating a node: a type list holding the form ID, a title, and the
 * submitted field values. The JsonExtensionData dictionary is written as extra top-level
 * properties. For example, SubmitNode("form_a", "Hi") with one entry "field_x" serializes as
 * {"type":[{"target_id":"form_a"}],"title":{"value":"Hi"},"field_x":...}.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using TorraLin.CustomControls;

namespace TorraLin.JsonClasses
{
    public class SubmitNode
    {
        public List<SubmitNodeTypeDetails> type { get; set; }
        public SubmitNodeTitleDetails title { get; set; }
        /// <summary>
        /// Keys must not be "type" or "title", or the output would carry those property names
        /// twice.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, object> submitedControls { get; set; }    

        public SubmitNode(string _formID, string _title)
        {
            // Always a one-entry list, matching the array shape the server receives for type.
            type = new List<SubmitNodeTypeDetails> { new SubmitNodeTypeDetails(_formID) };
            title = new SubmitNodeTitleDetails(_title);
            submitedControls = new Dictionary<string, object>();
        }
    }

    /// <summary>
    /// Nests an href under type, giving {"type":{"href":...}}.
    /// </summary>
    public class SubmitNodeLinks
    {
        public SubmitNodeLinksTypeDetails type { get; set; }

        public SubmitNodeLinks(string _href)
        {
            type = new SubmitNodeLinksTypeDetails(_href);
        }
    }

    public class SubmitNodeLinksTypeDetails
    {
        public string href { get; set; }

        public SubmitNodeLinksTypeDetails(string _href)
        {
            href = _href;
        }
    }

    public class SubmitNodeTypeDetails
    {
        public string target_id { get; set; }

        public SubmitNodeTypeDetails(string _formID)
        {
            target_id = _formID;
        }
    }

    public class SubmitNodeTitleDetails
    {
        public string value { get; set; }

        public SubmitNodeTitleDetails(string _title)
        {
            value = _title;
        }
    }

    /// <summary>
    /// One submitted field value; Name is JsonIgnore, so only value, target_id, alt and uri are
    /// sent.
    /// </summary>
    public class SubmitNodeControlDetails
    {
        [JsonIgnore]
        public string Name { get; set; }
        public string value { get; set; }
        public string target_id { get; set; }
        public string alt { get; set; }
        public string uri { get; set; }
    }

}
