/*
 * Provides the sign-in page that pairs a device with a licence using a username and password. When
 * it is constructed, it looks for a locally stored licence marked Selected, and if one exists it
 * applies that licence and jumps straight to Main. Otherwise the user types credentials. Validate
 * treats the upper-cased password as the licence code, trying the local Licence table first and
 * then online validation, and records the result in _Licence and _Exists. CONFIRM runs
 * ActivateCode, which stores the licence if it is new, applies it and replaces the main page. Both
 * the hardware back button and the navigation back button are disabled.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using TorveNo.PRIVOVIO.Core.Schema;
using Xamarin.Forms;

namespace TorveNo.PRIVOVIO.Core
{
    public class Login : ContentPage
	{
        /// <summary>
        /// True when Validate found the code in the local table, which tells ActivateCode not to
        /// insert it again.
        /// </summary>
        private bool      _Exists;
        /// <summary>
        /// Licence resolved by Validate and consumed by ActivateCode.
        /// </summary>
        private Licence   _Licence;

        /// <summary>
        /// Returning true consumes the hardware back press, so the page cannot be dismissed that
        /// way.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        public Login()
        {
            Title = Lib.AppTitle;
            NavigationPage.SetHasBackButton(this, false);

            // Runs CheckLastEvent on a pool task and blocks the constructor until it finishes. If
            // it finds a selected licence, MainPage has already been replaced by then, although
            // CreateControls below still runs for this page.
            Task.Run(async () => { await CheckLastEvent(); } ).Wait();
            CreateControls();
        }

        /// <summary>
        /// Picks the first local licence flagged Selected. If there is none, it does nothing and
        /// the login form is shown.
        /// </summary>
        private async Task CheckLastEvent()
        {
            var Item = await DB.Con.Connection().Table<Licence>().Where(i => i.Selected == true).FirstOrDefaultAsync();
            if (Item != null)
            {
                DB.SetVariables(Item);  
                Xamarin.Forms.Application.Current.MainPage = new Main();
            }

        }

        /// <summary>
        /// Unlike a page that rebuilds on appearing, this page builds its controls once, from the
        /// constructor.
        /// </summary>
        private void CreateControls()
        {
            StackLayout pnlLookup = new StackLayout() {AutomationId = "pnlLookup", Padding = new Thickness(10), VerticalOptions = LayoutOptions.FillAndExpand};
            Label lblLookup       = new Label() {Text = "Enter your TorveNo credentials to login and pair this device. Instructions can be found in your online portal.", FontSize = Lib.FontSize(NamedSize.Medium) , HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Start };
            pnlLookup.Children.Add(lblLookup);

            StackLayout pnlLoginLine = new StackLayout() {Margin = new Thickness(0, 10), Orientation = StackOrientation.Vertical};
            pnlLookup.Children.Add(pnlLoginLine);

            var lblUser = CF.CreateLabel("lblUsername", "Username:");
            lblUser.HeightRequest = 50;
            lblUser.VerticalTextAlignment = TextAlignment.Center;
            var txtUser = CF.CreateTextBox("txtUsername", "");
            pnlLoginLine.Children.Add(CF.CreateGridRow(lblUser, CF.CreateFrame(txtUser), 100,0,0));

            var lblPass = CF.CreateLabel("lblPassword", "Password:");
            lblPass.HeightRequest = 50;
            lblPass.VerticalTextAlignment = TextAlignment.Center;
            var txtPass = CF.CreatePasswordBox("txtPassword", "");
            pnlLoginLine.Children.Add(CF.CreateGridRow(lblPass, CF.CreateFrame(txtPass), 100, 0, 0));

            var btnLookup = CF.CreateButton("btnLogin", "Login");
            btnLookup.HeightRequest = 50;
            // Only Validate runs here. Nothing is stored until CONFIRM.
            btnLookup.Clicked += async (sender, e) => { await Validate(); };
            pnlLoginLine.Children.Add(CF.CreateGridRow(CF.CreateLabel("lblLogin"), btnLookup, 100,100));

            // Hidden until Validate succeeds. Cancel hides it again.
            StackLayout pnlResults = new StackLayout() { AutomationId = "pnlResults", Padding = new Thickness(10), VerticalOptions = LayoutOptions.FillAndExpand, IsVisible = false };
            Label lblResults = new Label() { Text = "Please review the details below and click 'CONFIRM' to proceed.", FontSize = Lib.FontSize(NamedSize.Medium), HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Start };
            pnlResults.Children.Add(lblResults);

            var lblDetails = CF.CreateLabel("lblDetails");
            lblDetails.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label));
            lblDetails.HorizontalOptions = LayoutOptions.FillAndExpand;
            lblDetails.HorizontalTextAlignment = TextAlignment.Center;
            lblDetails.VerticalOptions = LayoutOptions.FillAndExpand;
            lblDetails.VerticalTextAlignment = TextAlignment.Center;
            lblDetails.Margin = new Thickness(0, 10, 0, 0);
            pnlResults.Children.Add(lblDetails);
            StackLayout pnlButton = new StackLayout() { Orientation = StackOrientation.Horizontal, Margin = new Thickness(0, 10, 0, 0)  };
            pnlResults.Children.Add(pnlButton);

            var btnCancel = CF.CreateButton("btnCancel", "CANCEL"); btnCancel.HorizontalOptions = LayoutOptions.FillAndExpand; btnCancel.Clicked += (sender, e) => { Cancel(); }; pnlButton.Children.Add(btnCancel);
            var btnActivate = CF.CreateButton("btnActicate", "CONFIRM"); btnActivate.HorizontalOptions = LayoutOptions.FillAndExpand; btnActivate.Clicked += async (sender, e) => { await ActivateCode(); }; pnlButton.Children.Add(btnActivate);

            StackLayout pnlTopLayout = new StackLayout();
            pnlTopLayout.Children.Add(CF.CreateHeader("Login", false));

            pnlTopLayout.Children.Add(pnlLookup);
            pnlTopLayout.Children.Add(pnlResults);
            Content = CF.CreateFormLayout(pnlTopLayout);
        }

        /// <summary>
        /// Checks connectivity, rejects a DEMO password given with any other username, then
        /// resolves the password to a licence, either locally or online, and shows its details or
        /// clears the password.
        /// </summary>
        private async Task Validate()
        {
            if (!Lib.IsConnected())
            {
                await DisplayAlert("Error", "You must be connected to the internet to activate a device code." + Lib.vbCrLf(2) + "Please connect and try again.", "OK");
                return;
            }

            Lib.ShowBusy(Content, "Loading");

            try
            {
                StackLayout pnlLookup = (StackLayout)CF.FindControl(this.Content, "pnlLookup");
                StackLayout pnlResults = (StackLayout)CF.FindControl(this.Content, "pnlResults");
                Entry txtUsername = (Entry)CF.FindControl(this.Content, "txtUsername");
                Entry txtPassword = (Entry)CF.FindControl(this.Content, "txtPassword");
                Label lblDetails = (Label)CF.FindControl(this.Content, "lblDetails");

                // The password is upper-cased and written back into the box, and that form serves
                // as the licence code below. For example, "demo" becomes "DEMO".
                txtPassword.Text = txtPassword.Text.ToUpper();

                // The DEMO password passes this check only when the username is DEMO in any letter
                // case. For example, "Demo"/"demo" continues, while "bob"/"demo" is rejected here.
                if (txtPassword.Text == "DEMO" && txtUsername.Text.ToUpper() != "DEMO")
                {
                    await DisplayAlert("Error", "Your login details are invalid or have already been used on another device." + Lib.vbCrLf(2) + "Please try again.", "OK");
                    txtPassword.Text = "";
                    // This early return skips the HideBusy call at the end of the method, so the
                    // indicator is hidden here.
                    Lib.HideBusy(Content);
                    return;
                }

                bool Result = false;

                // Only the password is compared with Code in this local match. The username is
                // used only by the online Validate below.
                _Licence = await DB.Con.Connection().Table<Licence>().Where(i => i.Code == txtPassword.Text).FirstOrDefaultAsync();

                if (_Licence != null)
                {
                    _Exists = true;
                    Result = true;
                }
                else
                {
                    _Licence = new Licence();
                    // Both credentials go to the licence's own Validate, which fills the licence
                    // on success.
                    Result = await _Licence.Validate(txtUsername.Text, txtPassword.Text);
                }

                if (Result)
                {
                    lblDetails.Text = _Licence.DeviceIdentity();
                    // Sections are separated by two line breaks, while the event name and its
                    // dates are separated by one.
                    lblDetails.Text += Lib.vbCrLf(2) + _Licence.ContactOrg;
                    if (_Licence.EventId > 0)
                    {
                        lblDetails.Text += Lib.vbCrLf(2) + _Licence.EventName;
                        // Uses EventDates rather than separate open and close dates.
                        lblDetails.Text += Lib.vbCrLf(1) + _Licence.EventDates;
                    }

                    pnlLookup.IsVisible = false;
                    pnlResults.IsVisible = true;
                }
                else
                {
                    await DisplayAlert("Error", "Your login details are invalid or have already been used on another device." + Lib.vbCrLf(2) + "Please try again.", "OK");
                    // Only the password is cleared. The username stays for the next attempt.
                    txtPassword.Text = "";
                }
            }
            catch (Exception ex)
            {
                // Errors are logged without an alert, and execution continues to HideBusy.
                Lib.WriteToLog("Login.Validate", ex.Source, ex.Message);
            }

            Lib.HideBusy(Content);
        }

        /// <summary>
        /// Swaps the panels back to the login form and ignores any error.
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

        /// <summary>
        /// Stores a newly validated licence, applies it, logs the activation and replaces the root
        /// page with Main.
        /// </summary>
        private async Task ActivateCode()
        {
            try
            {
                Lib.ShowBusy(Content, "Loading");

                // A licence that was found locally is not inserted again.
                if (!_Exists)
                {
                    await DB.Con.Insert(_Licence);
                }

                DB.SetVariables(_Licence);
                Lib.WriteToLog("Login.ActivateCode", "{manual}", "Licence activated.");
                // Replacing MainPage makes Main the new root, so this login page drops out of
                // navigation.
                Xamarin.Forms.Application.Current.MainPage = new Main();
            }
            catch (Exception ex)
            {
                Lib.WriteToLog("Login.ActivateCode", ex.Source, ex.Message);
            }
        }
	}
}
