/*
 * Checks the rules behind scanning and syncing without any service. ScanLog is tested for barcode
 * validity and for the colour it takes from the matching contact row. Contact qualifier values,
 * XMLFunctions path lookups and Licence.IsActive are each tested in isolation. The constructor
 * sets DB.Licence before every test.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TorveNo.PRIVOVIO.Core;
using TorveNo.PRIVOVIO.Core.Schema;
using TorveNo.PRIVOVIO.Droid.Connection;
using Xamarin.Forms;
using Xunit;

namespace TorveNo.PRIVOVIO.Tests
{
    /// <summary>
    /// The rules that the scan and sync jobs rest on.
    /// </summary>
    public class RuleTests
    {
        public RuleTests()
        {
            // xUnit builds a new RuleTests for each fact, so every test starts with DB.Licence
            // holding a licence built from Phone.Licence() defaults.
            DB.Licence = Phone.Licence();
        }

        [Fact]
        public void ScanLogAcceptsOnlyTwelveDigitPassBarcodes()
        {
            // Only exactly twelve digits pass: strings of one, four and thirteen characters fail,
            // and so does a twelve-character string ending in a letter.
            Assert.False(new ScanLog("011002454890").Invalid);
            Assert.True(new ScanLog("0").Invalid);
            Assert.True(new ScanLog("0123").Invalid);
            Assert.True(new ScanLog("0110024548901").Invalid);
            Assert.True(new ScanLog("01100245489A").Invalid);
        }

        [Fact]
        public void ScanLogColourFollowsItsContactsSyncState()
        {
            // A new temporary folder becomes the working directory before LocalDatabase is built,
            // and DB.Con is replaced.
            Environment.CurrentDirectory = Directory.CreateTempSubdirectory().FullName;
            DB.Con = new LocalDatabase();
            // Create returns a task of bool, and .Result blocks until the tables exist.
            Assert.True(DB.Con.Create().Result);
            Contact downloaded = Phone.Contact("011002454890", "Ann", "Smith", synced: false);
            DB.Con.Insert(downloaded).Wait();
            DB.Con.Insert(Phone.Contact("011002454906", "Ben", "Adams")).Wait();
            Contact other = Phone.Contact("011002454913", "Cara", "Jones");
            other.DeviceId = 8;
            DB.Con.Insert(other).Wait();

            // Ben and Cara are built with the same defaults, yet only Cara's DeviceId is changed
            // to 8. So Ben is Green and Cara Orange, and that difference turns on DeviceId alone.
            Assert.Equal(Color.Orange, new ScanLog("011002454890").ColourCode);
            Assert.Equal(Color.Green, new ScanLog("011002454906").ColourCode);
            Assert.Equal(Color.Orange, new ScanLog("011002454913").ColourCode);
            // A barcode with no contact row is Gray.
            Assert.Equal(Color.Gray, new ScanLog("123").ColourCode);
            // Ann was built with synced: false and shows Orange; setting Uploaded and saving the
            // row turns her Green.
            downloaded.Uploaded = true;
            DB.Con.Update(downloaded).Wait();
            Assert.Equal(Color.Green, new ScanLog("011002454890").ColourCode);
        }

        [Fact]
        public void QualifierValueReadsTheThreeStatesThatDetailsSaves()
        {
            // Item 1 holds 1, item 2 holds -1 and item 3 holds 0, which are the three stored
            // states.
            Contact c = Phone.Contact("011002454890", "Ann", "Smith", qualifiers: "<Qualifiers><Item Id='1'>1</Item><Item Id='2'>-1</Item><Item Id='3'>0</Item></Qualifiers>");
            Assert.Equal(1, c.QualifierValue("1"));
            Assert.Equal(-1, c.QualifierValue("2"));
            Assert.Equal(0, c.QualifierValue("3"));
            // An id with no Item gives 0, and so does a contact built without a qualifiers string.
            Assert.Equal(0, c.QualifierValue("9"));
            Assert.Equal(0, Phone.Contact("011002454890", "Ann", "Smith").QualifierValue("1"));
        }

        [Fact]
        public void XmlPathsSearchDescendantsAndRowsAreChildren()
        {
            XDocument reply = XDocument.Parse("<Response><Parameters><R><BarCode>011002454890</BarCode></R></Parameters></Response>");
            // BarCode sits inside R, not directly under Parameters, yet the path finds it. So a
            // path's steps are matched among descendants, not only children.
            Assert.Equal("011002454890", XMLFunctions.GetXMLNodeText(reply, "Response/Parameters/BarCode"));
            // A path with no match gives an empty string rather than null.
            Assert.Equal("", XMLFunctions.GetXMLNodeText(reply, "Response/Parameters/Missing"));
            // Called on the R element with the path "R", SelectSingleNode returns R itself.
            Assert.Equal("R", XMLFunctions.SelectSingleNode(reply.Root.Element("Parameters").Element("R"), "R").Name.LocalName);

            XDocument invalid = XDocument.Parse("<Invalid><BarCode>1</BarCode><BarCode>2</BarCode></Invalid>");
            // SelectNodes on the root name gives its BarCode children in document order; a name
            // that is absent gives an empty sequence.
            Assert.Equal(new[] { "1", "2" }, XMLFunctions.SelectNodes(invalid, "Invalid").Select(e => e.Value));
            Assert.Empty(XMLFunctions.SelectNodes(invalid, "Data"));
        }

        [Fact]
        public void LicenceIsActiveUntilItsEventHasClosed()
        {
            // With eventId 0 the licence is active even though its close date is long past.
            Assert.True(Phone.Licence(eventId: 0, closes: "2001-01-01").IsActive);
            // The close day itself still counts as active; the day after it does not.
            Assert.True(Phone.Licence(closes: DateTime.Today.ToString("yyyy-MM-dd")).IsActive);
            Assert.False(Phone.Licence(closes: DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd")).IsActive);
        }
    }
}
