/*
 * Starts Xamarin.Forms on the activity, registers the Droid implementations of the app's file,
 * image-saving, image-size and save/load interfaces, then loads the shared App.
 */
using Android.App;
using Android.OS;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using TorraLin.Droid.CustomControlsRenderer;
using TorraLin.Interfaces;

namespace TorraLin.Droid
{
    [Activity(Label = "TorraLin", Theme = "@style/MainTheme")]
    public class MainActivity : FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            Forms.Init(this, bundle);

            // These are registered before LoadApplication, so the App and its pages can resolve
            // them with DependencyService.Get.
            DependencyService.Register<IFileHelper, FileHelper_Droid>();
            DependencyService.Register<ISaveImage, DrawSave>();
            DependencyService.Register<IGetSizeImage, SizeImage_Droid>();
            DependencyService.Register<ISaveAndLoadAsync, SaveAndLoad>();

            LoadApplication(new App());
        }
    }
}
