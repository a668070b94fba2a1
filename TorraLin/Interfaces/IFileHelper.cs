using Xamarin.Forms;
using System.IO;

namespace TorraLin.Interfaces
{
    /// <summary>
    /// Platform-specific file service; each platform must supply its own implementation for
    /// copying, locating and encoding files.
    /// </summary>
    public interface IFileHelper
    {
        /// <summary>
        /// Copy file to new folder, maintaining the name
        /// </summary>
        /// <param name="sourceFile">Filepath of the file to copy</param>
        /// <param name="destinationFilename">Destination File Name</param>
        /// <param name="overwrite">Whether or not to overwrite file</param>
        string CopyFile(string sourceFile, string destinationFilename, bool overwrite = true);
        /// <summary>
        /// Returns the path based on documents path of the file specified
        /// </summary>
        /// <param name="filename"></param>
        string ExternalStoragePathToFile(string filename = null);
        /// <summary>
        /// Returns the Base64 Encoded string of the file specified
        /// </summary>
        /// <param name="_imagePath">Filepath to the file desired</param>
        /// <returns></returns>
        string GetBase64ImageString(string _imagePath);
    }
}
