/*
 * Data shapes for JSON: ParagraphMappings carries tid, vid and name strings plus a list of Mapping
 * objects, each holding one value string.
 */
using System.Collections.Generic;

namespace TorraLin.JsonClasses
{
    public class ParagraphMappings
    {
        public string tid { get; set; }
        public string vid { get; set; }
        public string name { get; set; }
        public List<Mapping> field_questions_mapping { get; set; }
    }

    public class Mapping
    {
        public string value { get; set; }
    }
}
