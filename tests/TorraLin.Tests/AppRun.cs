using System;
using System.IO;
using System.Linq;
using DrupalStub;
using SQLite;
using Xamarin.Forms.Platform.Android;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorraLin.Tests
{
    /// <summary>
    /// Starts the app as the launcher does, with HOME in a fresh temp folder, and the server
    /// replacement in-process on a free loopback port when a test needs it.
    /// </summary>
    public class AppRun : IDisposable
    {
        public readonly string Home = Path.Combine(Path.GetTempPath(), "torralin-test-" + Guid.NewGuid().ToString("N"));
        public RunningDrupalServer Server;

        public AppRun(bool withServer = false)
        {
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("HOME", Home);
            Plugin.Geolocator.CrossGeolocator.Current.DevicePosition = null;
            Plugin.Media.CrossMedia.Current.NextPhotoPath = null;
            if (withServer)
            {
                Server = DrupalServer.StartAsync().GetAwaiter().GetResult();
                Server.Site.Log = TextWriter.Null;
            }
        }

        public string Start(string shows = "<Login>")
        {
            Host.Crashes.Clear();
            Host.Launch(typeof(TorraLin.Droid.MainActivity).Assembly);
            return Screen.WaitFor(shows);
        }

        public void Restart(string shows = "<Login>")
        {
            Host.Stop();
            Start(shows);
        }

        public string Do(string command) => Screen.Do(command);

        public string WaitFor(string text) => Screen.WaitFor(text);

        /// <summary>Waits until the text no longer shows; returns the screen.</summary>
        public string WaitGone(string text)
        {
            var until = DateTime.UtcNow.AddSeconds(20);
            string screen;
            while ((screen = Screen.Render()).Contains(text) && DateTime.UtcNow < until)
                System.Threading.Thread.Sleep(50);
            Assert.DoesNotContain(text, screen);
            return screen;
        }

        /// <summary>Saves the server's address through the Settings page, as a person does.</summary>
        public void SetServerUrl(string url)
        {
            Do("tap Settings");
            WaitFor("Save Settings");
            Do("type Server URL=" + url);
            Do("tap Save Settings");
            WaitFor("The settings were saved.");
            Do("tap OK");
            Do("back");
            WaitFor("<Login>");
        }

        /// <summary>Starts the app, points it at the server and logs in; returns the forms list.</summary>
        public string LogIn(string user = "inspector", string password = "secret1")
        {
            Start();
            SetServerUrl(Server.BaseUrl);
            Do("type User name=" + user);
            Do("type Password=" + password);
            Do("tap Login");
            return WaitFor("Last updated on");
        }

        /// <summary>Starts the server again at the same address, with the user's password changed there.</summary>
        public void RestartServerWithPassword(string user, string password) =>
            RestartServer(json => json["users"].AsArray().Single(u => (string)u["name"] == user)["password"] = password);

        /// <summary>Starts the server again at the same address, with its data changed as given.</summary>
        public void RestartServer(Action<System.Text.Json.Nodes.JsonNode> change)
        {
            var site = Server.Site;
            var data = Path.Combine(Home, "site.json");
            var json = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(site.DataFile));
            change(json);
            File.WriteAllText(data, json.ToJsonString());
            var url = Server.BaseUrl;
            Server.DisposeAsync().AsTask().GetAwaiter().GetResult();
            Server = DrupalServer.StartAsync(data, url.TrimEnd('/')).GetAwaiter().GetResult();
            Server.Site.Log = TextWriter.Null;
        }

        /// <summary>Opens an empty form of that title from its drafts page; returns its first section.</summary>
        public string OpenNewForm(string title, string shows = "Section>")
        {
            Do("tap " + title);
            WaitFor("<Add New>");
            Do("tap Add New");
            return WaitFor(shows);
        }

        /// <summary>Opens the first repeated-content item, names it, takes its photo if given, and saves it.</summary>
        public void FillFirstItem(string name, string photo = null)
        {
            Do("tap Show All");
            Do("tap Show");
            WaitFor("Item name *");
            Do("type Item name=" + name);
            if (photo != null)
            {
                Do("photo " + photo);
                Do("tap Take #2");
            }
            Do("tap Save");
            WaitFor("The form was saved as draft");
            Do("tap OK");
        }

        /// <summary>A small light-blue JPEG under HOME, as a camera would give.</summary>
        public string MakeJpeg(string name)
        {
            var path = Path.Combine(Home, name);
            using (var bitmap = new SkiaSharp.SKBitmap(400, 300))
            {
                using (var canvas = new SkiaSharp.SKCanvas(bitmap))
                    canvas.Clear(new SkiaSharp.SKColor(200, 220, 240));
                File.WriteAllBytes(path, bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 90).ToArray());
            }
            return path;
        }

        /// <summary>Waits until the app's database answers the query with the value.</summary>
        public void WaitForScalar<T>(T expected, string sql, params object[] args)
        {
            var until = DateTime.UtcNow.AddSeconds(20);
            while (!Equals(Scalar<T>(sql, args), expected))
            {
                if (DateTime.UtcNow > until)
                    Assert.Equal(expected, Scalar<T>(sql, args));
                System.Threading.Thread.Sleep(50);
            }
        }

        /// <summary>Reads the app's database as it stands.</summary>
        public T Scalar<T>(string sql, params object[] args)
        {
            using (var db = new SQLiteConnection(Path.Combine(Home, "TorraLinDB.db3")))
                return db.ExecuteScalar<T>(sql, args);
        }

        public void Execute(string sql, params object[] args)
        {
            using (var db = new SQLiteConnection(Path.Combine(Home, "TorraLinDB.db3")))
                db.Execute(sql, args);
        }

        public void Dispose()
        {
            Host.Stop();
            // The next run starts as a new process would, with debug mode off until its settings say otherwise.
            global.debugMode = false;
            Server?.DisposeAsync().AsTask().GetAwaiter().GetResult();
            Directory.Delete(Home, true);
            Assert.Empty(Host.Crashes);
        }
    }
}
