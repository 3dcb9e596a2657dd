/*
 * Holds app-wide static state and helpers for connectivity tracking, update prompts, loading and
 * progress panels, logging, device-log upload and screen-dependent font sizing. IsConnected
 * compares the live connection state with the cached HasInternet flag and, when they differ,
 * queues ConnectivityChanged. ConnectivityChanged refreshes the flag, swaps the toolbar icon and
 * syncs contacts when online, and DisplayConnectivityMsg reports from that same flag. Main,
 * Functions and Height are static fields read by several methods, so they need to be set before
 * those methods run. Logging and the uploaded device log both go through Functions.
 */
using System;
using System.Threading.Tasks;
using Plugin.Connectivity;
using TorveNo.PRIVOVIO.Core.Connection;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace TorveNo.PRIVOVIO.Core
{
    public class Lib
    {
        #region Static Fields

        public static string AppTitle = "TorveNo PRIVOVIO";
        public static string AppVersion = "V1.23.170522";
       
        /// <summary>
        /// Shared counter for CheckForUpdate; it persists across calls so the update prompt can be
        /// spaced out over several replies.
        /// </summary>
        public static long UpdateMsgCount = 0;
        public static string LastScanStatus = "";

        public static string ThemeColourHex = "#E00023";
        /// <summary>
        /// Computed once from ThemeColourHex when the type initialises, so assigning a new hex
        /// string later does not change this colour.
        /// </summary>
        public static Color ThemeColour = Color.FromHex(ThemeColourHex);

        /// <summary>
        /// Stays 0 until set elsewhere, and while it is 0 FontSize applies no enlargement.
        /// </summary>
        public static double Width = 0;
        public static double Height = 0;
        public static double Density = 0;

        public static string DeviceUID = "";

        public static   INativeFunctions Functions;
        public static TorveNo.PRIVOVIO.Core.Schema.AppConfig  AppConfig;
        public static Main  Main;

        #endregion

        #region Public Functions

        /// <summary>
        /// Defaults to false, so it reads as offline until ConnectivityChanged has run at least
        /// once.
        /// </summary>
        public static bool HasInternet;

        public static bool IsConnected()
        {
            bool connected = CrossConnectivity.Current.IsConnected;
            if (HasInternet != connected)
            {
                // Refresh is queued on the main thread only when the cached flag differs from the
                // live state, so this returns the live value even before HasInternet catches up.
                Device.BeginInvokeOnMainThread(async () => { await ConnectivityChanged(); });
            }
            return connected;
        }

        public static async Task ConnectivityChanged()
        {
            // Set before the try block, so the cached flag is updated even if the toolbar lookup
            // or the contact sync throws.
            HasInternet = CrossConnectivity.Current.IsConnected;

            try
            {
                // The first toolbar item on Main is treated as the connectivity indicator, so its
                // icon is swapped here; callers run this on the main thread.
                ToolbarItem ti = Main.ToolbarItems[0];

                if (HasInternet)
                {
                     ti.Icon = "connection.png";

                     // Contacts are synced only on the offline-to-online path; going offline just
                     // changes the icon.
                     await DB.SyncContacts();
                }
                else
                {
                    ti.Icon = "no_connection.png";
                }
            }
            catch (Exception ex)
            {
                Lib.WriteToLog("Lib.ConnectivityChanged", ex.Source, ex.Message);
            }
        }


        public static async Task DisplayConnectivityMsg()
        {
            if (HasInternet)
            {
                await Main.DisplayAlert("Connectivity", "You are connected to the TorveNo service via the internet connection on this device.", "OK");
            }
            else
            {
                await Main.DisplayAlert("Connectivity", "Cannot connect to the TorveNo service. Please check your internet connectivity.", "OK");
            }
        }

        public static async Task CheckForUpdate(string LatestVersion, long ReminderInterval)
        {
            // A ReminderInterval of 0 disables update prompts entirely and leaves the counter
            // unchanged.
            if (ReminderInterval == 0) return;

            try
            {
                if (LatestVersion != AppVersion)
                {
                    // Example with ReminderInterval 3: the counter goes 0 (prompt), 1, 2, then 3
                    // is reset to 0 (prompt), so prompts appear on the 1st, 4th and 7th replies.
                    if (UpdateMsgCount == ReminderInterval) UpdateMsgCount = 0;

                    if (UpdateMsgCount == 0)
                    {
                        if (await Main.detailPage.DisplayAlert("UPDATE", "A new version of this app is available." + Lib.vbCrLf(1) + "Do you want to update now?", "Yes", "No"))
                        {
                            // Contacts are synced before the store page opens, and only when the
                            // user answers Yes.
                            await DB.SyncContacts();

                            if (Device.RuntimePlatform == "iOS")
                                 Device.OpenUri(new Uri("https://itunes.apple.com/app/idYOUR_APP_STORE_ID"));
                            else if (Device.RuntimePlatform == "Android")
                                Device.OpenUri(new Uri("https://play.google.com/store/apps/details?id=YOUR_PACKAGE_ID"));
                        }
                    }

                    // The counter is raised on every reply that reports an update, so the prompt
                    // comes back once every ReminderInterval replies.
                    UpdateMsgCount += 1;
                }
            }
            catch (Exception ex)
            {
                Lib.WriteToLog("", ex.Source, ex.Message);
            }
        }


        public static string vbCrLf(int count = 1)
        {
            string res = Environment.NewLine;

            // The loop starts at 2 because the first newline is already in res, so a count of 3
            // gives three newlines, while 0 or a negative count still gives one.
            for (int i = 2; i <= count; i++) res += Environment.NewLine;

            return res;
        }

        #endregion

        #region UI Functions

        public static NavigationPage ConfigurePage(Page p)
        {
            return new NavigationPage(p);
        }


        public static void ShowBusy(object container, string txt = "Loading")
        {
            // The casts throw InvalidCastException if the returned controls are not a Frame and a
            // Label.
            var p = (Frame)CF.FindControl(container, "LoadingPanel");
            var lbl = (Label)CF.FindControl(p, "lblLoadingStatus");
            lbl.Text = txt;
            p.IsVisible = true;
        }


        public static void HideBusy(object container)
        {
            var p = (Frame)CF.FindControl(container, "LoadingPanel");
            p.IsVisible = false;
        }


        public static async Task ShowProgress(object container, double value, string txt)
        {
            var p = (Frame)CF.FindControl(container, "ProgressPanel");
            var pb = (ProgressBar)CF.FindControl(p, "ProgressBar");
            // A length of 0 moves the bar straight to value, and Xamarin progress bars use the
            // range 0 to 1.
            await pb.ProgressTo(value, 0, Easing.Linear);
            var lbl = (Label)CF.FindControl(p, "lblProgressStatus");
            lbl.Text = txt;
            p.IsVisible = true;
        }


        public static void HideProgress(object container)
        {
            var p = (Frame)CF.FindControl(container, "ProgressPanel");
            p.IsVisible = false;
        }

        #endregion

        #region Logging

        public static void WriteToLog(string method_name, string source, string txt)
        {
            // Fire-and-forget: the caller returns at once, the write runs on the thread pool, and
            // any failure inside it is never seen by the caller.
            Task.Run(async () => { await  Functions.WriteToLog(method_name + " - " + source + " - " + txt);} );
        }

        


        public static string GenerateDeviceLog()
        {
            string device_info = "";

            device_info += "Manufacturer:\t\t" + DeviceInfo.Manufacturer + vbCrLf();
            device_info += "Model:\t\t\t" + DeviceInfo.Model + vbCrLf();
            device_info += "Version:\t\t\t" + DeviceInfo.VersionString + vbCrLf();
            device_info += "Platform:\t\t\t" + DeviceInfo.Platform.ToString() + vbCrLf();
            device_info += "Idiom:\t\t\t" + DeviceInfo.Idiom.ToString() + vbCrLf();
            device_info += "Type:\t\t\t" + DeviceInfo.DeviceType.ToString() + vbCrLf();

            // Two newlines leave a blank line between the device header and the stored log text.
            device_info += "App Version:\t\t" + AppVersion + vbCrLf(2);


            string log = "";
            // The calling thread blocks until ReadLog finishes. Running the read inside Task.Run
            // keeps its continuation off the caller's synchronisation context. A failure surfaces
            // here as an AggregateException.
            Task.Run(async () =>
            {
                string temp = await Functions.ReadLog();
                log = device_info + temp;
            }).Wait();

            return log;
        }


        public static async Task<bool> UploadDeviceLog()
        {
            try
            {
                Request req = new Request(DB.Credentials);

                req.SetObjectType("Handlers.Torveno");
                req.SetAction("UploadDeviceLog");

                req.SetParameter("DeviceId", DB.Licence.DeviceId.ToString());
                req.SetParameter("LogData", GenerateDeviceLog());

                // Returns whatever Send reports; any exception while building or sending the
                // request is logged and turned into false.
                return await req.Send(false);
            }
            catch (Exception ex)
            {
                WriteToLog("Lib.UploadDeviceLog", ex.Source, ex.Message);
                return false;
            }
        }

        #endregion

        #region Device Specifc Functions

        public static  double FontSize(NamedSize size = NamedSize.Default)
        {

            // Only screens taller than 900 are enlarged: Default and Small map to Medium, Medium
            // maps to Large, and every other size falls through unchanged. For example, with
            // Height 1000, Small returns the Medium label size.
            if (Height > 900)
            {
                switch (size)
                {
                    case NamedSize.Default:
                    case NamedSize.Small: return Device.GetNamedSize(NamedSize.Medium, typeof(Label));

                    case NamedSize.Medium: return Device.GetNamedSize(NamedSize.Large, typeof(Label));
                }
            }

            return Device.GetNamedSize(size, typeof(Label));
        }

        #endregion
    }
}
