using System;
using System.IO;
using Xamarin.Forms.Platform.Android;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorraLin.Tests
{
    /// <summary>Starts the app as the launcher does, with HOME in a fresh temp folder.</summary>
    public class AppRun : IDisposable
    {
        public readonly string Home = Path.Combine(Path.GetTempPath(), "torralin-test-" + Guid.NewGuid().ToString("N"));

        public AppRun()
        {
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("HOME", Home);
        }

        public string Start(string shows = "Login")
        {
            Host.Crashes.Clear();
            Host.Launch(typeof(TorraLin.Droid.MainActivity).Assembly);
            return Screen.WaitFor(shows);
        }

        public string Do(string command) => Screen.Do(command);

        public string WaitFor(string text) => Screen.WaitFor(text);

        public void Dispose()
        {
            Host.Stop();
            Directory.Delete(Home, true);
            Assert.Empty(Host.Crashes);
        }
    }
}
