// Stand-in for the Plugin.Media package (not served here): the camera and the gallery of the
// device stand-in. The picture they give is the file set by the device (the `photo PATH` command):
// the gallery returns that file as it is, the camera saves a copy of it as a new file in the app's
// own folder under the name the app asks for. With none set, the user cancelled and the call
// returns null. Called members only.
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static Media Current { get; } = new Media();
    }

    public class Media
    {
        /// <summary>The picture the camera takes or the gallery returns next (set by the device).</summary>
        public string NextPhotoPath { get; set; }

        public bool IsCameraAvailable => true;
        public bool IsTakePhotoSupported => true;
        public bool IsPickPhotoSupported => true;

        public Task<bool> Initialize() => Task.FromResult(true);

        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            var picture = Next();
            if (picture == null)
                return Task.FromResult<MediaFile>(null);
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            var path = Path.Combine(folder, options.Name);
            for (int n = 1; File.Exists(path); n++)
                path = Path.Combine(folder, Path.GetFileNameWithoutExtension(options.Name) + "_" + n + Path.GetExtension(options.Name));
            File.Copy(picture.Path, path);
            return Task.FromResult(new MediaFile(path));
        }

        public Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null) => Task.FromResult(Next());

        MediaFile Next()
        {
            var path = NextPhotoPath;
            NextPhotoPath = null;
            return path == null ? null : new MediaFile(path);
        }
    }
}

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize { Small, Medium, Large, Full }

    public class StoreCameraMediaOptions
    {
        public PhotoSize PhotoSize { get; set; }
        public string Name { get; set; }
    }

    public class PickMediaOptions
    {
        public PhotoSize PhotoSize { get; set; }
    }

    public class MediaFile : System.IDisposable
    {
        public MediaFile(string path) => Path = path;
        public string Path { get; }
        public void Dispose() { }
    }
}
