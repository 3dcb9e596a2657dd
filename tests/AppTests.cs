/*
 * Each test builds a fresh Phone with its own home folder, optionally seeds its SQLite database,
 * runs the launcher with a script of typed commands, then asserts on the printed screen text and
 * reads the database back with Query. No test starts a Service, so every run uses the Phone's
 * default service address.
 */
using System.Linq;
using TorveNo.PRIVOVIO.Core.Schema;
using Xunit;

namespace TorveNo.PRIVOVIO.Tests
{
    /// <summary>
    /// The app's jobs on the device, started from the launcher and driven by typed commands.
    /// </summary>
    public class AppTests
    {
        [Fact]
        public void NewDeviceCreatesItsDatabaseAndConfirmsThePassCode()
        {
            // No Seed, so the database is created by the app itself. The first 1234 is confirmed
            // with 9999, which gives the mismatch alert and returns to creation; the second 1234
            // is confirmed with 1234 and reaches the login page. A database made this way is
            // expected at version 2.
            var phone = new Phone();
            string screen = phone.Run(Phone.Login + "wait confirm\ntype code1 9\ntype code2 9\ntype code3 9\ntype code4 9\nanswer OK\nwait create\n" +
                Phone.Login + "wait confirm\n" + Phone.Login + "wait Username\n");

            Assert.Contains("Powered by Contoso", screen);
            Assert.Contains("ALERT Error: The codes do not match.", screen);
            Assert.Equal("1234", phone.Query(db => db.Table<AppConfig>().First().PassCode));
            Assert.Equal(2, phone.Query(db => db.Table<DBVersion>().First().Num));
        }

        [Fact]
        public void PassCodeLoginLeadsToLoginWhenNoLicenceIsStored()
        {
            // Seed with no rows stores pass code 1234 but no licence. 5555 is refused with an
            // alert, and the correct 1234 then lands on the login page.
            string screen = new Phone().Seed().Run("type code1 5\ntype code2 5\ntype code3 5\ntype code4 5\nanswer OK\n" + Phone.Login + "wait Username\n");

            Assert.Contains("ALERT Error: Your passcode is incorrect.", screen);
            Assert.Contains("[btnLogin] Login", screen);
        }

        [Fact]
        public void EventsListsStoredLicencesAndSelectingOneOpensMain()
        {
            // The second licence has no event name and no close date, so only its code is listed.
            // PRV-1001 is listed first, so tap 1 selects it and the main page greets Leeds.
            var phone = new Phone().Seed(Phone.Licence(selected: false), new Licence { Code = "PRV-0999", DeviceId = 6, DateOpen = System.DateTime.Parse("2025-01-01") });
            string screen = phone.Run(Phone.Login + "wait Licences\ntap 1\nwait Hi Leeds\n");

            Assert.Contains("1. Leeds higher education exhibition Spring  01 Dec 2026 - 31 Dec 2099  PRV-1001", screen);
            Assert.Contains("2. PRV-0999", screen);
            Assert.True(phone.Query(db => db.Table<Licence>().First(l => l.Code == "PRV-1001").Selected));
        }

        [Fact]
        public void MainMenuReachesEveryPageAndHomeShowsTheLicence()
        {
            // Uploaded is false for Ann, which is what makes the home count 1. The asserts expect
            // taps on the two About links to print open lines rather than leave the screen.
            var phone = new Phone().Seed(Phone.Licence(), Phone.Contact("011002454890", "Ann", "Smith", synced: false));
            string screen = phone.Run(Phone.Login + "wait Hi Leeds\nmenu\ntap Scanner\nwait Scan Count\nmenu\ntap Contacts\nwait Ann Smith\nmenu\ntap Stats\nwait Tagged\n" +
                "menu\ntap Settings\nwait Reset App\nmenu\ntap About\nwait TorveNo product\ntap lnkPrivovio\ntap lnkEmail\nmenu\ntap Home\nwait Licence:\n");

            Assert.Contains("Licence:  PRV-1001", screen);
            Assert.Contains("Event:  Leeds Spring", screen);
            Assert.Contains("You have 1 unsynchronised contacts!", screen);
            Assert.Contains("open http://www.privovio.example/", screen);
            Assert.Contains("open mailto:info@d2isystems.example", screen);
        }

        [Fact]
        public void SettingsPersistAcrossARestartAndReachTheScanner()
        {
            var phone = new Phone().Seed(Phone.Licence());
            // Both runs share this Phone's home folder, so the second run, a new process, reads
            // what the first stored. The scanner label "ITF only, trying harder" shows that the
            // two settings reached the scan options: PossibleFormats holds just ITF and TryHarder
            // is set.
            phone.Run(Phone.Login + "wait Hi Leeds\nmenu\ntap Settings\nwait Reset App\nswitch 2\nswitch 3\nmenu\ntap Home\nwait Licence:\n");
            string screen = phone.Run(Phone.Login + "wait Hi Leeds\nmenu\ntap Settings\nwait Reset App\nmenu\ntap Scanner\ntap btnScan\nwait Capture\n");

            Assert.Contains("1. Display full contact details after scan  (on)", screen);
            Assert.Contains("2. Restrict to the standard barcode type  (on)", screen);
            Assert.Contains("Camera reads ITF only, trying harder", screen);
        }

        [Fact]
        public void ResetIsRefusedWhileContactsAreUnsynchronisedAndOtherwiseStartsOver()
        {
            // The only difference between the two cases is Uploaded on the one contact: false
            // gives the Prohibited alert. True lets the reset go ahead, so the app goes back to
            // creating a pass code and the Licence table is empty.
            var unsynced = new Phone().Seed(Phone.Licence(), Phone.Contact("011002454890", "Ann", "Smith", synced: false));
            Assert.Contains("ALERT Prohibited", unsynced.Run(Phone.Login + "wait Hi Leeds\nmenu\ntap Settings\ntap btnReset\nanswer OK\n"));

            var synced = new Phone().Seed(Phone.Licence(), Phone.Contact("011002454890", "Ann", "Smith"));
            string screen = synced.Run(Phone.Login + "wait Hi Leeds\nmenu\ntap Settings\ntap btnReset\nanswer Yes\nwait create a 4 digit\n");
            Assert.Equal(0, synced.Query(db => db.Table<Licence>().Count()));
        }

        [Fact]
        public void ContactDetailsKeepNotesAndTagsEditedOnThem()
        {
            // The list shows Ben before Ann although Ann is seeded second, so tap 2 opens Ann.
            // Switch 1 pressed once ends as Yes, stored 1. Switch 2 pressed twice ends as No,
            // stored -1. The edit also marks the contact dirty.
            var phone = new Phone().Seed(Phone.Licence(), Phone.Contact("011002454906", "Ben", "Adams"), Phone.Contact("011002454890", "Ann", "Smith"));
            string screen = phone.Run(Phone.Login + "wait Hi Leeds\nmenu\ntap Contacts\nwait Ann Smith\ntap 2\nwait First scanned\ntap Notes\ntype txtNotes Wants a prospectus\n" +
                "tap Tags\nswitch 1\nswitch 2\nswitch 2\nback\nwait Ben Adams\ntap Ann Smith\ntap Notes\nwait Wants a prospectus\ntap Tags\nwait Undergraduate  [Yes]\n");

            Assert.Contains("1. Ben Adams  Leeds Grammar", screen);
            Assert.Contains("2. Postgraduate  [No]", screen);
            Contact ann = phone.Query(db => db.Table<Contact>().First(c => c.BarCode == "011002454890"));
            Assert.Equal("Wants a prospectus", ann.Notes);
            Assert.Equal("<Qualifiers><Item Id='1'>1</Item><Item Id='2'>-1</Item></Qualifiers>", ann.Qualifiers);
            Assert.True(ann.IsDirty);
        }

        [Fact]
        public void StatsShowTilesSlicesAndKey()
        {
            // There are 4 contacts and 2 scan logs, one of them invalid, and the Scanned tile
            // counts both logs. Tagged counts the 2 contacts with qualifiers. Undergraduate is 1
            // for Ann and Ben, giving 2 of 4 contacts = 50%. Postgraduate is 1 only for Ann (Ben's
            // -1 is left out), giving 1 of 4 = 25%.
            var phone = new Phone().Seed(Phone.Licence(), Phone.Contact("011002454890", "Ann", "Smith", qualifiers: "<Qualifiers><Item Id='1'>1</Item><Item Id='2'>1</Item></Qualifiers>"),
                Phone.Contact("011002454906", "Ben", "Adams", qualifiers: "<Qualifiers><Item Id='1'>1</Item><Item Id='2'>-1</Item></Qualifiers>"),
                Phone.Contact("011002454913", "Cara", "Jones"), Phone.Contact("011002454920", "Dan", "Hall"),
                new ScanLog { DeviceId = 7, BarCode = "011002454890" }, new ScanLog { DeviceId = 7, BarCode = "123", Invalid = true });
            string screen = phone.Run(Phone.Login + "wait Hi Leeds\nmenu\ntap Stats\nwait Tagged\n");

            Assert.Contains("2 / Scanned  4 / Contacts  2 / Tagged", screen);
            Assert.Contains("slice Undergraduate = 2  slice Postgraduate = 1", screen);
            Assert.Contains("Undergraduate - 2 (50%)", screen);
            Assert.Contains("Postgraduate - 1 (25%)", screen);
        }

        [Fact]
        public void VersionOneDatabaseIsUpgradedToThreeOnItsFirstStart()
        {
            var phone = new Phone();
            // This builds a version-1 database by hand, with only the DBVersion, Licence and
            // Contact tables and no AppConfig. One start must raise the version to 3 and create
            // the ScanLog table, which Count needs in order to succeed.
            phone.Query(db => { db.CreateTables<DBVersion, Licence, Contact>(); return db.Insert(new DBVersion { Num = 1 }); });
            phone.Run("wait create a 4 digit\n");
            Assert.Equal(3, phone.Query(db => db.Table<DBVersion>().Single().Num));
            Assert.Equal(0, phone.Query(db => db.Table<ScanLog>().Count()));
        }
    }
}
