/*
 * Three pages of the app's licence and scanning flow. Each page builds its layout in
 * CreateControls, called from OnAppearing, which retries up to three times and shows a logged
 * error layout when it fails. Events lists stored licences newest first by DateOpen; tapping one
 * loads it into DB and replaces the application's main page with Main. Home reads the current
 * DB.Licence to greet the contact organisation, count this device's unsynchronised contacts and
 * show licence, device, event and date details. Scanner keeps a scan count and the last contact's
 * barcode and summary in fields, opens a ZXing camera page, normalises the barcode it reads, logs
 * it, finds or creates and downloads the matching contact, and then refreshes its labels.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using TorveNo.PRIVOVIO.Core;
using Plugin.Connectivity;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TorveNo.PRIVOVIO.Core
{
	/// <summary>
	/// Lets the user choose which stored licence is active. While this page is shown, the flyout's
	/// swipe gesture is turned off whenever a Main flyout exists.
	/// </summary>
	public class Events : ContentPage
    {
		private ListView listview;
        public Events()
        {
            Title = Lib.AppTitle;

            // When Lib.Main is null, only the back button is hidden. Otherwise Lib.Main is cast to
            // FlyoutPage, so it must be one, and its gesture stays off until OnDisappearing turns
            // it back on.
            if(Lib.Main == null)
				Xamarin.Forms.NavigationPage.SetHasBackButton(this, false);
            else ((FlyoutPage)Lib.Main).IsGestureEnabled = false;
        }

        protected override void OnAppearing()
		{
            base.OnAppearing();

            // On failure CreateControls logs the error, sets an error layout and returns false. A
            // later success replaces that layout, and the loop stops at the first true.
            for (int tryNo = 1; tryNo <= 3; tryNo++)
            {
                if (CreateControls())
                    break; 
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            if (Lib.Main != null)
                ((FlyoutPage)Lib.Main).IsGestureEnabled = true;
        }


        bool CreateControls()
		{
			try
			{
				List<Schema.Licence> events = new List<Schema.Licence>();

				// The query runs on the thread pool while the UI thread blocks on Wait, so its
				// await continuations never need the blocked UI context to finish.
				Task.Run(async () => 
				{ 
					events = await DB.Con.Connection().Table<Schema.Licence>().OrderByDescending(i => i.DateOpen).ToListAsync(); 
				}).Wait();

				listview = new ListView {
					ItemsSource = events,
					RowHeight = 75,
					Margin = new Thickness(0, 0, 10, 0),
					VerticalOptions = LayoutOptions.FillAndExpand
				};
				// Each row shows three stacked labels, bound by property name to EventName,
				// EventDates and Code on the Licence item.
				listview.ItemTemplate = new DataTemplate(() => {
					Grid grid = new Grid();
					StackLayout siv = new StackLayout { VerticalOptions = LayoutOptions.CenterAndExpand, Padding = new Thickness(10, 0), Spacing = 0 };

					Label lbl = CF.CreateLabel("lblEventName", "");
					lbl.FontSize = Lib.FontSize(NamedSize.Medium);
					lbl.FontAttributes = FontAttributes.Bold;
					lbl.SetBinding(Label.TextProperty, "EventName");
					lbl.Margin = new Thickness(0);
					siv.Children.Add(lbl);
					lbl = CF.CreateLabel("lblDates", "");
					lbl.SetBinding(Label.TextProperty, "EventDates");
					lbl.Margin = new Thickness(0);
					siv.Children.Add(lbl);
					lbl = CF.CreateLabel("lblCode", "");
					lbl.SetBinding(Label.TextProperty, "Code");
					lbl.Margin = new Thickness(0);
					siv.Children.Add(lbl);

					grid.Children.Add(siv);

					return new ViewCell { View = grid };
				});

				// Tapping a row activates that licence. SelectedItem is cleared afterwards so the
				// row does not stay highlighted.
				listview.ItemTapped += (sender, e) =>
				{
					SelectEvent((Schema.Licence)e.Item);
					listview.SelectedItem = null;
				};

				Button btn = CF.CreateButton("btnNewCode", "Add New Licence Code");
                btn.Clicked += async (sender, e) => { await Navigation.PushAsync(new Activate()); };

                StackLayout bottom = new StackLayout();
                bottom.Padding = new Thickness(10, 0, 10, 10);
                bottom.Children.Add(btn);

				StackLayout sl = new StackLayout();
				sl.Children.Add(CF.CreateHeader("Licences & Events", false));
				sl.Children.Add(listview);
                sl.Children.Add(bottom);

                Content = CF.CreateFormLayout(sl);
			}
			catch (Exception z)
			{
				Lib.WriteToLog("Events.CreateControls", z.Source, z.Message);
				Content = CF.FormLayoutError("Licences & Events");
				return false;
			}

			return true;
		}

		/// <summary>
		/// The licence is passed to DB.SetVariables before Main is constructed. MainPage is
		/// replaced rather than pushed, so the whole navigation stack is discarded.
		/// </summary>
		void SelectEvent(Schema.Licence e)
		{
			DB.SetVariables(e);

            Xamarin.Forms.Application.Current.MainPage = new Main();
        }
	}


	/// <summary>
	/// Reads every value it shows from DB.Licence. Any exception, such as one caused by a missing
	/// licence, is logged and the error layout is shown instead.
	/// </summary>
	public class Home : ContentPage
	{
		public Home()
		{
            Title = Lib.AppTitle;

            Xamarin.Forms.NavigationPage.SetHasBackButton(this, false);
		}


        protected override void OnAppearing()
        {
            base.OnAppearing();

            for (int tryNo = 1; tryNo <= 3; tryNo++)
            {
                if (CreateControls())
                    break;
            }
        }


        bool CreateControls()
		{
			try
			{
				StackLayout sl2 = new StackLayout();
				sl2.Padding = new Thickness(10);

                sl2.Children.Add(CF.CreateLabel("lblWelcome", "Hi " + DB.Licence.ContactOrg + "!" + Lib.vbCrLf(2) + "Use the icon in the top left (or swipe from the left edge of the screen) to open the navigation menu.", TextAlignment.Center, FontAttributes.None));

				long unsync = 0;

                Task.Run(async () => 
                {
                    // A contact counts if any one of three conditions holds: not downloaded, not
                    // uploaded, or marked dirty. Only this device's contacts are counted.
                    unsync = await DB.Con.Connection().Table<Schema.Contact>().Where(i => i.DeviceId == DB.Licence.DeviceId && (!i.Downloaded || !i.Uploaded || i.IsDirty)).CountAsync();
                }).Wait();

                if (unsync > 0)
                {
                    sl2.Children.Add(CF.CreateLabel("lblUnSync", Lib.vbCrLf(1) + "You have " + unsync.ToString() + " unsynchronised contacts!", TextAlignment.Center, FontAttributes.Bold));
                }


                Grid grid = new Grid();
                grid.Padding = new Thickness(20);

                for (int x = 1; x <= 8; x++)
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

    				// Column 0 is a fixed 100 units wide for captions; column 1 takes the
    				// remaining width for values.
    				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
    				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });


                // Children.Add(view, column, row) places each caption in column 0 and its value in
                // column 1 of the same row.
                grid.Children.Add(CF.CreateLabel("lblHome1", "Licence: ", TextAlignment.Start, FontAttributes.Bold), 0, 0);
    			grid.Children.Add(CF.CreateLabel("lblHome2", DB.Licence.Code), 1, 0);
                grid.Children.Add(CF.CreateLabel("lblHome3", "Device ID: ", TextAlignment.Start, FontAttributes.Bold), 0, 1);
                grid.Children.Add(CF.CreateLabel("lblHome4", DB.Licence.DeviceIdentity()), 1, 1);

                grid.Children.Add(CF.CreateLabel("lblHome5", "Event: ", TextAlignment.Start, FontAttributes.Bold), 0, 2);
                // Strips the exact phrase including its surrounding spaces, leaving one space
                // between the two words either side.
                grid.Children.Add(CF.CreateLabel("lblHome6", DB.Licence.EventName.Replace(" higher education exhibition ", " ")), 1, 2);
                grid.Children.Add(CF.CreateLabel("lblHome7", "Dates: ", TextAlignment.Start, FontAttributes.Bold), 0, 3);
                grid.Children.Add(CF.CreateLabel("lblHome8", DB.Licence.EventDates), 1, 3);


    			Content = CF.CreateFormLayout(new StackLayout { Children = { CF.CreateHeader("Home", false), sl2, grid} });
			}
			catch (Exception z)
			{
				Lib.WriteToLog("Home.CreateControls", z.Source, z.Message);
				Content = CF.FormLayoutError("Home");
				return false;
			}

			return true;
		}
    }


	/// <summary>
	/// BarCode, ScanCount and LastScan hold the state that DisplayRecord shows. LoadData seeds them
	/// from the database, and ResolveScan updates them after each scan.
	/// </summary>
	public class Scanner : ContentPage
	{
		string BarCode = "";
		int ScanCount = 0;
		string LastScan = "";
		/// <summary>
		/// Assigned in ScanBarcode before the page is pushed. The overlay buttons read it only when
		/// clicked, by which time it has been set.
		/// </summary>
		ZXing.Net.Mobile.Forms.ZXingScannerPage scanPage;

		public Scanner()
		{
			Title = Lib.AppTitle;

			// Blocks until LoadData has filled the fields, so OnAppearing builds its labels from
			// them. LoadData logs its own errors, so on failure construction continues with the
			// defaults.
			Task.Run(async () => { await LoadData(); }).Wait();
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			for (int tryNo = 1; tryNo <= 3; tryNo++)
			{
				if (CreateControls())
					break;
			}

			// CreateControls leaves lblScanDetails empty; DisplayRecord then writes the count and
			// LastScan into the labels by name.
			DisplayRecord();
		}

		async Task Testings()
		{
			await ResolveScan("011002454890");
		}

		async Task LoadData()
		{
			try
			{
				ScanCount = await DB.Con.Connection().Table<Schema.Contact>().Where(i => i.DeviceId == DB.Licence.DeviceId).CountAsync();

				// The latest contact is the one with the highest PK for this device. With no
				// contacts, BarCode stays empty and the View Full Details button does nothing.
				if (ScanCount > 0)
				{
					Schema.Contact contact = await DB.Con.Connection().Table<Schema.Contact>().Where(i => i.DeviceId == DB.Licence.DeviceId).OrderByDescending(i => i.PK).FirstOrDefaultAsync();
					BarCode = contact.BarCode;
					LastScan = contact.BasicDetails();
				}
			}
			catch (Exception z)
			{
				Lib.WriteToLog("Scanner.LoadData", z.Source, z.Message);
			}
		}

		bool CreateControls()
		{
			try
			{
				StackLayout sl = new StackLayout();
				sl.Padding = new Thickness(10);
				sl.VerticalOptions = LayoutOptions.FillAndExpand;
				sl.Children.Add(CF.CreateLabel("lblScan1", "Touch below to scan a pass barcode with the camera.", TextAlignment.Center, FontAttributes.None));

				Button btn = CF.CreateButton("btnScan", "Scan Barcode");
				btn.Margin = new Thickness(0, 10, 0, 0);
				btn.Clicked += async (sender, e) =>
				{
					await ScanBarcode();
				};
				sl.Children.Add(btn);

				Label lbl = CF.CreateLabel("lblLastScan", "Scan Count: " + ScanCount.ToString() + " - Last Scan:");
				lbl.Margin = new Thickness(0, 10, 0, 0);
				lbl.HorizontalOptions = LayoutOptions.Center;
				sl.Children.Add(lbl);

				lbl = CF.CreateLabel("lblScanDetails", "");
				lbl.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label));
				lbl.HorizontalOptions = LayoutOptions.FillAndExpand;
				lbl.HorizontalTextAlignment = TextAlignment.Center;
				lbl.VerticalOptions = LayoutOptions.FillAndExpand;
				lbl.VerticalTextAlignment = TextAlignment.Center;
				lbl.BackgroundColor = Color.WhiteSmoke;
				lbl.Margin = new Thickness(0, 10, 0, 0);
				sl.Children.Add(lbl);

				btn = CF.CreateButton("btnViewDetails", "View Full Details");
				btn.Clicked += async (sender, e) =>
				{
					// Navigates only once BarCode has been set, either by LoadData or by a
					// resolved scan.
					if (BarCode != "")
						await Navigation.PushAsync(new ContactDetails(BarCode));
				};

				StackLayout bottom = new StackLayout();
				bottom.Padding = new Thickness(10, 0, 10, 10);
				bottom.Children.Add(btn);

				StackLayout sl2 = new StackLayout();
				sl2.Children.Add(CF.CreateHeader("Scanner", false));
				sl2.Children.Add(sl);
				sl2.Children.Add(bottom);

				Content = CF.CreateFormLayout(sl2);
			}
			catch (Exception z)
			{
				Lib.WriteToLog("Scanner.CreateControls", z.Source, z.Message);
				Content = CF.FormLayoutError("Scanner");
				return false;
			}

			return true;
		}
		
		async Task ScanBarcode()
		{
			if (!DB.Licence.IsActive)
			{
				await DisplayAlert("Expired", "This event has expired so scanning is disabled.", "OK");
				return;
			}

			try
			{
				var options = new ZXing.Mobile.MobileBarcodeScanningOptions();
				var overlay = new ZXing.Net.Mobile.Forms.ZXingDefaultOverlay();

				#region scanner overlay control
				// Options and overlay are configured on the main thread, and the scanner page below
				// is built from these same objects once that work has finished.
				await Device.InvokeOnMainThreadAsync(() =>
				{
					// TryHarder comes from the app config. With RestrictBarcode set, only ITF is
					// accepted; otherwise PossibleFormats keeps the library default.
					options.TryHarder = Lib.AppConfig.TryHarder;

					if (Lib.AppConfig.RestrictBarcode)
					{
						options.PossibleFormats = new List<ZXing.BarcodeFormat>();
						options.PossibleFormats.Add(ZXing.BarcodeFormat.ITF);
					}

					overlay.TopText = Lib.vbCrLf(1) + "Hold the camera up to the barcode" + Lib.vbCrLf(1) + "About 6 inches away";
					overlay.BottomText = "Position the line accross the barcode" + Lib.vbCrLf(1) + "Wait for the barcode to automatically scan";
					overlay.ShowFlashButton = false;

					var cancelButton = new Button
					{
						Text = "CANCEL",
						TextColor = Color.White,
						VerticalOptions = LayoutOptions.Start,
						HorizontalOptions = LayoutOptions.Start,
						Margin = new Thickness(10, 10),
						WidthRequest = 100
					};
					// Cancel stops scanning and closes the modal page without animation, working
					// on the main thread.
					cancelButton.Clicked += (sender, e) =>
					{
						Device.BeginInvokeOnMainThread(async () =>
						{
							scanPage.IsScanning = false;
							await Navigation.PopModalAsync(false);
						});
					};
					overlay.Children.Add(cancelButton);

					var flashButton = new Button
					{
						Text = "FLASH",
						TextColor = Color.White,
						VerticalOptions = LayoutOptions.Start,
						HorizontalOptions = LayoutOptions.End,
						Margin = new Thickness(10, 10),
						WidthRequest = 100
					};
					flashButton.Clicked += (sender, e) =>
					{
						Device.BeginInvokeOnMainThread(() =>
						{
							scanPage.ToggleTorch();
						});
					};
					overlay.Children.Add(flashButton);
				});
				#endregion

				scanPage = new ZXing.Net.Mobile.Forms.ZXingScannerPage(options, overlay);

				await Navigation.PushModalAsync(scanPage, false);


				// On a result, scanning stops at once. On the main thread the modal page is then
				// closed before ResolveScan runs, so its busy indicator and alerts appear on this
				// page.
				scanPage.OnScanResult += (result) =>
				{
					scanPage.IsScanning = false;

					Device.BeginInvokeOnMainThread(async () =>
					{
						await Navigation.PopModalAsync(false);

						await ResolveScan(result.Text);
					});
				};
			}
			catch (Exception z)
			{
				Lib.WriteToLog("Scanner.ScanBarcode", z.Source, z.Message);
			}
		}

		/// <summary>
		/// Each path either hides the busy indicator itself before an early return or reaches the
		/// HideBusy at the end. That includes the path after a logged exception.
		/// </summary>
		public async Task ResolveScan(string barcode)
		{
			Lib.ShowBusy(Content, "Resolving Barcode");

			try
			{
				#region fix barcode
				// Only one leading zero is added or removed. For example, "123" becomes "0123",
				// "00123" becomes "0123", and "000123" becomes "00123".
				if (!barcode.StartsWith("0"))
					barcode = "0" + barcode;
				else if (barcode.StartsWith("00"))
					barcode = barcode.Substring(1, barcode.Length - 1);
				#endregion

				// The event is downloaded, using the scanned barcode, only when the device is
				// online and no event is set yet (EventId 0).
				if (Lib.IsConnected() && DB.Licence.EventId == 0)
				{
					await DB.Licence.DownloadEvent(barcode);
				}

				// The log entry is passed to DB.Con.Insert before Invalid is checked, so invalid
				// reads are recorded too. The user is then warned, and no other state changes.
				Schema.ScanLog log = new Schema.ScanLog(barcode);
				await DB.Con.Insert(log);
				if (log.Invalid)
				{
					await DisplayAlert("Error", "The data [" + barcode + "] from this barcode does not appear to be valid. It may have just been a bad capture, try adjusting camera distance and lighting conditions.", "OK");
					Lib.HideBusy(Content);
					return;
				}

				// Contacts are matched per device, on the barcode after normalisation.
				Schema.Contact contact = await DB.Con.Connection().Table<Schema.Contact>().Where(i => i.DeviceId == DB.Licence.DeviceId && i.BarCode == barcode).FirstOrDefaultAsync();

				if (contact != null)
				{
					if (!contact.Downloaded && Lib.IsConnected()) //haven't managed to get this one yet so try now
					{
						// The download result is ignored here, and the contact is shown either
						// way.
						await contact.Download(false);
					}
				}
				else //doesn't exist locally so create new
				{
					contact = new Schema.Contact(barcode);
					await DB.Con.Insert(contact); //save it so there's a pk - after sync it can then be updated

					// ScanCount goes up for every new contact row, downloaded or not, as LoadData
					// counts them. Rescans of an existing contact never change it. When offline,
					// execution falls through with the undownloaded contact.
					ScanCount++;

					if (Lib.IsConnected())
					{
						// A failed download keeps the inserted row. DisplayRecord then shows the
						// raised count, while BarCode and LastScan still hold the previous scan.
						if (!await contact.Download(false)) //didn't get it
						{
							Lib.HideBusy(Content);
							DisplayRecord();
							// Lib.LastScanStatus chooses the message: a wrong-event error, or a
							// connectivity or capture problem.
							if(Lib.LastScanStatus == "Wrong Event")
                                await DisplayAlert("Error", "Unable to resolve the barcode [" + barcode + "]. It appears to be for a different event.", "OK");
                            else
                                await DisplayAlert("Error", "Unable to resolve the barcode [" + barcode + "]. Check connectivity or try adjusting camera distance and lighting conditions.", "OK");
							return;
						}
					}
				}

				BarCode = contact.BarCode;
				LastScan = contact.BasicDetails();
				DisplayRecord();

				// With ShowFullDetails on, every resolved scan opens ContactDetails for that
				// contact.
				if (Lib.AppConfig.ShowFullDetails)
					await Navigation.PushAsync(new ContactDetails(BarCode));
			}
			catch (Exception z)
			{
				Lib.WriteToLog("Scanner.ResolveScan", z.Source, z.Message);
			}

			Lib.HideBusy(Content);
		}

		/// <summary>
		/// Writes the count and LastScan into the labels found by name in the current Content.
		/// Failures are logged and ignored.
		/// </summary>
		void DisplayRecord()
		{
			try
			{
				CF.SetLabelValue(Content, "lblLastScan", "Scan Count: " + ScanCount.ToString() + " - Last Scan:");
				CF.SetLabelValue(Content, "lblScanDetails", LastScan);
			}
			catch (Exception z)
			{
				Lib.WriteToLog("Scanner.DisplayRecord", z.Source, z.Message);
			}
		}
	}
}
