/*
 * One select-list option; fields missing from the JSON stay null, and depth stays 0.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TorraLin.JsonClasses
{
    public class OptionsValues
    {
        public string value { get; set; }
        public string label { get; set; }
        public string tid { get; set; }
		public string name { get; set; }
		public string description__value { get; set; }
        public int depth { get; set; }
        public List<string> parents { get; set; }
    }
}
