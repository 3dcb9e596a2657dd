/*
 * Lists every contact for the licensed device, sorted by last name, with name, organisation,
 * capacity description and photo on each row, and opens ContactDetails for a tapped row.
 * OnAppearing rebuilds the whole page every time it shows, retrying CreateControls up to three
 * times. CreateControls loads the rows first, then builds the list view and its row template, and
 * hooks up the tap handler.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

using TorveNo.PRIVOVIO.Core.Schema;

using static TorveNo.PRIVOVIO.Core.Lib;
using static TorveNo.PRIVOVIO.Core.CF;
using static TorveNo.PRIVOVIO.Core.DB;

namespace TorveNo.PRIVOVIO.Core
{
    public class Contacts : ContentPage
    {
        /// <summary>
        /// Kept as a field so the tap handler can clear its selection after navigating.
        /// </summary>
        ListView listview;

        public Contacts()
        {
            this.Title = AppTitle;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Runs on every appearance, so coming back from ContactDetails rebuilds the list and
            // queries the rows again.
            for (int counter = 1; counter <= 3; counter++)
            {
                if (CreateControls()) break;
            }
        }

        /// <summary>
        /// Method to create this automation's controls.
        /// </summary>
        private bool CreateControls()
        {
            try
            {
                var listdata = new List<Contact>();

                // Waits for the query before building the list view, so ItemsSource gets the
                // loaded rows; if the query throws, Wait raises an AggregateException, which the
                // catch below handles.
                Task.Run(async () => 
                {
                    var data = await Con.Connection().Table<Contact>().Where(i => i.DeviceId == DB.Licence.DeviceId).OrderBy(i => i.LastName).ToListAsync();
                    listdata = data;
                }).Wait();

                // ItemsSource is a plain List, so the view does not follow later additions or
                // removals; a fresh list comes only when the page is rebuilt.
                listview = new ListView
                {
                    ItemsSource = listdata,
                    ItemTemplate = new DataTemplate(() =>
                    {
                        // A star column for the text and a fixed 50-unit column on the right for
                        // the photo, which matches the image's 50 by 50 request.
                        Grid grid = new Grid
                        {
                            ColumnDefinitions =
                            {
                                new ColumnDefinition{ Width = GridLength.Star },
                                new ColumnDefinition{ Width = new GridLength(50) },
                            }
                        };

                        Image photo = new Image
                        {
                            HeightRequest = 50,
                            WidthRequest = 50
                        };
                        photo.SetBinding(Image.SourceProperty, nameof(Contact.PhotoID));

                        Label lblFullName = new Label
                        {
                            AutomationId = "lblFullName",
                            FontSize = FontSize(NamedSize.Medium),
                            FontAttributes = FontAttributes.Bold,
                            Margin = new Thickness(0)
                        };
                        lblFullName.SetBinding(Label.TextProperty, nameof(Contact.FullName));

                        Label lblOrgName = new Label
                        {
                            AutomationId = "lblOrgName",
                            FontSize = FontSize(NamedSize.Default),
                            Margin = new Thickness(0)
                        };
                        lblOrgName.SetBinding(Label.TextProperty, nameof(Contact.OrgName));

                        Label lblCapacityDesc = new Label
                        {
                            AutomationId = "lblCapacityDesc",
                            FontSize = FontSize(NamedSize.Default),
                            Margin = new Thickness(0)
                        };
                        lblCapacityDesc.SetBinding(Label.TextProperty, nameof(Contact.CapacityDesc));

                        StackLayout pnlData = new StackLayout
                        {
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            Padding = new Thickness(10, 0),
                            Spacing = 0,
                            Children =
                            {
                                lblFullName,
                                lblOrgName,
                                lblCapacityDesc
                            }
                        };

                        // Added without a position, so the text panel takes column 0, row 0; the
                        // photo goes to column 1.
                        grid.Children.Add(pnlData);
                        grid.Children.Add(photo, 1, 0);

                        return new ViewCell { View = grid };
                    }),
                    RowHeight = 75,
                    Margin = new Thickness(0, 0, 10, 0)
                };

                listview.ItemTapped += async (sender, e) => 
                {
                    // Only the bar code is passed on; ContactDetails loads the record again
                    // itself.
                    var row = (Contact)e.Item;
                    await Navigation.PushAsync(new ContactDetails(row.BarCode));

                    listview.SelectedItem = null; // Required to work around ListView's remembering selection behavior.
                };

                var pnlForm = new StackLayout
                {
                    Children =
                    {
                        CreateHeader("Contacts"),
                        listview
                    }
                };

                Content = CreateFormLayout(pnlForm);
            }
            catch (Exception e)
            {
                // Logged, then the page shows an error layout; returning false makes OnAppearing
                // try again, up to three attempts in all.
                WriteToLog("Contacts.CreateControls", e.Source, e.Message);

                Content = FormLayoutError("Contacts");

                return false;
            }

            return true;
        }
    }
}
