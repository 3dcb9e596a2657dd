/*
 * A lock page that collects a four-digit code in four numeric password boxes and acts according to
 * a state string. The constructor synchronously loads the stored AppConfig row. If the row exists,
 * the state is "Login" and the selected Licence is kept; if not, the state is "Create". Filling a
 * box moves focus to the next box, and filling the fourth runs Process, which dispatches on the
 * state. In "Create", the first entry is held and the page switches to "Confirm". In "Confirm", a
 * matching entry saves the configuration and opens Login; in "Login", a match leads to the next
 * page.
 */
using TorveNo.PRIVOVIO.Core.Schema;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace TorveNo.PRIVOVIO.Core
{
    public class PassCode : ContentPage
    {
        /// <summary>
        /// The selected Licence read in LoadData. It is null when no licence is selected or no
        /// config exists, and it decides both the device-info text and where a successful login
        /// goes.
        /// </summary>
        private Licence _lastevent;

        /// <summary>
        /// Returning true swallows the hardware back button, so the page cannot be left without
        /// entering a code.
        /// </summary>
        protected override bool OnBackButtonPressed() { return true; }

        /// <summary>
        /// Drives both the instruction text and Process: "Create" goes to "Confirm", which either
        /// saves or falls back to "Create", while "Login" never changes. It is empty only until
        /// LoadData runs.
        /// </summary>
        private string _state = "";
        /// <summary>
        /// Holds the first entry between the Create and Confirm steps.
        /// </summary>
        private string _passcode = "";

        public PassCode()
        {
            base.Title = Lib.AppTitle;

            NavigationPage.SetHasBackButton(this, false);

            // This must complete before CreateControls, because GetStateText reads _state and
            // _lastevent; the constructor blocks until both queries return.
            Task.Run(async () => { await LoadData(); }).Wait();

            CreateControls();
        }

        private async Task LoadData()
        {
            // FirstOrDefaultAsync yields null when the table has no row, which marks a first run.
            Lib.AppConfig = await DB.Con.Connection().Table<AppConfig>().FirstOrDefaultAsync();

            if (Lib.AppConfig != null)
            {
                _state = "Login";

                Licence e = await DB.Con.Connection().Table<Licence>().Where(i => i.Selected).FirstOrDefaultAsync();

                _lastevent = e;
            }
            else
            {
                // The new config is not stored here; it is inserted only after the code is
                // confirmed in ValidateCode.
                Lib.AppConfig = new AppConfig();
                _state = "Create";
            }
        }

        private void CreateControls()
        {
            StackLayout main = new StackLayout() { Padding = 10 };

            // The "lblInstructions" id is how ProcessCode and ValidateCode later replace this
            // text.
            Label lbl = CF.CreateLabel("lblInstructions", GetStateText());
            lbl.HorizontalTextAlignment = TextAlignment.Center;
            lbl.VerticalTextAlignment = TextAlignment.Start;
            lbl.HeightRequest = 50;
            lbl.FontSize = Lib.FontSize();
            main.Children.Add(lbl);

            StackLayout row2 = new StackLayout() { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.CenterAndExpand, BackgroundColor = Color.Transparent };
            main.Children.Add(row2);

            // The AutomationIds code1 to code4 are the keys that FocusCodeBoxes and GetPassCode
            // use, and this order is the digit order.
            row2.Children.Add(CF.CreateFrame(CreateCodeBox("code1")));
            row2.Children.Add(CF.CreateFrame(CreateCodeBox("code2")));
            row2.Children.Add(CF.CreateFrame(CreateCodeBox("code3")));
            row2.Children.Add(CF.CreateFrame(CreateCodeBox("code4")));

            StackLayout sl = new StackLayout();

            sl.Children.Add(CF.CreateHeader("Pass Code", false));
            sl.Children.Add(main);

            Content = CF.CreateFormLayout(sl);
        }

        private string GetStateText()
        {
            switch (_state)
            {
                case "Create":
                    return "Welcome to the TorveNo app. Please create a 4 digit pass code for logging into this app.";

                case "Confirm":
                    return "Please confirm the 4 digit pass code you entered on the previous screen.";

                case "Login":
                    string np = "Welcome to the TorveNo app. Please enter your pass code to login.";

                    if (_lastevent != null)
                    {
                        np = np + Lib.vbCrLf() + "(Device info: " + _lastevent.DeviceIdentity() +")";
                    }
                    return np;

                default:
                    return "";
            }
        }

        private Entry CreateCodeBox(string id)
        {
            Entry tb = new Entry() { AutomationId = id };
            tb.Keyboard = Keyboard.Numeric;
            tb.IsPassword = true;
            tb.WidthRequest = 50;
            tb.HeightRequest = 50;
            tb.HorizontalTextAlignment = TextAlignment.Center;
            tb.BackgroundColor = Color.Transparent;

            // Awaiting the one-millisecond delay means the focus change runs as a continuation
            // after this TextChanged handler has returned.
            tb.TextChanged += async (sender, e) =>
            {
                await Task.Delay(1);
                await FocusCodeBoxes(sender);
            };

            return tb;
        }

        /// <summary>
        /// Focus is put in the first box each time the page appears.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            ((Entry)CF.FindControl(Content, "code1")).Focus();
        }

        private string GetPassCode()
        {
            // For example, boxes holding "1", "2", "3" and "4" give "1234".
            return CF.GetTextBoxValue(Content, "code1") + CF.GetTextBoxValue(Content, "code2") + CF.GetTextBoxValue(Content, "code3") + CF.GetTextBoxValue(Content, "code4");
        }

        private void ClearPassCode()
        {
            // Clearing code1 raises TextChanged, but FocusCodeBoxes returns early on empty text,
            // so focus stays on the first box.
            Entry e = (Entry)CF.FindControl(Content, "code1");
            e.Text = "";
            e.Focus();
            CF.SetTextBoxValue(Content, "code2", "");
            CF.SetTextBoxValue(Content, "code3", "");
            CF.SetTextBoxValue(Content, "code4", "");
        }

        private async Task FocusCodeBoxes(object sender)
        {
            Entry control = (Entry)sender;

            // Clearing a box also raises TextChanged, and this early return stops that from moving
            // focus or submitting again.
            if (control.Text == "")
            {
                return;
            }

            switch (control.AutomationId)
            {
                case "code1":
                    control = (Entry)CF.FindControl(Content, "code2");
                    break;

                case "code2":
                    control = (Entry)CF.FindControl(Content, "code3");
                    break;

                case "code3":
                    control = (Entry)CF.FindControl(Content, "code4");
                    break;

                // Only a filled last box submits, and the whole code is then read from all four
                // boxes.
                case "code4":
                    control.Unfocus();

                    await Process();
                    return;
            }

            control.Focus();
        }

        private async Task Process()
        {
            // The one-millisecond delay yields before the state work starts; an unknown state
            // falls through to HideBusy with no action.
            Lib.ShowBusy(Content, "Loading");

            await Task.Delay(1);

            switch (_state)
            {
                case "Login":
                    await ValidateLogin();
                    break;
                case "Create":
                    ProcessCode();
                    break;
                case "Confirm":
                    await ValidateCode();
                    break;
            }

            Lib.HideBusy(Content);
        }

        private async Task ValidateLogin()
        {
            if (Lib.AppConfig.PassCode == GetPassCode())
            {
                // When a licence is selected, the app root is replaced by Main, so no page stack
                // remains. With none selected, an empty Licence table pushes Login and a non-empty
                // one pushes Events.
                if (_lastevent != null)
                {
                    DB.SetVariables(_lastevent);

                    Application.Current.MainPage = new Main();
                }
                else
                {
                    long i = await DB.Con.Connection().Table<Licence>().CountAsync();

                    if (i == 0)
                    {
                        await Navigation.PushAsync(new Login());
                    }
                    else
                    {
                        await Navigation.PushAsync(new Events());
                    }
                }
            }
            else
            {
                // The boxes are cleared before the alert, so the next attempt starts at the first
                // box.
                ClearPassCode();

                await DisplayAlert("Error", "Your passcode is incorrect." + Lib.vbCrLf() + "Please try again!", "OK");
            }            
        }

        private void ProcessCode()
        {
            // For example, the first entry "1234" is held here. A second entry of "1234" is saved
            // in ValidateCode, while "1243" sends the page back to Create.
            _passcode = GetPassCode();

            ClearPassCode();

            _state = "Confirm";
            CF.SetLabelValue(Content, "lblInstructions", GetStateText());
        }

        private async Task ValidateCode()
        {
            if (_passcode == GetPassCode())
            {
                // The config and a DBVersion row are inserted only here, so a first run abandoned
                // before this point leaves no config and starts at Create again.
                Lib.AppConfig.PassCode = _passcode;

                await DB.Con.Insert(Lib.AppConfig);

                await DB.Con.Insert(new DBVersion());

                await Navigation.PushAsync(new Login());
            }
            else
            {
                ClearPassCode();

                // A mismatch returns to Create, and the held entry is overwritten on the next pass
                // through ProcessCode.
                _state = "Create";
                CF.SetLabelValue(Content, "lblInstructions", GetStateText());

                await DisplayAlert("Error", "The codes do not match." + Lib.vbCrLf() + "Please try again.", "OK");
            }
        }
    }
}
