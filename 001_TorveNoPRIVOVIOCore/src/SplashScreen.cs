/*
 * A start page that shows a logo and, after a one-second delay off the UI thread, optionally
 * deletes the database. Process then runs on the main thread: it checks that the database exists
 * and applies version upgrades in sequence. If the database is missing or any step throws, it
 * creates the database. Success moves on to PassCode; failure shows an alert and writes a log
 * entry.
 */
using System;
using System.Threading.Tasks;
using TorveNo.PRIVOVIO.Core.Schema;
using SQLite;
using Xamarin.Forms;

namespace TorveNo.PRIVOVIO.Core
{
    public class SplashScreen : ContentPage
    {
        protected override bool OnBackButtonPressed() { return true; }

        /// <summary>
        /// When reset is true, the deletion is awaited in the same task before Process is
        /// scheduled, so the existence check always follows it.
        /// </summary>
        public SplashScreen(bool reset = false)
        {
            Title = Lib.AppTitle;

            NavigationPage.SetHasBackButton(this, false);

            CreateControls();

            // The constructor returns at once. Process is sent back to the main thread because it
            // pushes pages and shows alerts.
            Task.Run(async () => {
                await Task.Delay(1000);

                if (reset)
                {
                    await DB.Con.Delete();
                }

                Device.BeginInvokeOnMainThread(async () => { await Process(); });
            });
        }

        private void CreateControls()
        {
            StackLayout main = new StackLayout() { VerticalOptions = LayoutOptions.CenterAndExpand };

            main.Children.Add(new Image() { Source = "splashscreen.png", WidthRequest = 200, HeightRequest = 200 });

            StackLayout bottom = new StackLayout() { Padding = 10 };

            bottom.Children.Add(new Label() { Text = "Powered by Contoso", FontSize = Lib.FontSize(NamedSize.Medium), TextColor = Color.White, VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.CenterAndExpand });

            StackLayout sl = new StackLayout() { BackgroundColor= Lib.ThemeColour };

            sl.Children.Add(main);

            sl.Children.Add(bottom);

            Content = sl;
        }

        private async Task Process()
        {
            bool ok = await DB.Con.Exists();

            if(ok)
            {
                //check db version:
                try
                {
                    DBVersion ver = await DB.Con.Connection().Table<DBVersion>().FirstOrDefaultAsync();

                    if (ver != null)
                    {
                        // Both checks test the same object in order, so a version 1 database
                        // becomes 2 and then 3 in a single start. Version 3, or any other number,
                        // matches neither check.
                        if (ver.Num == 1) { await ProcessV2Update(ver); }
                        if (ver.Num == 2) { await ProcessV3Update(ver); }
                    }
                }
                catch
                {
                    // Any exception while reading or upgrading marks the database as unusable, so
                    // Create is attempted next.
                    ok = false;
                }
            }

            if (!ok)
            {
                ok = await DB.Con.Create();
            }

            if (ok)
            {
                await Navigation.PushAsync(new PassCode());
            }
            else
            {
                // On this path the splash page stays shown with no retry, as the message says.
                await DisplayAlert("Error", "Failed to create or access the local database! Please restart the app to try again.", "OK");

                Lib.WriteToLog("SplashScreen.Process", "{manual}", "Failed to create or access the local database.");
            }
        }

        private async Task ProcessV2Update(DBVersion version)
        {
            // The step to version 2 adds the AppConfig table and rebuilds the DBVersion table
            // empty, which is why the row is inserted afterwards rather than updated.
            await DB.Con.Connection().CreateTableAsync<AppConfig>();

            await DB.Con.Connection().DropTableAsync<DBVersion>();

            await DB.Con.Connection().CreateTableAsync<DBVersion>();

            // The same row goes back in as version 2, so the version 3 step follows on this start.
            version.Num = 2;

            await DB.Con.Insert(version);
        }

        private async Task ProcessV3Update(DBVersion version)
        {
            // The step to version 3 keeps the DBVersion table, so the existing row is updated in
            // place.
            await DB.Con.Connection().CreateTableAsync<ScanLog>();
            
            version.Num = 3;

            await DB.Con.Update(version);
        }
    }
}
