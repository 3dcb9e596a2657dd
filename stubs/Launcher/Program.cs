// Stand-in for the Android launcher: starts the app's main launcher activity on the UI thread, as the
// device would, then runs the typed commands from standard input on the text screen.
using System;
using System.Linq;
using Android.App;
using Xamarin.Forms.Platform.Android;

Activity activity = (Activity)Activator.CreateInstance(typeof(TorveNo.PRIVOVIO.Droid.MainActivity).Assembly.GetTypes()
    .First(t => t.GetCustomAttributes(typeof(ActivityAttribute), false).Cast<ActivityAttribute>().Any(a => a.MainLauncher)));
// The app's personal folder is the device user's home: the database and the log file go there.
Environment.CurrentDirectory = Environment.GetEnvironmentVariable("HOME");
UiThread.Start();
UiThread.Run(() => { activity.Launch(); return true; }, TimeSpan.FromMinutes(1));
Screen.Run(Console.In);
Environment.Exit(0);
