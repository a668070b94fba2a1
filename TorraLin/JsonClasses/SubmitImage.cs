using System;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace TorraLin.JsonClasses
{
    class SubmitImage
    {
        /// <summary>
        /// Left out of the serialized JSON; it only keeps the caller's name on the object.
        /// </summary>
        [JsonIgnore]
        public string Name { get; set; }

        public SubmitImageLinks _links { get; set; }
        public SubmitImageDetails uri { get; set; }
        public SubmitImageDetails filename { get; set; }
        public SubmitImageDetails filemime { get; set; }
        public SubmitImageDetails type { get; set; }
        public List<SubmitImageDetails> data { get; set; }
        public List<SubmitImageDetails> uid { get; set; }

        public SubmitImage(string _name, string _data, int _index)
        {
            try
            {
                Name = _name;
                _links = new SubmitImageLinks(global.GetSubmitImageLinksHrefURL());

                // Local time as yyyyMMdd_HHmmss, then name and index, so "front" with index 2
                // gives "<stamp>_front_2.jpg"; the index separates same-named images made in the
                // same second.
                string imgName = DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_"
                                + _name + "_" + _index.ToString() + ".jpg";
                string imgValue = "public://" + DateTime.Now.ToString("yyyy-MM") + "/" + imgName;

                uri = new SubmitImageDetails() { value = imgValue };
                filename = new SubmitImageDetails() { value = imgName };
                filemime = new SubmitImageDetails() { value = "image/jpg" };
                // Here target_id is set instead of value; each detail object fills one member and
                // leaves the other null.
                type = new SubmitImageDetails() { target_id = "image" };
                // data and uid are single-element lists, so they serialize as JSON arrays.
                data = new List<SubmitImageDetails>() { new SubmitImageDetails() { value = _data } };
                uid = new List<SubmitImageDetails>() { new SubmitImageDetails() { target_id = global.loggedUser.Uid } };
            }
            catch (Exception)
            {
            }
        }
    }

    public class SubmitImageLinks
    {
        public SubmitImageLinksTypeDetails type { get; set; }

        public SubmitImageLinks(string _href)
        {
            type = new SubmitImageLinksTypeDetails(_href);
        }
    }
    public class SubmitImageLinksTypeDetails
    {
        public string href { get; set; }
        public SubmitImageLinksTypeDetails(string _href)
        {
            href = _href;
        }
    }
    public class SubmitImageDetails
    {
        public string value { get; set; }
        public string target_id { get; set; }
    }
}
