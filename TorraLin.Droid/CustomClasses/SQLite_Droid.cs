/*
 * Opens the app's SQLite database for shared code. The Dependency attribute lets DependencyService
 * resolve ISQLite to this class.
 */
using System.IO;

using Xamarin.Forms;

using SQLite;
using TorraLin.Droid.CustomClasses;
using TorraLin.Interfaces;
using System;
using Android.App;

[assembly: Dependency(typeof(SQLite_Droid))]
namespace TorraLin.Droid.CustomClasses
{
    public class SQLite_Droid : ISQLite
    {
        public SQLite_Droid() { }
        public SQLiteAsyncConnection GetConnection()
        {
            var sqliteFilename = "TorraLinDB.db3";
            var documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            var path = Path.Combine(documentsPath, sqliteFilename);
            // The true argument stores DateTime values as ticks.
            return new SQLiteAsyncConnection(path, true);
        }
    }
}
