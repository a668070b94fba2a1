/*
 * Links shared code to DrawView's static state. PopulateModifiedImage fills
 * DrawView.modifiedImageData from the drawn bitmap, and SaveModifiedImage writes those bytes over
 * the file at ImageToDrawOn.imagePath, so the populate call has to come first.
 */
using System;
using System.Threading.Tasks;

using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Widget;
using Android.OS;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using TorraLin.Interfaces;
using TorraLin.Droid.CustomControlsRenderer;
using TorraLin.Droid;

namespace TorraLin.Droid.CustomControlsRenderer
{
    class DrawSave : ISaveImage
    {
        public void PopulateModifiedImage()
        {
            DrawView.PopulateModifiedImageData(); 
        }

        public Task<string> SaveDrawOverImage()
        {
            throw new NotSupportedException();
        }

        public bool SaveModifiedImage()
        {
            try
            {
                // Returns false when the path is empty or no data has been populated. A null path
                // or any write exception also ends in false through the catch.
                if (DrawView.ImageToDrawOn.imagePath != string.Empty && DrawView.modifiedImageData != null)
                {
                    System.IO.File.WriteAllBytes(DrawView.ImageToDrawOn.imagePath, DrawView.modifiedImageData);
                    return true;
                }
                return false;
            }
            catch (Exception ef)
            {
                return false;
            }
        }
    }
}
