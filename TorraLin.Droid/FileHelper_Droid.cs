/*
 * Gives shared code Android file helpers: copying a file into the public Downloads folder,
 * building paths there, and reading a file as Base64. Each method catches exceptions and returns
 * an empty string or the path built so far instead of throwing.
 */
using System;
using System.IO;

using Android.Content.Res;

using Xamarin.Essentials;
using Xamarin.Forms;

using TorraLin.Interfaces;
using TorraLin.Droid;
using Android.OS;

namespace TorraLin.Droid
{
    class FileHelper_Droid : IFileHelper
    {
        /// <summary>
        /// Returns an empty string when the source is missing or the copy fails, else the
        /// destination path.
        /// </summary>
        public string CopyFile(string sourceFile, string destinationFilename, bool overwrite = true)
        {
            string path = string.Empty;
            try
            {
                if (!File.Exists(sourceFile))
                {
                    return string.Empty;
                }
                // The destination is resolved under the public Downloads directory.
                path = ExternalStoragePathToFile(destinationFilename);
                File.Copy(sourceFile, path, overwrite);
            }
            catch (Exception)
            {
                path = string.Empty;
            }
            return path;
        }

        public string ExternalStoragePathToFile(string filename = null)
        {
            string path = string.Empty;
            try
            {
                // With a null or empty name the result is the Downloads directory itself. An empty
                // name combines to that directory, and a null name makes Path.Combine throw, which
                // leaves this value in place.
                if (string.IsNullOrEmpty(filename))
                {
                    path = Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads).Path;
                }
                path = Path.Combine(Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads).Path, filename);
            }
            catch (Exception)
            {
            }
            return path;
        }

        public string GetBase64ImageString(string _imagePath)
        {
            string base64ImageString = string.Empty;

            try
            {  
                // Reads the whole file into memory; a missing or unreadable file yields an empty
                // string.
                var imageBytes = File.ReadAllBytes(_imagePath);
                base64ImageString = Convert.ToBase64String(imageBytes);
            }
            catch (Exception)
            {
            }
            return base64ImageString;
        }
    }
}
