// Stand-in for Mono.Android and Xamarin.Forms.Platform.Android, which can't be had here: the types
// that MainActivity and the Droid files name. Forms.Init sets Xamarin.Forms' platform services to this
// machine's (Platform.cs), and LoadApplication puts the app on the text screen (Screen.cs).
using System;
using Android.App;
using Android.OS;
using Xamarin.Forms.Platform.Android;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
    }

    public class Activity
    {
        /// <summary>
        /// What the device does to start the activity.
        /// </summary>
        public void Launch()
        {
            OnCreate(new Bundle());
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : Activity
    {
        protected void LoadApplication(Application application)
        {
            Screen.Load(application);
        }
    }
}

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static void Init(Activity activity, Bundle bundle)
        {
            Platform.Android.Platform.Init();
        }
    }
}
