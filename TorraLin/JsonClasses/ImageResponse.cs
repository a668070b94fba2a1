/*
 * Image upload reply; fid, uuid and uri must each be JSON arrays, since no single-object converter
 * is attached.
 */
using System.Collections.Generic;

using Xamarin.Forms;

namespace TorraLin.JsonClasses
{
    public class ImageResponse{
        public List<ImageResponseDetails> fid { get; set; }
        public List<ImageResponseDetails> uuid { get; set; }
        public List<ImageResponseDetails> uri { get; set; }
    }

    public class ImageResponseDetails
    {
        public string value { get; set; }
    }
}
