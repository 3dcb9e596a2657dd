/*
 * Builds the settings page in code each time it appears: three checkboxes seeded from
 * Lib.AppConfig, a button that opens the Events page, and a row with Sync Data and Reset App
 * buttons. When the page disappears, Save reads the checkboxes back by their IDs into
 * Lib.AppConfig and writes it through DB.Con.Update. The IDs given to the CheckBoxItems must
 * therefore match the ones Save looks up. Reset is refused while any contact is still
 * unsynchronised; otherwise it needs the user's confirmation.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Linq;

namespace TorveNo.PRIVOVIO.Core
{
    public class Settings
        :ContentPage
    {
        public Settings()
        {
            Title = Lib.AppTitle;
        }
        /// <summary>
        /// Controls are rebuilt on every appearance, so checkbox states are re-read from
        /// Lib.AppConfig each time. CreateControls is tried up to three times and the loop stops at
        /// the first success; if all three fail, Content is left as the error layout.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            for (int i = 1; i <= 3; i++)
            {
                if (CreateControls()) break;
            }
        }
        /// <summary>
        /// Returns true once the whole layout is assigned to Content. On any exception it logs the
        /// error, replaces Content with CF.FormLayoutError and returns false, so that OnAppearing
        /// can try again.
        /// </summary>
        private bool CreateControls()
        {
            try
            {
                //build settings list
                StackLayout lstSettingsWrap=new StackLayout() {Padding=new Thickness(10), VerticalOptions = LayoutOptions.FillAndExpand};
                var settingItems = new ObservableCollection<CheckBoxItem>();
                // These ID strings are the keys Save passes to CF.FindControl; renaming one here
                // without changing it there makes Save fail on that lookup.
                settingItems.Add(new CheckBoxItem() {ID ="FullDetails",Name="Display full contact details after scan",Selected= Lib.AppConfig.ShowFullDetails });
                settingItems.Add(new CheckBoxItem() {ID ="RestrictBarcode",Name="Restrict to the standard barcode type",Selected= Lib.AppConfig.RestrictBarcode });
                settingItems.Add(new CheckBoxItem() {ID ="TryHarder",Name="Improve barcode detection (slower scanning)",Selected= Lib.AppConfig.TryHarder });
                lstSettingsWrap.Children.Add(new CheckBoxList("lstSettings", settingItems));

                StackLayout lstEventsWrap = new StackLayout() { Padding = new Thickness(10, 0) };
                var lstEvents = CF.CreateButton(
                    AutomationId: "btnEventList",
                    Text: "Add New Licence / Change Event");

                // Each rebuild creates new button objects, so click handlers are attached to fresh
                // controls and do not stack up across appearances.
                lstEvents.Clicked += async (sender, e) =>
                {
                    await Navigation.PushAsync(new Events());
                };
                lstEvents.HorizontalOptions = LayoutOptions.FillAndExpand;
                lstEventsWrap.Children.Add(lstEvents);

                StackLayout buttons = new StackLayout() { Orientation = StackOrientation.Horizontal, Padding = new Thickness(10, 0, 10, 10), HorizontalOptions = LayoutOptions.FillAndExpand };
                var btnSync = CF.CreateButton(AutomationId: "btnSyncData", Text: "Sync Data");
                btnSync.Clicked += async (sender, e) =>
                {
                    await Navigation.PushAsync(new SyncLog());
                };
                btnSync.HorizontalOptions = LayoutOptions.FillAndExpand;
                buttons.Children.Add(btnSync);

                var btnReset = CF.CreateButton(AutomationId: "btnReset", Text: "Reset App");
                btnReset.HorizontalOptions = LayoutOptions.FillAndExpand;
                btnReset.Clicked += async (sender, e) =>
                {
                    await ResetApp();
                };
                buttons.Children.Add(btnReset);
                //Page Layout
                var page = new StackLayout();
                page.Children.Add(CF.CreateHeader("Settings", false));
                page.Children.Add(lstSettingsWrap);
                page.Children.Add(lstEventsWrap);
                page.Children.Add(buttons);
                Content = CF.CreateFormLayout(page);
            }
            catch (Exception x)
            {
                Lib.WriteToLog("Settings.CreateControls", x.Source, x.Message);
                Content = CF.FormLayoutError("Settings");
                return false;
            }
            return true;
        }
        /// <summary>
        /// A contact counts as unsynchronised if it is not downloaded, not uploaded or still dirty.
        /// A single such row blocks the reset before the confirmation is ever shown.
        /// </summary>
        async Task ResetApp()
        {
            //check that all records have been uploaded
            var dirties = await DB.Con.Connection().Table<Schema.Contact>().Where(i => !i.Downloaded || !i.Uploaded || i.IsDirty).ToListAsync();
            if (dirties.Count > 0)
            {
                await DisplayAlert("Prohibited", "You cannot reset the app while you have unsynchronised data.", "OK");
                return;
            }
            bool result = await DisplayAlert("WARNING!", "Resetting the application will clear all locally stored data." + Lib.vbCrLf(2) + "Do you wish to proceed?", "Yes", "No");
            if (result)
            {
                // No data is deleted in this method itself. The reset is carried out by clearing
                // Lib.Main and replacing the whole main page, which discards the current
                // navigation stack.
                Lib.Main = null;
                Application.Current.MainPage = Lib.ConfigurePage(new SplashScreen(true));
            }
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Save is started on a background task and is not awaited, so the page finishes
            // disappearing before the configuration is written. Any failure is reported only
            // through the log inside Save.
            Task.Run(async () =>
            {
                await Save();
            });
        }
        /// <summary>
        /// Copies the three checkbox states into Lib.AppConfig in order, then persists the object.
        /// If a lookup or cast throws partway, the settings already copied stay changed in memory,
        /// Update is never reached, and the error is only logged.
        /// </summary>
        async Task Save()
        {
            try
            {
                CheckBoxItem itm = (CheckBoxItem)CF.FindControl(Content, "FullDetails");
                Lib.AppConfig.ShowFullDetails = itm.Selected;
                itm = (CheckBoxItem)CF.FindControl(Content, "RestrictBarcode");
                Lib.AppConfig.RestrictBarcode = itm.Selected;
                itm = (CheckBoxItem)CF.FindControl(Content, "TryHarder");
                Lib.AppConfig.TryHarder = itm.Selected;
                await DB.Con.Update(Lib.AppConfig);
            }
            catch (Exception e)
            {
                Lib.WriteToLog("Settings.Save", e.Source, e.Message);
            }
        }
        private async void OnEventListClicked(object sender, EventArgs e) { await Navigation.PushAsync(new Events()); }
        private async void OnSyncDataClicked(object sender, EventArgs e) { await Navigation.PushAsync(new SyncLog()); }
        private async void OnResetClicked(object sender, EventArgs e) { await ResetApp(); }
    }
}
