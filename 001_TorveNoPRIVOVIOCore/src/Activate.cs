/*
 * Provides a page where the user enters a licence code, reviews the licence it resolves to, and
 * confirms it to switch the app to the Main page. Each time the page appears, its controls are
 * rebuilt. LOOKUP runs Validate, which tries the local Licence table first and only then asks a
 * new Licence to validate the code online, leaving the outcome in _Licence and _Exists. CONFIRM
 * runs ActivateCode, which depends on that state: it stores the licence only if it was not found
 * locally, applies it and replaces the main page. CANCEL swaps the panels back so another code can
 * be tried.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using TorveNo.PRIVOVIO.Core.Schema;
using Xamarin.Forms;

namespace TorveNo.PRIVOVIO.Core
{
    public class Activate : ContentPage
    {
        /// <summary>
        /// Set by Validate when the code is already in the local Licence table, and read by
        /// ActivateCode to skip the insert.
        /// </summary>
        private bool _Exists;
        /// <summary>
        /// Licence found locally or built and validated by Validate, then stored and applied by
        /// ActivateCode.
        /// </summary>
        private Licence _Licence;

        public Activate()
        {
            Title = Lib.AppTitle;
        }

        /// <summary>
        /// Builds a fresh set of controls and assigns them to Content each time the page appears,
        /// so text typed earlier and the visible panel are reset.
        /// </summary>
        protected override void OnAppearing()
        {
            CreateControls();
        }

        private void CreateControls()
        {
            // Validate and Cancel later pass this same "pnlLookup" string to CF.FindControl, so
            // the two must be renamed together.
            StackLayout pnlLookup = new StackLayout() {AutomationId = "pnlLookup", Padding = new Thickness(10), VerticalOptions = LayoutOptions.FillAndExpand};
            Label lblLookup       = new Label() { Text = "Please enter a licence code below and click the 'LOOKUP' button.", HeightRequest = 50, FontSize = Lib.FontSize(NamedSize.Medium), HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Start };
            pnlLookup.Children.Add(lblLookup);

            var codebox = CF.CreateTextBox("txtCode", "");
            StackLayout pnlLine = new StackLayout() {Orientation = StackOrientation.Horizontal};
            pnlLookup.Children.Add(pnlLine);

            pnlLine.Children.Add(CF.CreateFrame(codebox));
            var btnLookup = CF.CreateButton("btnLookup", "LOOKUP");
            btnLookup.WidthRequest = 100;
            btnLookup.Clicked     += async (sender, e) =>    { await Validate();  };
            pnlLine.Children.Add(btnLookup);

            // Starts hidden. A successful Validate shows it and hides the lookup panel, and Cancel
            // reverses that.
            StackLayout pnlResults = new StackLayout() { AutomationId = "pnlResults", Padding = new Thickness(10), VerticalOptions = LayoutOptions.FillAndExpand, IsVisible = false };
            Label lblResults = new Label() { Text = "Please review the details below and click 'CONFIRM' to proceed.", HeightRequest = 50, FontSize = Lib.FontSize(NamedSize.Medium), HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Start };
            pnlResults.Children.Add(lblResults);

            var lblDetails = CF.CreateLabel("lblDetails");
            lblDetails.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label));
            lblDetails.HorizontalOptions = LayoutOptions.FillAndExpand;
            lblDetails.HorizontalTextAlignment = TextAlignment.Center;
            lblDetails.VerticalOptions = LayoutOptions.FillAndExpand;
            lblDetails.VerticalTextAlignment = TextAlignment.Center;
            lblDetails.BackgroundColor = Color.WhiteSmoke;
            lblDetails.Margin = new Thickness(0, 10, 0, 0);
            pnlResults.Children.Add(lblDetails);
            StackLayout pnlButton = new StackLayout() { Orientation = StackOrientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            pnlResults.Children.Add(pnlButton);

            var btnCancel = CF.CreateButton("btnCancel", "CANCEL"); btnCancel.HorizontalOptions = LayoutOptions.FillAndExpand; btnCancel.Clicked += (sender, e) => { Cancel(); }; pnlButton.Children.Add(btnCancel);
            // CONFIRM can only be reached after a successful Validate, because its panel stays
            // hidden until then.
            var btnActivate = CF.CreateButton("btnActicate", "CONFIRM"); btnActivate.HorizontalOptions = LayoutOptions.FillAndExpand; btnActivate.Clicked += async (sender, e) => { await ActivateCode(); }; pnlButton.Children.Add(btnActivate);

            StackLayout pnlTopLayout = new StackLayout();
            pnlTopLayout.Children.Add(CF.CreateHeader("Activate", false));

            pnlTopLayout.Children.Add(pnlLookup);
            pnlTopLayout.Children.Add(pnlResults);
            Content = CF.CreateFormLayout(pnlTopLayout);

            codebox.Focus();
        }

        /// <summary>
        /// Checks connectivity, resolves the typed code to a licence, and either shows its details
        /// for confirmation or clears the code after an alert.
        /// </summary>
        private async Task Validate()
        {
            // The check runs before ShowBusy, so this early return leaves no busy indicator
            // behind.
            if (!Lib.IsConnected())
            {
                await DisplayAlert("Error", "You must be connected to the internet to activate a licence code." + Lib.vbCrLf(1) + "Please connect and try again.", "OK");
                return;
            }

            Lib.ShowBusy(Content, "Loading");

            try
            {
                StackLayout pnlLookup = (StackLayout)CF.FindControl(this.Content, "pnlLookup");
                StackLayout pnlResults = (StackLayout)CF.FindControl(this.Content, "pnlResults");
                Entry txtCode = (Entry)CF.FindControl(this.Content, "txtCode");
                Label lblDetails = (Label)CF.FindControl(this.Content, "lblDetails");

                // Upper-cases the code and writes it back to the box, so both the local match and
                // the online validation use that form. For example, "ab12" becomes "AB12".
                txtCode.Text = txtCode.Text.ToUpper();

                bool Result = false;

                // The local table is searched first, and a code found here is accepted without
                // going online.
                _Licence = await DB.Con.Connection().Table<Licence>().Where(i => i.Code == txtCode.Text).FirstOrDefaultAsync();

                if (_Licence != null)
                {
                    _Exists = true;
                    Result = true;
                }
                else
                {
                    _Licence = new Licence();
                    // Passes an empty first argument. The login page passes the username in this
                    // position.
                    Result = await _Licence.Validate("", txtCode.Text);
                }

                if (Result)
                {
                    lblDetails.Text = _Licence.DeviceIdentity();
                    lblDetails.Text += Lib.vbCrLf(1) + _Licence.ContactOrg;
                    // Event name and dates are added only for a licence with a positive EventId.
                    if (_Licence.EventId > 0)
                    {
                        lblDetails.Text += Lib.vbCrLf(1) + _Licence.EventName;
                        lblDetails.Text += Lib.vbCrLf(1) + _Licence.DateOpen + " - " + _Licence.DateClose;
                    }

                    pnlLookup.IsVisible = false;
                    pnlResults.IsVisible = true;
                }
                else
                {
                    await DisplayAlert("Error", "Your licence code is invalid or has already been activated on another device." + Lib.vbCrLf(1) + "Please try again.", "OK");
                    // A failed lookup clears the code box, and the lookup panel stays visible.
                    txtCode.Text = "";
                }
            }
            catch (Exception ex)
            {
                // Errors are logged without an alert. The HideBusy call below still runs because
                // it comes after the catch.
                Lib.WriteToLog("Activate.Validate", ex.Source, ex.Message);
            }

            Lib.HideBusy(Content);
        }

        /// <summary>
        /// Returns to the lookup panel. Any error is swallowed.
        /// </summary>
        private void Cancel()
        {
            try
            {
                StackLayout pnlLookup = (StackLayout)CF.FindControl(this.Content, "pnlLookup");
                StackLayout pnlResults = (StackLayout)CF.FindControl(this.Content, "pnlResults");

                pnlLookup.IsVisible = true;
                pnlResults.IsVisible = false;
            }
            catch { }
        }

        private async Task ActivateCode()
        {
            try
            {
                Lib.ShowBusy(Content, "Loading");

                // Inserts only licences that were not already in the table, so confirming a
                // locally found code adds no second row.
                if (!_Exists)
                {
                    await DB.Con.Insert(_Licence);
                }

                // The licence is applied before Main is constructed on the next line.
                DB.SetVariables(_Licence);
                Lib.WriteToLog("Activate.ActivateCode", "{manual}", "Licence activated.");
                // Assigning MainPage replaces the root page instead of pushing onto it, so this
                // page cannot be returned to by navigating back.
                Xamarin.Forms.Application.Current.MainPage = new Main();
            }
            catch (Exception ex)
            {
                Lib.WriteToLog("Activate.ActivateCode", ex.Source, ex.Message);
            }
        }
    }
}
