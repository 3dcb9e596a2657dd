/*
 * Shows one contact, found by bar code for the licensed device, as a page with three tabs
 * (Details, Notes, Tags) that change which panel is visible, and writes edits back when the page
 * is left. The constructor loads the record before any controls exist. OnAppearing then builds the
 * controls from that record and selects the first tab. TabClicked restyles the tab labels and
 * calls SwitchContent, which finds the panels by AutomationId. OnDisappearing turns the flyout
 * gesture back on and starts SaveRecord in the background; SaveRecord compares the memo text and a
 * rebuilt qualifiers string with the loaded record, always stores the record locally, and pushes
 * it remotely only when connected and dirty.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xamarin.Forms;

using TorveNo.PRIVOVIO.Core.Schema;

using static TorveNo.PRIVOVIO.Core.Lib;
using static TorveNo.PRIVOVIO.Core.CF;
using static TorveNo.PRIVOVIO.Core.DB;
using static TorveNo.PRIVOVIO.Core.XMLFunctions;

namespace TorveNo.PRIVOVIO.Core
{
    public class ContactDetails : ContentPage
    {
        /// <summary>
        /// Bar code passed in by the caller; LoadData matches it together with the licence's
        /// DeviceId.
        /// </summary>
        private string _BarCode;

        /// <summary>
        /// Record loaded by LoadData, or null if no row matched, in which case CreateControls
        /// throws on the first use of it and shows the error layout instead.
        /// </summary>
        private Contact _Contact;
        /// <summary>
        /// Built in CreateControls and handed to the Tags list; SaveRecord later reads each item's
        /// ID and Value from this same collection.
        /// </summary>
        private ObservableCollection<TriStateSwitchItem> _Qualifiers;

        public ContactDetails(string BarCode)
        {
            // Hide the hamburger menu.

            ((FlyoutPage)Lib.Main).IsGestureEnabled = false;

            this.Title = AppTitle;

            _BarCode = BarCode;

            // Blocks until the query finishes so that _Contact is already set when OnAppearing
            // builds the controls.
            Task.Run(async () => await LoadData()).Wait();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Tries to build the page up to three times and selects the Details tab on the first
            // success. If all three attempts fail, the error layout set by CreateControls stays
            // and TabClicked is never called.
            for (int counter = 1; counter <= 3; counter++)
            {
                if (CreateControls())
                {
                    TabClicked(1);
                    break;
                }
            }
        }

        private async Task LoadData()
        {
            // FirstOrDefaultAsync gives null when no contact has this DeviceId and bar code; if
            // several match, only the first returned is used.
            var row = await Con.Connection().Table<Contact>().Where(i => i.DeviceId == DB.Licence.DeviceId && i.BarCode == _BarCode).FirstOrDefaultAsync();

            _Contact = row;
        }

        /// <summary>
        /// Common method to create the 3 tabs at the top of the window.
        /// </summary>
        /// <param name="txt">label</param>
        /// <returns>Label</returns>
        private Label CreateTab(string txt)
        {
            Label lblControl = new Label
            {
                AutomationId = "tab" + txt,
                Text = txt,
                TextColor = Color.White,
                BackgroundColor = ThemeColour,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                HeightRequest = 50,
                MinimumHeightRequest = 50,
                FontSize = FontSize(NamedSize.Default)
            };

            return lblControl;
        }

        /// <summary>
        /// Method to create this automation's controls.
        /// </summary>
        private bool CreateControls()
        {
            // Any exception while building, including one from a null _Contact, is logged, the
            // content is replaced by an error layout and false is returned, so OnAppearing can
            // retry.
            try
            {
                // Labels and detail

                StackLayout pnlDetails = new StackLayout
                {
                    Padding = new Thickness(10),
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Children =
                    {
                        CreateScrollView(new Label
                        {
                            AutomationId = "lblDetails",
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.FillAndExpand,
                            Text = _Contact.FullDetails(),
                            FontSize = FontSize(NamedSize.Default)
                        })
                    }
                };

                // Notes

                // Create the frame now else TabClicked won't work.

                Frame frmOuterNotesFrame = CreateFrame(CreateMemoBox("txtNotes", _Contact.Notes));
                // SwitchContent looks this frame up by the id NotesFrame, so the two must stay in
                // step; it starts hidden because Details is shown first.
                frmOuterNotesFrame.AutomationId = "NotesFrame";
                frmOuterNotesFrame.IsVisible = false;
                pnlDetails.Children.Add(frmOuterNotesFrame);

                // Qualifiers

                _Qualifiers = new ObservableCollection<TriStateSwitchItem>();
                // One switch item for each Item element of the Qualifiers document, taking Id and
                // Name from its child nodes and the starting value from the contact for that Id.
                foreach (XElement qual in Qualifiers.Root.Elements("Item"))
                {
                    _Qualifiers.Add(new TriStateSwitchItem
                    {
                        ID = GetXMLNodeText(qual, "Id"),
                        Name = GetXMLNodeText(qual, "Name"),
                        Value = _Contact.QualifierValue(GetXMLNodeText(qual, "Id"))
                    });
                }

                // SwitchContent looks this list up under the name lstQualifiers; it stays hidden
                // until the Tags tab is chosen.
                var tsllist = new TriStateSwitchList("lstQualifiers", _Qualifiers);

                tsllist.IsVisible = false;
                pnlDetails.Children.Add(tsllist);

                // Tabs across the top of the display

                var gridTabs = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition{ Width = new GridLength(0.34, GridUnitType.Star) },
                        new ColumnDefinition{ Width = new GridLength(0.33, GridUnitType.Star) },
                        new ColumnDefinition{ Width = new GridLength(0.33, GridUnitType.Star) },
                    },
                    ColumnSpacing = 1,
                    RowSpacing = 0,
                    HeightRequest = 50,
                    MinimumHeightRequest = 50
                };

                // CreateTab sets AutomationId to "tab" plus the text, giving tabDetails, tabNotes
                // and tabTags, the ids TabClicked looks up, so changing a tab's text breaks that
                // lookup.
                Label tab = CreateTab("Details");

                tab.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => { TabClicked(1); }) });
                gridTabs.Children.Add(tab);

                tab = CreateTab("Notes");
                tab.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => { TabClicked(2); }) });
                gridTabs.Children.Add(tab, 1, 0);

                tab = CreateTab("Tags");
                tab.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => { TabClicked(3); }) });
                gridTabs.Children.Add(tab, 2, 0);

                // Children are stacked in this order: header, the panel area, then the tab grid.
                var pnlForm = new StackLayout
                {
                    Children =
                    {
                        CreateHeader(_Contact.FullName),
                        pnlDetails,
                        gridTabs
                    }
                };

                Content = CreateFormLayout(pnlForm);
            }
            catch (Exception e)
            {
                WriteToLog("ContactDetails.CreateControls", e.Source, e.Message);

                Content = FormLayoutError("Contact Details");

                return false;
            }

            return true;
        }

        /// <summary>
        /// Resets all three tab labels to the unselected colours, then inverts the colours of the
        /// chosen one: 1 is Details, 2 Notes, 3 Tags. Any other number leaves no tab highlighted
        /// and, through SwitchContent, hides all three panels.
        /// </summary>
        private void TabClicked(long num)
        {
            Label tabDetails = (Label)FindControl(Content, "tabDetails");
            Label tabNotes = (Label)FindControl(Content, "tabNotes");
            Label tabTags = (Label)FindControl(Content, "tabTags");

            tabDetails.TextColor = Color.White;
            tabDetails.BackgroundColor = ThemeColour;

            tabNotes.TextColor = Color.White;
            tabNotes.BackgroundColor = ThemeColour;

            tabTags.TextColor = Color.White;
            tabTags.BackgroundColor = ThemeColour;

            switch (num)
            {
                case 1:
                    tabDetails.TextColor = ThemeColour;
                    tabDetails.BackgroundColor = Color.White;
                    break;

                case 2:
                    tabNotes.TextColor = ThemeColour;
                    tabNotes.BackgroundColor = Color.White;
                    break;

                case 3:
                    tabTags.TextColor = ThemeColour;
                    tabTags.BackgroundColor = Color.White;
                    break;
            }

            SwitchContent(num);
        }


        /// <summary>
        /// Just need to use .IsVisible to hide / display different details.
        /// </summary>
        private void SwitchContent(long num)
        {
            Label lblDetails = (Label)FindControl(Content, "lblDetails");
            Frame frmNotes = (Frame)FindControl(Content, "NotesFrame");
            TriStateSwitchList lstQuals = (TriStateSwitchList)FindControl(Content, "lstQualifiers");

            // For 1 to 3 exactly one panel is visible; for example, num 2 shows only the notes
            // frame and hides the label and the list.
            lblDetails.IsVisible = num == 1;
            frmNotes.IsVisible = num == 2;
            lstQuals.IsVisible = num == 3;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Restore the hamburger menu.

            ((FlyoutPage)Lib.Main).IsGestureEnabled = true;

            // Not awaited: the page closes without waiting, and SaveRecord catches and logs its
            // own exceptions.
            Task.Run(async () => await SaveRecord());
        }

        private async Task SaveRecord()
        {
            try
            {
                // Notes

                string notes = GetMemoBoxValue(Content, "txtNotes");
                // Marks the record dirty only when the memo text differs from the stored notes, so
                // an unchanged page does not lead to the remote update.
                if (notes != _Contact.Notes)
                {
                    _Contact.IsDirty = true;
                    _Contact.Notes = notes;
                }

                // Qualifiers

                string quals = "<Qualifiers>";

                foreach (TriStateSwitchItem item in _Qualifiers)
                {
                    // For an item with ID 5 and Value 1 this appends <Item Id='5'>1</Item>; items
                    // are written in the order of the collection.
                    quals += "<Item Id='" + item.ID + "'>" + item.Value + "</Item>";
                }

                quals += "</Qualifiers>";

                // Compared as plain strings, so a stored value that differs only in spacing,
                // quoting or item order still counts as changed and marks the record dirty.
                if (quals != _Contact.Qualifiers)
                {
                    _Contact.IsDirty = true;
                    _Contact.Qualifiers = quals;
                }

                // The local write happens every time, changed or not; the remote Update below runs
                // only when a connection exists and IsDirty is set.
                await Con.Update(_Contact);

                if (IsConnected() && _Contact.IsDirty)
                {
                    await _Contact.Update();
                }
            }
            catch (Exception e)
            {
                WriteToLog("ContactDetails.SaveRecord", e.Source, e.Message);
            }
        }
    }
}
