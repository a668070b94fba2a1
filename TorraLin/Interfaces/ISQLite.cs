using System;
using SQLite;//PCL
using Xamarin.Forms; //Xamarin

/// <summary>
/// Interface describing the Platform-specific implementation of ISQLite connections
/// </summary>
namespace TorraLin.Interfaces
{
    /// <summary>
    /// Interface for Platform-specific implementations of ISQLite
    /// </summary>
    public interface ISQLite
    {
        /// <summary>
        /// Returns SQLiteAsyncConnection object for specified Platform
        /// Should contain the following optiosn:
        /// 1. DB File Path
        /// 2. Store Date as String
        /// 3. SQLite3 
        /// </summary>
        /// <returns>Appropriate SQLiteAsyncConnection for specified platform</returns>
        SQLiteAsyncConnection GetConnection();
    }
}
