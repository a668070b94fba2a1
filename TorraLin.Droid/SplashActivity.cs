/*
 * Launcher activity shown with the splash theme. On resume it starts MainActivity, and NoHistory
 * keeps the splash out of the back stack.
 */
using System.Threading.Tasks;

using Android.App;
using Android.OS;
using Android.Content;

using AndroidX.AppCompat.App;

namespace TorraLin.Droid
{
    [Activity(Theme = "@style/MyTheme.Splash", MainLauncher = true, NoHistory = true)]
    public class SplashActivity : AppCompatActivity
    {

        public override void OnCreate(Bundle savedInstanceState, PersistableBundle persistentState)
        {
            base.OnCreate(savedInstanceState, persistentState);
        }

        protected override void OnResume()
        {
            base.OnResume();

            Task startupWork = new Task(() =>
            {
            });
            // The continuation runs on the UI synchronization context once the empty startup task
            // completes, so StartActivity is called from the UI thread.
            startupWork.ContinueWith(t =>
            {
                StartActivity(new Intent(Application.Context, typeof(MainActivity)));
            },
            TaskScheduler.FromCurrentSynchronizationContext()
            );

            startupWork.Start();
        }

    }
}
