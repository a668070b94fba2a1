// Stand-in for the Android API on the host stand-in: the members of Android.App, Android.OS,
// Android.Content, Android.Runtime, Android.Views, Android.Widget and AndroidX that the Droid head
// calls, and no others. Activities are created and driven by the host (Xamarin.Forms.Platform.Android.Host).
using System;
using System.IO;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Xamarin.Forms.Platform.Android;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
    }

    public class Activity : Context
    {
        /// <summary>Called by the host when the activity is created.</summary>
        protected virtual void OnCreate(Bundle savedInstanceState) { }

        public virtual void OnCreate(Bundle savedInstanceState, PersistableBundle persistentState) => OnCreate(savedInstanceState);

        protected virtual void OnResume() { }

        public void StartActivity(Intent intent) => Host.StartActivity(intent.ActivityType);

        internal void Create() => OnCreate(new Bundle(), null);

        internal void Resume() => OnResume();
    }

    public static class Application
    {
        public static Context Context { get; } = new Context();
    }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Android.App.Activity { }
}

namespace Android.OS
{
    public class Bundle { }

    public class PersistableBundle { }

    public static class Environment
    {
        public static string DirectoryDownloads => "Download";

        /// <summary>The public folder of that name under $HOME, made when missing.</summary>
        public static Java.IO.File GetExternalStoragePublicDirectory(string type)
        {
            var path = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), type);
            Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string path) => Path = path;
        public string Path { get; }
    }
}

namespace Android.Content
{
    public class Context { }

    public class Intent
    {
        public Intent(Context packageContext, Type type) => ActivityType = type;
        internal Type ActivityType { get; }
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }
}

namespace Android.Views
{
    public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3 }

    public class MotionEvent
    {
        readonly float x, y;

        public MotionEvent(MotionEventActions action, float x, float y)
        {
            Action = action;
            this.x = x;
            this.y = y;
        }

        public MotionEventActions Action { get; }
        public float GetX() => x;
        public float GetY() => y;
    }

    public class View
    {
        public View(Context context) => Context = context;

        public Context Context { get; }
        public int Width { get; private set; }
        public int Height { get; private set; }

        /// <summary>Called by the host when it lays the view out.</summary>
        public void Layout(int width, int height)
        {
            int oldWidth = Width, oldHeight = Height;
            Width = width;
            Height = height;
            OnSizeChanged(width, height, oldWidth, oldHeight);
        }

        protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh) { }

        protected virtual void OnDraw(Canvas canvas) { }

        public virtual bool OnTouchEvent(MotionEvent e) => false;

        /// <summary>The text screen shows no pixels, so no frame is drawn.</summary>
        public void Invalidate() { }
    }
}

namespace Android.Widget
{
    public class ImageView : Android.Views.View
    {
        public ImageView(Context context) : base(context) { }
    }
}
