/*
 * Answers image size queries from shared code with (0, 0) after a short delay, whatever the path;
 * the file is never read.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using Android.Content.Res;
using Xamarin.Essentials;

using TorraLin.Droid;
using TorraLin.Interfaces;
using Android.Graphics;

namespace TorraLin.Droid
{
    class SizeImage_Droid : IGetSizeImage
    {
        async Task<Tuple<float, float>> IGetSizeImage.GetSizeImage(string path)
        {
            await Task.Delay(10);
            return new Tuple<float, float>(0, 0);
        }
    }
}
