/*
 * Shows this device's scan log as a colour-coded list with barcode counts, and pushes the logged
 * barcodes to the server in batches. Each time the page appears, CreateControls reads the ScanLog
 * rows for the licensed device into the shared `log` list and builds the page around it. Process
 * picks the barcodes to send: on a tap, only those whose ColourCode is orange; on a long press,
 * all of them. It passes them to BulkSync in batches of 25, and RefreshView then rebinds the list
 * and recounts. BulkSync marks invalid scans, saves the returned contacts and uploads them back,
 * while DB.syncing and DB.cancel_sync control re-entry and early exit.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Xml.Linq;
using Xamarin.Forms;

using TorveNo.PRIVOVIO.Core.Connection;
using TorveNo.PRIVOVIO.Core.Schema;

namespace TorveNo.PRIVOVIO.Core
{
    public class SyncLog : ContentPage
    {
        /// <summary>
        /// Kept as a field so RefreshView can rebind the same ListView after a sync.
        /// </summary>
        ListView listview;
        /// <summary>
        /// Stays null until CreateControls loads it. BulkSync changes the same ScanLog objects in
        /// place, so a rebind shows their new state without a reload.
        /// </summary>
        List<ScanLog> log;

        /// <summary>
        /// Turns off the flyout swipe gesture while this page is shown; OnDisappearing turns it
        /// back on.
        /// </summary>
        public SyncLog()
        {
            this.Title = Lib.AppTitle;

            (Lib.Main as FlyoutPage).IsGestureEnabled = false;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Tries the build up to three times and stops at the first success. A failed attempt
            // has already swapped in the error layout, which the next attempt replaces. The log is
            // reloaded on every appearance.
            for (int i = 1; i <= 3; i++)
            {
                if (CreateControls())
                {
                    break;
                }
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            (Lib.Main as FlyoutPage).IsGestureEnabled = true;
        }

        /// <summary>
        /// Builds one 30-high legend cell: white text on the given colour, filling its grid column.
        /// </summary>
        private Label CreateKey(string value, Color color)
        {
            Label lbl_key = new Label
            {
                TextColor = Color.White,
                BackgroundColor = color,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                HeightRequest = 30,
                Text = value,
                FontSize = Lib.FontSize(NamedSize.Small)
            };

            return lbl_key;
        }

        /// <summary>
        /// Returns false after any exception so OnAppearing can retry. Returns true once Content
        /// holds the full page.
        /// </summary>
        private bool CreateControls()
        {
            try
            {
                // Star widths of 0.34, 0.33 and 0.33 split the legend row into near-equal thirds.
                Grid layout_keys = new Grid
                {
                    ColumnDefinitions = {
                            new ColumnDefinition { Width = new GridLength(0.34, GridUnitType.Star) },
                            new ColumnDefinition { Width = new GridLength(0.33, GridUnitType.Star) },
                            new ColumnDefinition { Width = new GridLength(0.33, GridUnitType.Star) }
                        },
                    Padding = new Thickness(10),
                    ColumnSpacing = 10,
                    RowSpacing = 0,
                    HeightRequest = 30,
                    MinimumHeightRequest = 30
                };

                // Added without a position, so it goes to column 0, row 0; the other two keys go
                // to columns 1 and 2.
                layout_keys.Children.Add(CreateKey("Processed", Color.Green));
                layout_keys.Children.Add(CreateKey("Unresolved", Color.Orange), 1, 0);
                layout_keys.Children.Add(CreateKey("Invalid", Color.Gray), 2, 0);

                //Download the log in a thread (don't waste time on the UI thread)...
                Task.Run(async () =>
                {
                    // Runs the query on a pool thread and blocks with Wait until it finishes. A
                    // query failure surfaces from Wait and is caught below. Rows are limited to
                    // this device's id and ordered by PK.
                    log = await DB.Con.Connection().Table<ScanLog>().Where(i => i.DeviceId == DB.Licence.DeviceId).OrderBy(i => i.PK).ToListAsync();
                }).Wait();

                // Counts distinct barcodes rather than rows. For example, rows A, A and B, with
                // one A orange, give 2 unique and 1 to sync.
                long unique = log.Select(i => i.BarCode).Distinct().Count();
                long to_sync = log.Where(i => i.ColourCode == Color.Orange).Select(i => i.BarCode).Distinct().Count();

                // The AutomationId "lblCounts" is how RefreshView finds this label again to update
                // its text.
                Label lbl_counts = new Label
                {
                    FontSize = Lib.FontSize(NamedSize.Small),
                    AutomationId = "lblCounts",
                    Text = unique.ToString() + " unique barcodes (" + to_sync.ToString() + " to sync)",
                    FontAttributes = FontAttributes.Italic,
                    HorizontalOptions = LayoutOptions.CenterAndExpand
                };

                this.listview = new ListView
                {
                    ItemsSource = log,
                    RowHeight = 40,
                    Margin = new Thickness(0, 0, 10, 0),
                    ItemTemplate = new DataTemplate(() =>
                    {
                        // Each row is a 0.5/0.4/0.1 grid holding the scan date, the barcode and a
                        // colour swatch.
                        Grid layout = new Grid()
                        {
                            Padding = new Thickness(10),
                            ColumnDefinitions =
                            {
                                new ColumnDefinition { Width = new GridLength(0.5, GridUnitType.Star) },
                                new ColumnDefinition { Width = new GridLength(0.4, GridUnitType.Star) },
                                new ColumnDefinition { Width = new GridLength(0.1, GridUnitType.Star) }
                            }
                        };

                        Label label = new Label { FontSize = Lib.FontSize(NamedSize.Small) };
                        label.SetBinding(Label.TextProperty, "DateScanned");
                        layout.Children.Add(label);

                        label = new Label { FontSize = Lib.FontSize(NamedSize.Small) };
                        label.SetBinding(Label.TextProperty, "BarCode");
                        layout.Children.Add(label, 1, 0);

                        // This label has no text; only its background is bound to ColourCode, so
                        // it shows as a colour block.
                        label = new Label { };
                        label.SetBinding(Label.BackgroundColorProperty, "ColourCode");
                        layout.Children.Add(label, 2, 0);

                        return new ViewCell { View = layout };
                    })
                };

                // Clears the selection straight away so rows never stay highlighted.
                this.listview.ItemSelected += (sender, args) => {
                    ((ListView)sender).SelectedItem = null; //de-select
                };

                // A normal click runs Process for orange barcodes only. The long-press command
                // below runs Process(true) for every barcode.
                Button btn_process = CF.CreateButton("btnSyncData", "Process Data Sync");
                btn_process.Clicked += async (sender, e) =>
                {
                    await Process();
                };

                btn_process.Effects.Add(new LongPressedEffect());
                LongPressedEffect.SetCommand(btn_process, new Command(async () => await Process(true)));

                StackLayout layout_buttons = new StackLayout
                {
                    Padding = new Thickness(10, 0, 10, 10),
                    Children = { btn_process }
                };

                StackLayout Layout = new StackLayout
                {
                    Children = {
                            CF.CreateHeader("Scan Log & Sync", true),
                            layout_keys,
                            lbl_counts,
                            listview,
                            layout_buttons
                        }
                };

                // The wrapping layout must contain an Image named imgSubmitLog for the tap handler
                // below. Any exception while wiring it falls into the catch.
                Content = CF.CreateSyncFormLayout(Layout);

                //Submit log...
                ((Image)CF.FindControl(Content, "imgSubmitLog")).GestureRecognizers.Add(new TapGestureRecognizer()
                {
                    Command = new Command(async () => await SubmitLog())
                });
            }
            catch (Exception ex)
            {
                // Logs the error, shows the error layout and reports failure to the retry loop.
                Lib.WriteToLog("SyncLog.CreateControls", ex.Source, ex.Message);
                Content = CF.FormLayoutError("Scan Log & Sync");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Needs a connection and an explicit Yes before it calls Lib.UploadDeviceLog.
        /// </summary>
        private async Task SubmitLog()
        {
            if (Lib.IsConnected() == false)
            {
                await DisplayAlert("Error", "You must be connected to the internet to perform this action." + Lib.vbCrLf(1) + "Please connect and try again.", "OK");
                return;
            }

            if (await DisplayAlert("Submit Device Log", "You are about to upload the device log. This contains basic device information and errors captured during use. No personal information is included." + Lib.vbCrLf(2) + "Do you wish to proceed?", "Yes", "No"))
            {
                await Lib.UploadDeviceLog();
                await DisplayAlert("Submit Device Log", "Your device log has been successfully uploaded.", "OK");
            }
        }

        /// <summary>
        /// With sync_all false, only orange barcodes are sent; with true, every distinct barcode in
        /// the log.
        /// </summary>
        private async Task Process(bool sync_all = false)
        {
            // Returns silently if a sync is running, so a tap and a long press cannot overlap.
            if (DB.syncing == true)
            {
                return;
            }

            if (Lib.IsConnected() == false)
            {
                await DisplayAlert("Error", "You must be connected to the internet to perform this action." + Lib.vbCrLf(1) + "Please connect and try again.", "OK");
                return;
            }

            // Set before the try. The catch swallows every exception, so the reset further down
            // always runs.
            DB.syncing = true;

            try
            {
                //Show Progress...
                await Lib.ShowProgress(Content, 0, (sync_all == true) ? "Processing All..." : "Processing...");

                //Get the Unique Barcodes...
                List<string> sync_list;

                if (sync_all == true)
                {
                    //All...
                    sync_list = log.Select(i => i.BarCode).Distinct().ToList();
                }
                else
                {
                    //Those that are orange...
                    sync_list = log.Where(i => i.ColourCode == Color.Orange).Select(i => i.BarCode).Distinct().ToList();
                }

                // An empty list skips straight to RefreshView and the progress cleanup.
                if (sync_list.Count > 0)
                {
                    // An EventId of 0 means no event is stored yet, so one is downloaded using the
                    // first barcode in the list.
                    if (DB.Licence.EventId == 0)
                    {
                        //New installation - download event version of the data (EventId, EventName properties)...
                        await DB.Licence.DownloadEvent(sync_list[0]);
                    }

                    //Process items...
                    int count = sync_list.Count();
                    int done = 0;

                    await Lib.ShowProgress(Content, 0, "Processed 0 of " + count.ToString());

                    // Holds the current batch as R elements under a Data root; it is replaced with
                    // a fresh root after each upload.
                    XDocument doc = XDocument.Parse(@"<Data />");

                    foreach (string barcode in sync_list)
                    {
                        XElement xr = new XElement("R", "");
                        xr.Add(new XElement("BarCode", barcode));
                        // Since `log` is ordered by PK, this takes the scan date of the
                        // earliest-logged row for the barcode. The barcode came from `log`, so a
                        // matching row exists.
                        xr.Add(new XElement("DateScanned", log.Where(i => i.BarCode == barcode).Select(i => i.DateScanned).FirstOrDefault().ToString("yyyy-MM-dd HH:mm:ss")));

                        doc.Root.Add(xr);
                        done++;

                        // Sends a batch every 25 barcodes and at the end. For example, 60 barcodes
                        // give uploads at 25, 50 and 60, with progress 25/60 ≈ 0.42, then 50/60,
                        // then 1.
                        if ((done % 25 == 0) || (done == count))
                        {
                            //Do Bulk Upload...
                            await BulkSync(doc.ToString(SaveOptions.DisableFormatting));

                            //Increment Progress...
                            doc = XDocument.Parse(@"<Data />");
                            await Lib.ShowProgress(Content, ((double)done / count), "Processed " + done.ToString() + " of " + count.ToString());
                        }

                        // Checked after each barcode is added. Breaking out leaves any barcodes
                        // gathered since the last upload unsent.
                        if (DB.cancel_sync == true) { break; }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; the code still refreshes the view and clears both flags.
                Lib.WriteToLog("SyncLog.Process", ex.Source, ex.Message);
            }

            //Report back. Delay 1 second before hiding progress...
            RefreshView();

            DB.syncing = false;
            DB.cancel_sync = false;

            // Keeps the final progress message on screen for one second before hiding it.
            await Task.Delay(1000);
            Lib.HideProgress(Content);
        }


        /// <summary>
        /// Rebinds the list and recomputes the counts the same way CreateControls does, then writes
        /// them into lblCounts.
        /// </summary>
        private void RefreshView()
        {
            try
            {
                //Needed to reset ItemsSource to avoid ListView scrolling back to the top.
                //This is a known bug in XForms...
                listview.ItemsSource = null;
                // Setting ItemsSource to null first forces the ListView to re-read the list even
                // though it is the same object.
                listview.ItemsSource = log;

                long unique = log.Select(i => i.BarCode).Distinct().Count();
                long to_sync = log.Where(i => i.ColourCode == Color.Orange).Select(i => i.BarCode).Distinct().Count();

                CF.SetLabelValue(Content, "lblCounts", unique.ToString() + " unique barcodes (" + to_sync.ToString() + " to sync)");
            }
            catch (Exception ex)
            {
                Lib.WriteToLog("SyncLog.RefreshView", ex.Source, ex.Message);
            }
        }

        /// <summary>
        /// Makes two round trips per batch. The first asks the server about the barcodes; the
        /// second uploads the resulting contacts. Errors are logged and swallowed, so Process goes
        /// on to the next batch.
        /// </summary>
        private async Task BulkSync(string data)
        {
            try
            {
                Request sync = new Request(DB.Credentials);
                sync.SetObjectType("Handlers.Torveno");
                sync.SetAction("GetBarcodeInfoBULK");
                sync.SetParameter("DeviceId", DB.Licence.DeviceId.ToString());
                sync.SetParameter("Data", data);

                // If Send returns false, the batch is dropped with no local changes.
                if (await sync.Send(false) == false) { return; }
                Response Data = sync.GetResponse();

                //Invalid Scans are those that do not exist in the user database...
                if (Data.GetParameter("InvalidScans") != "")
                {
                    // Each Invalid node's value is a barcode. Every log row with that barcode is
                    // flagged Invalid and saved but stays in the list.
                    XDocument invalid = XDocument.Parse(Data.GetParameter("InvalidScans"));
                    foreach (XElement node in XMLFunctions.SelectNodes(invalid, @"Invalid"))
                    {
                        List<ScanLog> invalid_scans = log.Where(i => i.BarCode == node.Value).ToList();
                        foreach (ScanLog il in invalid_scans)
                        {
                            //Leave in the log (we still scanned it) but mark the record as 'Invalid'. Don't upload...
                            il.Invalid = true;
                            await DB.Con.Update(il);
                        }

                        //Remove any temp record if it exists it the Contact table...
                        List<Contact> temp = await DB.Con.Connection().Table<Contact>().Where(i => i.BarCode == node.Value).ToListAsync();
                        foreach (Contact invalid_con in temp)
                        {
                            await DB.Con.Remove(invalid_con);
                        }
                    }
                }

                //Data records are those that exist in the user database (so are valid). Build the core table and globals...
                if (Data.GetParameter("Data") != "")
                {
                    XDocument enet_data = XDocument.Parse(Data.GetParameter("Data"));
                    // Collects each saved contact's Serialise output inside a Records root to
                    // build the second upload.
                    string enet_doc = "<Records>";

                    foreach (XElement xr in XMLFunctions.SelectNodes(enet_data, @"Data"))
                    {
                        // Wraps the returned R element as Response/Parameters so
                        // Response.GetParameter can read its fields.
                        Response r = new Response(System.Xml.Linq.XDocument.Parse("<Response><Parameters>" + XMLFunctions.SelectSingleNode(xr, "R").ToString() + "</Parameters></Response>"));

                        string BarCode = r.GetParameter("BarCode");

                        Contact contact = await DB.Con.Connection().Table<Contact>().Where(i => i.DeviceId == DB.Licence.DeviceId && i.BarCode == BarCode).FirstOrDefaultAsync();

                        // A new contact takes FirstScan from the server's DateScanned; an existing
                        // one is only repopulated and updated.
                        if (contact == null)
                        {
                            contact = new Contact(BarCode);
                            contact.FirstScan = DateTime.Parse(r.GetParameter("DateScanned"));
                            contact.PopulateRecord(r);
                            await DB.Con.Insert(contact);
                        }
                        else
                        {
                            //Record already exists - just update...
                            contact.PopulateRecord(r);
                            await DB.Con.Update(contact);
                        }

                        //Prepare for upload...
                        enet_doc +=  contact.Serialise();
                    }

                    enet_doc += "</Records>";

                    //Report back to server...
                    sync.SetObjectType("Handlers.Torveno");
                    // Reuses the same Request object for the second action, now with the
                    // serialised contacts as Data.
                    sync.SetAction("UploadScannedContactBULK");
                    sync.SetParameter("DeviceId", DB.Licence.DeviceId.ToString());
                    sync.SetParameter("Data", enet_doc);

                    // If this upload fails, the contacts stay saved locally but are not marked as
                    // uploaded.
                    if (await sync.Send(false) == false) { return; }

                    // Only reached after a successful upload. The sent document is read back and
                    // each matching contact is marked Uploaded and not dirty.
                    enet_data = XDocument.Parse(enet_doc);
                    foreach (XElement xr in XMLFunctions.SelectNodes(enet_data, @"Records"))
                    {
                        //Mark the contact as uploaded...
                        string code = XMLFunctions.GetXMLNodeText(xr, "BarCode");

                        Contact contact = await DB.Con.Connection().Table<Contact>().Where(i => i.DeviceId == DB.Licence.DeviceId && i.BarCode == code).FirstOrDefaultAsync();

                        if (contact != null)
                        {
                            contact.Uploaded = true;
                            contact.IsDirty = false;

                            await DB.Con.Update(contact);
                        }
                    }

                }

                return;
            }
            catch (Exception ex)
            {
                Lib.WriteToLog("SyncLog.BulkSync", ex.Source, ex.Message);
            }
        }
    }
}
