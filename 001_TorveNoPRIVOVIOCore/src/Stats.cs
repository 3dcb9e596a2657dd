/*
 * Shows scan and contact statistics for the current licence's device: three number tiles, plus a
 * pie chart with a colour key for the five most-tagged qualifier items. Data is loaded once in the
 * constructor, which blocks until both queries finish. Each appearance then rebuilds the layout,
 * and DisplayRecord fills it by finding controls through their AutomationIds. The scans and
 * contacts lists are state shared between loading and display, and they are not reloaded when the
 * page reappears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using TorveNo.PRIVOVIO.Core.Schema;
using Xamarin.Forms;

namespace TorveNo.PRIVOVIO.Core
{
    public class Stats
        :ContentPage
    {
        /// <summary>
        /// Filled by LoadData. If loading fails they stay null; DisplayRecord then throws when it
        /// reads them, and the error is only logged.
        /// </summary>
        List<ScanLog> scans;
        List<Contact> contacts;
        public Stats()
        {  
            Title = Lib.AppTitle;
            // Wait blocks the constructor until both lists are loaded, so they are set before
            // OnAppearing calls DisplayRecord.
            Task.Run(async () =>
            {
                await LoadData();
            }).Wait();
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Tries the layout up to three times, stopping at the first success. DisplayRecord
            // runs afterwards whether or not the layout was built.
            for (int i = 1; i <= 3; i++)
            {
                if (CreateControls()) break;
            }
            DisplayRecord();
        }

        async Task LoadData()
        {
            try
            {
                //gets old scans
                scans = await DB.Con.Connection().Table<ScanLog>().Where(i => i.DeviceId == DB.Licence.DeviceId).ToListAsync();
                contacts = await DB.Con.Connection().Table<Contact>().Where(i => i.DeviceId == DB.Licence.DeviceId).ToListAsync();
            }
            catch (Exception e)
            {
                Lib.WriteToLog("Stats.LoadData", e.Source, e.Message);
            }
        }
        bool CreateControls()
        {
            try
            {
                var tileBar = new Grid();
                //total scanned, total unique, total withQuant
                tileBar.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(0.34, GridUnitType.Star) });
                tileBar.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(0.33, GridUnitType.Star) });
                tileBar.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(0.33,GridUnitType.Star) });
                tileBar.Padding = new Thickness(10, 10, 10, 10);
                tileBar.ColumnSpacing = 10;
                tileBar.RowSpacing = 0;
                tileBar.HeightRequest = 50;
                tileBar.MinimumHeightRequest = 50;

                // Added without coordinates, the first tile is placed in column 0, row 0.
                tileBar.Children.Add(CreateTile("txtTotal"));
                tileBar.Children.Add(CreateTile("txtContacts"), 1, 0);
                tileBar.Children.Add(CreateTile("txtWithQ"), 2, 0);

                var chart = new Grid() { VerticalOptions = LayoutOptions.FillAndExpand };
                // DisplayRecord finds these controls later by the AutomationIds chart and key. The
                // key stack is recreated on each rebuild, so legend rows from an earlier
                // appearance do not pile up.
                chart.Children.Add(new OxyPlot.Xamarin.Forms.PlotView() { Margin = new Thickness(5, 0), AutomationId = "chart", VerticalOptions = LayoutOptions.FillAndExpand });
                var key = new StackLayout() { Padding = new Thickness(10), AutomationId = "key" };


                //page layout
                var page = new StackLayout();
                page.Children.Add(CF.CreateHeader("Stats", false));
                page.Children.Add(tileBar);
                page.Children.Add(chart);
                page.Children.Add(key);
                Content = CF.CreateFormLayout(page);
            }
            catch (Exception x)
            {
                Lib.WriteToLog("Stats.CreateControls",x.Source,x.Message);
                Content = CF.FormLayoutError("Stats");
                return false;
            }
            return true;
        }
        private Label CreateTile(string id)
        {
            Label tile = new Label() { AutomationId = id, TextColor = Color.White };
            tile.BackgroundColor = Lib.ThemeColour;
            tile.HorizontalOptions = LayoutOptions.FillAndExpand;
            tile.HorizontalTextAlignment = TextAlignment.Center;
            tile.VerticalTextAlignment = TextAlignment.Center;
            tile.HeightRequest = 50;
            tile.FontSize = Lib.FontSize(NamedSize.Default);
            return tile;
        }
        private void DisplayRecord()
        {
            try
            {
                //update tiles
                CF.SetLabelValue(Content, "txtTotal", scans.Count.ToString() + Lib.vbCrLf(1) + " Scanned");
                CF.SetLabelValue(Content, "txtContacts", contacts.Count.ToString() + Lib.vbCrLf(1) + "Contacts");
                // A contact counts as tagged when its Qualifiers text contains ">1<" anywhere.
                CF.SetLabelValue(Content, "txtWithQ", contacts.Where(i=>i.Qualifiers.Contains(">1<")).Count().ToString() + Lib.vbCrLf(1) + "Tagged");

                //get item names
                List<PieItem> items = new List<PieItem>();
                // Creates one PieItem per Item element in DB.Qualifiers. Value counts the contacts
                // whose Qualifiers text contains that Item's Id followed by 1. For Id 7 the search
                // text is "<Item Id='7'>1", and the surrounding quotes keep Id 17 from matching.
                foreach (var i in DB.Qualifiers.Root.Elements("Item"))
                {
                    PieItem pie = new PieItem()
                    {
                        Name = XMLFunctions.GetXMLNodeText(i, "Name"),
                        Value = contacts.Where(x => x.Qualifiers.Contains("<" + "Item" + " Id='" + XMLFunctions.GetXMLNodeText(i, "Id") + "'>1")).Count()
                    };
                    items.Add(pie);
                }
                // Keeps only the five highest counts, so every index used below stays within the
                // five-entry colours array.
                items = items.OrderByDescending(i => i.Value).Take(5).ToList();
                //build stats
                var colours = new string[5] { "#3cb44b", "#ffe119", "#0082c8", "#f58231", "#911eb4" };
                OxyPlot.Xamarin.Forms.PlotView chart = (OxyPlot.Xamarin.Forms.PlotView)CF.FindControl(Content, "chart");

                StackLayout key = (StackLayout)CF.FindControl(Content, "key");

                OxyPlot.Series.PieSeries pieChart = new OxyPlot.Series.PieSeries();
                // Both slice label formats are cleared, and the names and counts are shown in the
                // key rows instead.
                pieChart.InsideLabelFormat = null;
                pieChart.OutsideLabelFormat = null;
                for (int i = 0; i < items.Count; i++)
                {
                    // Slice i and key row i both use colours[i], so each legend swatch matches its
                    // slice.
                    pieChart.Slices.Add(new OxyPlot.Series.PieSlice(items[i].Name, items[i].Value) { Fill = OxyPlot.OxyColor.Parse(colours[i]) });
                    StackLayout row = new StackLayout() { Orientation = StackOrientation.Horizontal };
                    row.Children.Add(new Label() { WidthRequest = 10, HeightRequest = 10, BackgroundColor = Color.FromHex(colours[i]), FontSize = Lib.FontSize(NamedSize.Default), Margin = new Thickness(5) });
                    // Percentages are of all contacts, not of the charted slices, so they need not
                    // add up to 100; for 3 of 12 contacts it shows "25%". With no contacts it
                    // shows "0%".
                    row.Children.Add(new Label() { FontSize = Lib.FontSize(NamedSize.Default), Text = items[i].Name + " - " + items[i].Value.ToString() + " (" + string.Format("{0:0.##}", contacts.Count == 0 ? 0 : ((double)items[i].Value / (double)contacts.Count) * 100) + "%)" });
                    key.Children.Add(row);
                }
                OxyPlot.PlotModel chartModel = new OxyPlot.PlotModel();
                chartModel.Series.Add(pieChart);
                chart.Model = chartModel;
            }
            catch (Exception e)
            {
                Lib.WriteToLog("Stats.DisplayRecord",e.Source,e.Message);
            }
        }
    }
    class PieItem
    {
        public string Name { get; set; }
        public int Value { get; set; }
    }
}
