/*
 * Drives the app through scripted Phone runs and checks what both the screen and the service
 * record. Most tests start a Service, point Phone.ServiceUrl at its Url and seed the device
 * database with licences, contacts or scan logs. They then run a newline-separated command script
 * that begins with Phone.Login. Assertions read the returned screen text, service.Output or
 * service.Saw, and rows fetched through phone.Query. Each Service sits in a using declaration, so
 * it is disposed when its test ends.
 */
using System.Linq;
using System.Text.RegularExpressions;
using TorveNo.PRIVOVIO.Core.Schema;
using Xunit;

namespace TorveNo.PRIVOVIO.Tests
{
    /// <summary>
    /// The jobs that talk to the TorveNo service, against its stand-in.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// ScanOf fills {0} through string.Format, so the barcode is typed into txtCamera before
        /// the capture tap.
        /// </summary>
        private const string Scan = "menu\ntap Scanner\ntap btnScan\ntype txtCamera {0}\ntap btnCapture\n";

        private static string ScanOf(string barcode) => string.Format(Scan, barcode);

        [Fact]
        public void LoginRefusesCodesTheServiceDoesNotIssueAndTheDemoCodeForOthers()
        {
            using var service = new Service();
            var phone = new Phone { ServiceUrl = service.Url };
            // Three login attempts each end in an alert answered OK. The first uses prv-7777, the
            // second taps btnLogin again, and the third uses the password demo.
            string screen = phone.Run(Phone.Login + "wait confirm\n" + Phone.Login + "wait Username\ntype txtUsername bob\ntype txtPassword prv-7777\ntap btnLogin\nanswer OK\n" +
                "tap btnLogin\nanswer OK\ntype txtPassword demo\ntap btnLogin\nanswer OK\n");

            Assert.Equal(3, Regex.Matches(screen, "ALERT Error: Your login details are invalid").Count);
            // The code typed in lower case reaches the service upper-cased.
            Assert.Contains("ValidateLicence Username=bob Code=PRV-7777", service.Output);
            // The second attempt reaches the service with an empty code, and the demo password
            // never reaches it as a code.
            Assert.Contains("ValidateLicence Username=bob Code=\n", service.Output.Replace("\r", ""));
            Assert.DoesNotContain("Code=DEMO", service.Output);
        }

        [Fact]
        public void LoginWithACodeStoredOnTheDeviceConfirmsItAndOpensMain()
        {
            using var service = new Service();
            // A licence is seeded unselected and PassCode is off. Logging in with its own code,
            // prv-1001, asks for confirmation, which is cancelled once and then given.
            var phone = new Phone { ServiceUrl = service.Url, PassCode = false }.Seed(Phone.Licence(selected: false));
            string screen = phone.Run(Phone.Login + "wait confirm\n" + Phone.Login + "wait Username\ntype txtUsername bob\ntype txtPassword prv-1001\ntap btnLogin\n" +
                "wait CONFIRM\ntap CANCEL\ntap btnLogin\ntap CONFIRM\nwait Hi Leeds\n");

            // The confirmation line lists the stored licence's code, device id, names and dates.
            Assert.Contains("PRV-1001 / 7 / Leeds University / Leeds higher education exhibition Spring / 01 Dec 2026 - 31 Dec 2099", screen);
            // The code matched a licence already on the device, so no ValidateLicence call was
            // made.
            Assert.DoesNotContain("ValidateLicence", service.Output);
        }

        [Fact]
        public void LoginNeedsAConnection()
        {
            var phone = new Phone { PassCode = false };
            // No Service is started and offline is set, so the login tap ends in the connection
            // alert.
            string screen = phone.Run(Phone.Login + "wait confirm\n" + Phone.Login + "wait Username\ntap btnLogin\nanswer OK\n", offline: true);

            Assert.Contains("ALERT Error: You must be connected to the internet to activate a device code.", screen);
        }

        [Fact]
        public void ActivateByStoredCodeOpensMainAndTheDeviceLogReachesTheService()
        {
            using var service = new Service();
            var phone = new Phone { ServiceUrl = service.Url }.Seed(Phone.Licence(selected: false));
            // The first lookup, prv-0404, is sent with an empty username and refused. The second,
            // prv-1001, matches the seeded licence and opens main. The device log is then
            // submitted from Settings.
            string screen = phone.Run(Phone.Login + "wait Licences\ntap btnNewCode\ntype txtCode prv-0404\ntap LOOKUP\nanswer OK\ntype txtCode prv-1001\ntap LOOKUP\ntap CONFIRM\nwait Hi Leeds\n" +
                "menu\ntap Settings\ntap btnSyncData\ntap imgSubmitLog\nanswer Yes\nanswer OK\n");

            Assert.Contains("ALERT Error: Your licence code is invalid", screen);
            Assert.Contains("ValidateLicence Username= Code=PRV-0404", service.Output);
            // The uploaded log carries device id 7, the app version line and a manual activation
            // entry.
            Assert.True(service.Saw("UploadDeviceLog DeviceId=7"));
            Assert.True(service.Saw("App Version:\t\tV1.23.170522"));
            Assert.Contains("Activate.ActivateCode - {manual} - Licence activated.", service.Output);
        }

        [Fact]
        public void ScannerResolvesAPassAndDownloadsItsEvent()
        {
            using var service = new Service();
            var phone = new Phone { ServiceUrl = service.Url }.Seed(Phone.Licence(eventId: 0));
            // The eleven digits typed here come back as the twelve-digit barcode with a leading
            // zero, on screen and in DownloadEvent.
            string screen = phone.Run(Phone.Login + "wait Hi Leeds\n" + ScanOf("11002454890") + "wait First scanned\nback\nwait Scan Count: 1\n");

            Assert.Contains("Ann Smith / Leeds Grammar / Student / Barcode: 011002454890", screen);
            Assert.Contains("Scan Count: 1 - Last Scan:", screen);
            Assert.Contains("DownloadEvent BarCode=011002454890", service.Output);
            // The licence was seeded with eventId 0. After the scan it holds event 101 and that
            // event's qualifiers.
            Licence licence = phone.Query(db => db.Table<Licence>().First());
            Assert.Equal(101, licence.EventId);
            Assert.Contains("Undergraduate", licence.Qualifiers);
            Assert.Equal(1, phone.Query(db => db.Table<ScanLog>().Count()));
        }

        [Fact]
        public void ScannerRejectsOtherEventsPassesAndBadCaptures()
        {
            using var service = new Service();
            var phone = new Phone { ServiceUrl = service.Url }.Seed(Phone.Licence());
            // One barcode belongs to another event, and the capture 123 is shown as 0123 in the
            // alert. Both scans are still stored, giving two ScanLog rows.
            string screen = phone.Run(Phone.Login + "wait Hi Leeds\n" + ScanOf("012003000017") + "answer OK\ntap btnScan\ntype txtCamera 123\ntap btnCapture\nanswer OK\n");

            Assert.Contains("ALERT Error: Unable to resolve the barcode [012003000017]. It appears to be for a different event.", screen);
            Assert.Contains("ALERT Error: The data [0123] from this barcode does not appear to be valid.", screen);
            Assert.Equal(2, phone.Query(db => db.Table<ScanLog>().Count()));
        }

        [Fact]
        public void ScannerIsRefusedWhenTheEventHasClosed()
        {
            // No Service is needed: the close date is past, so the scan tap only raises the
            // expired alert and Capture never appears.
            string screen = new Phone().Seed(Phone.Licence(closes: "2025-10-03")).Run(Phone.Login + "wait Hi Leeds\nmenu\ntap Scanner\ntap btnScan\nanswer OK\n");

            Assert.Contains("ALERT Expired: This event has expired so scanning is disabled.", screen);
            Assert.DoesNotContain("Capture", screen);
        }

        [Fact]
        public void NotesAndTagsEditedOnlineReachTheServiceAsAnUpdate()
        {
            using var service = new Service();
            var phone = new Phone { ServiceUrl = service.Url }.Seed(Phone.Licence(), Phone.Contact("011002454890", "Ann", "Smith"));
            // Notes text and tag switch 1 are edited, then back is pressed while online.
            phone.Run(Phone.Login + "wait Hi Leeds\nmenu\ntap Contacts\ntap Ann Smith\ntap Notes\ntype txtNotes Call back\ntap Tags\nswitch 1\nback\nwait Contacts\n");

            Assert.True(service.Saw("UpdateContact DeviceId=7 Data=<R><BarCode>011002454890</BarCode>"));
            Assert.Contains("<Notes>Call back</Notes>", service.Output);
            // Once the update reaches the service, the contact is no longer dirty.
            Assert.False(phone.Query(db => db.Table<Contact>().First().IsDirty));
        }

        [Fact]
        public void ScanLogSyncResolvesUnresolvedScansAndMarksUnknownOnesInvalid()
        {
            using var service = new Service();
            // Two scan logs are seeded, plus a contact that holds only the second barcode.
            var phone = new Phone { ServiceUrl = service.Url }.Seed(Phone.Licence(),
                new ScanLog { DeviceId = 7, BarCode = "011002454890" }, new ScanLog { DeviceId = 7, BarCode = "099999999999" },
                new Contact { DeviceId = 7, BarCode = "099999999999" });
            // The list is shown by a long press on btnSyncData after the sync.
            string screen = phone.Run(Phone.Login + "wait Hi Leeds\nmenu\ntap Settings\ntap btnSyncData\nwait (2 to sync)\ntap btnSyncData\nwait (0 to sync)\nlongpress btnSyncData\n");

            // Ann's scan shows Orange before the sync and Green after it; the unknown barcode
            // stays Gray.
            Assert.Contains("1. 01/01/0001 00:00:00  011002454890  Orange", screen);
            Assert.Contains("1. 01/01/0001 00:00:00  011002454890  Green", screen);
            Assert.Contains("2. 01/01/0001 00:00:00  099999999999  Gray", screen);
            // Both scans travel in one Data block, with unset scan times written as 0001-01-01,
            // and exactly two such requests are expected.
            Assert.Equal(2, Regex.Matches(service.Output, "GetBarcodeInfoBULK DeviceId=7 Data=<Data><R><BarCode>011002454890</BarCode><DateScanned>0001-01-01 00:00:00</DateScanned></R><R><BarCode>099999999999</BarCode>").Count);
            Assert.Contains("UploadScannedContactBULK DeviceId=7 Data=<Records><R><BarCode>011002454890</BarCode>", service.Output);
            // Single requires exactly one contact row after the sync: Ann's, downloaded, uploaded
            // and with her name filled.
            Contact ann = phone.Query(db => db.Table<Contact>().Single());
            Assert.True(ann.Downloaded && ann.Uploaded);
            Assert.Equal("Ann", ann.FirstName);
        }

        [Fact]
        public void ScanLogSyncCancelStopsBetweenBatches()
        {
            using var service = new Service();
            // Sixty scan logs are seeded with barcodes 099000000000 to 099000000059, and the
            // licence is prepended so it is the first seeded row.
            var rows = Enumerable.Range(0, 60).Select(i => (object)new ScanLog { DeviceId = 7, BarCode = "0990000000" + i.ToString("00") }).Prepend(Phone.Licence()).ToArray();
            var phone = new Phone { ServiceUrl = service.Url }.Seed(rows);
            string screen = phone.Run(Phone.Login + "wait Hi Leeds\nmenu\ntap Settings\ntap btnSyncData\nwait (60 to sync)\ntap btnSyncData\ntap Cancel\n");

            Assert.DoesNotContain("Processed 60 of 60", screen);
            Assert.DoesNotContain("(0 to sync)", screen);
            // Fewer than three bulk requests shows the cancel stopped the run before all batches
            // were sent.
            Assert.True(Regex.Matches(service.Output, "GetBarcodeInfoBULK").Count < 3);
        }

        [Fact]
        public void SelectingALicenceSyncsItsPendingContactsInTheBackground()
        {
            using var service = new Service();
            Contact dirty = Phone.Contact("011002454913", "Cara", "Jones");
            dirty.IsDirty = true;
            // One contact holds only a barcode, one is built with synced: false and one is dirty.
            // Each needs a different request.
            var phone = new Phone { ServiceUrl = service.Url }.Seed(Phone.Licence(selected: false), new Contact { DeviceId = 7, BarCode = "011002454890" },
                Phone.Contact("011002454906", "Ben", "Adams", synced: false), dirty);
            // Tapping the first licence selects it, and the three requests follow.
            phone.Run(Phone.Login + "wait Licences\ntap 1\nwait Hi Leeds\n");

            Assert.True(service.Saw("DownloadContact DeviceId=7 EventId=101 BarCode=011002454890"));
            Assert.True(service.Saw("UploadContact DeviceId=7 Data=<R><BarCode>011002454906</BarCode>"));
            Assert.True(service.Saw("UpdateContact DeviceId=7 Data=<R><BarCode>011002454913</BarCode>"));
        }

        [Fact]
        public void NewerVersionPromptsAgainEveryReminderInterval()
        {
            // data.xml from the test output folder is copied with LatestVersion raised and
            // ReminderInterval lowered to 2.
            string data = System.IO.File.ReadAllText(System.IO.Path.Combine(System.AppContext.BaseDirectory, "data.xml"))
                .Replace("<LatestVersion>V1.23.170522</LatestVersion>", "<LatestVersion>V2.0.0</LatestVersion>").Replace("<ReminderInterval>3<", "<ReminderInterval>2<");
            using var service = new Service(data);
            var phone = new Phone { ServiceUrl = service.Url }.Seed(Phone.Licence());
            // Two scans are made, and each update prompt is answered No.
            string screen = phone.Run(Phone.Login + "wait Hi Leeds\n" + ScanOf("011002454890") + "answer No\nwait First scanned\nback\nwait Scan Count: 1\n" +
                "tap btnScan\ntype txtCamera 011002454906\ntap btnCapture\nanswer No\nwait Ben Adams\n");

            // Each "answer No" waits for a prompt on screen: the first reply prompts, the third again.
            Assert.Contains("ALERT UPDATE: A new version of this app is available.", screen);
            Assert.True(service.Saw("UpdateContact DeviceId=7 Data=<R><BarCode>011002454890</BarCode>"));
        }
    }
}
