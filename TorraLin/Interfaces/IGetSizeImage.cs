using System;
using System.Threading.Tasks;

namespace TorraLin.Interfaces
{
    /// <summary>
    /// Platform-specific service; the shared code only sees the two floats in the returned tuple,
    /// first horizontal then vertical.
    /// </summary>
    public interface IGetSizeImage
    {
		/// <summary>
		/// Returns the (horizontal,vertical) pixel density tuple object representation of a image specified
		/// </summary>
		/// <param name="path">String represetning either a filepath</param>
		/// <returns>Tuple<float,float> Object representing (horizontal,vertical) pixel density of the image specified by filepath</returns>
        Task<Tuple<float, float>> GetSizeImage(string path);
    }
}
