/*
 * Reads and writes whole text files in the app's Personal folder. Both methods resolve the
 * filename against that folder, so a saved file loads back by the same name.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using Xamarin.Forms;

using Xamarin.Essentials;

namespace TorraLin.Droid
{
    public class SaveAndLoad : ISaveAndLoadAsync
    {
        public async Task<string> LoadTextAsync(string filename)
        {
            var documentsPath = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            var fullPath = Path.Combine(documentsPath, filename);

            // File.OpenText throws if the file does not exist, and nothing here catches it.
            using (var reader = File.OpenText(fullPath))
                return await reader.ReadToEndAsync();
           
        }

        public void SaveText(string filename, string text)
        {
            var documentsPath = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            var fullPath = Path.Combine(documentsPath, filename);
            File.WriteAllText(fullPath, text);
        }

    }
}
