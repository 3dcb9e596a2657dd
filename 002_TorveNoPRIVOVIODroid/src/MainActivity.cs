/*
 * Starts the Android app. After Forms.Init, it hands the shared code its platform log functions
 * and local database through Lib and DB before LoadApplication, so App has both from its first
 * page.
 */
using Android.App;
using Android.OS;
using TorveNo.PRIVOVIO.Core;
using TorveNo.PRIVOVIO.Droid.Connection;
using TorveNo.PRIVOVIO.Droid.Functions;

namespace TorveNo.PRIVOVIO.Droid
{
    [Activity(Label = "TorveNo PRIVOVIO", MainLauncher = true)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);

            Lib.Functions = new NativeFunctions();
            DB.Con = new LocalDatabase();

            LoadApplication(new App());
        }
    }
}
