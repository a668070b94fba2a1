/*
 * Copies one ImageCustom's base64 data and path under a name and index. A null name or image
 * returns early, leaving index 0 and null strings.
 */
using System;
using TorraLin.CustomControls;


namespace TorraLin.JsonClasses
{
	public class DraftImage
	{
		public string name { get; set; }
		public int index { get; set; }
		public string imageBase64 { get; set; }
		public string imagePath { get; set; }

		public DraftImage(string _name, int _index, ImageCustom _imageCustom)
		{
			try
			{
				if (_name == null || _imageCustom == null) return;
				name = _name;
				index = _index;
				imageBase64 = _imageCustom.ImageBase64;
				imagePath = _imageCustom.ImagePath;
			}
			catch (Exception)
			{
			}
		}


	}
}
