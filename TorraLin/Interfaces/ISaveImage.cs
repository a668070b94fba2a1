using System.Threading.Tasks;

namespace TorraLin.Interfaces
{
    /// <summary>
    /// Platform-specific image saving. PopulateModifiedImage prepares the data that
    /// SaveModifiedImage writes, so it is meant to be called first; SaveDrawOverImage returns a
    /// file path rather than a success flag.
    /// </summary>
    public interface ISaveImage
    {
		/// <summary>
		/// Platform-specific implementation for saving an image with the custom-drawn content
		/// </summary>
		/// <returns>Bool : Whether or not image creation was successful or not</returns>
		bool SaveModifiedImage();

		/// <summary>
		/// Populates the data that will be used when saving the platform-specific modified img object
		/// </summary>
		void PopulateModifiedImage();

		/// <summary>
		/// Platform specific implementation of drawing a transparent image over drawn content
		/// and saving to the filesystem
		/// </summary>
		/// <returns>Filepath to the image</returns>
		Task<string> SaveDrawOverImage();
    }
}
