using System;
using System.Threading.Tasks;
using System.Linq;
using Xamarin.Forms;
using System.Runtime.CompilerServices;
namespace TorraLin
{
    /// <summary>
    /// Interface creation for Platform specific FileHelper implementation
    /// </summary>
    public interface ISaveAndLoadAsync
    {
        /// <summary>
        /// Saves the text to the filename specified
        /// </summary>
        /// <param name="filename">either full path or just name</param>
        /// <param name="text">String to save to file</param>
        void SaveText(string filename, string text);
        /// <summary>
        /// Asynchronously loads the files from the specified filename
        /// </summary>
        /// <param name="filename">Full path with the name of the file</param>
        /// <returns></returns>
        Task<string> LoadTextAsync(string filename);
    }
}
