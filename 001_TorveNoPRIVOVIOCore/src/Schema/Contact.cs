/*
 * Keeps a scanned pass as a SQLite row and syncs it with the service. The barcode constructor
 * stamps the device and scan time. Download fills the name, organisation and photo from the reply,
 * and Upload and Update send the barcode, scan time, notes and tags as XML. Each successful call
 * writes the row back through DB.Con. The flags record progress: Downloaded is set after details
 * arrive, Uploaded after an upload succeeds, and IsDirty is cleared after any successful upload or
 * update. Every request is built by NewRequest, which adds the handler, the action and DeviceId.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using SQLite;
using TorveNo.PRIVOVIO.Core.Connection;

namespace TorveNo.PRIVOVIO.Core.Schema
{
    /// <summary>
    /// A visitor whose pass this device scanned, with the user's notes and tags.
    /// </summary>
    public class Contact
    {
        /// <summary>
        /// SQLite assigns the key on insert. The DB.Con.Update calls later in this class therefore
        /// expect a row that was inserted first.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public long PK { get; set; }
        public long DeviceId { get; set; }
        public string BarCode { get; set; }
        public DateTime FirstScan { get; set; }
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public string OrgName { get; set; } = "";
        public string CapacityDesc { get; set; } = "";
        public string PhotoID { get; set; } = "";
        public string Notes { get; set; } = "";
        /// <summary>
        /// &lt;Qualifiers&gt;&lt;Item Id='5'&gt;1&lt;/Item&gt;…&lt;/Qualifiers&gt;: 1 the tag applies, -1 it doesn't, 0 not set.
        /// </summary>
        public string Qualifiers { get; set; } = "";
        public bool Downloaded { get; set; }
        public bool Uploaded { get; set; }
        public bool IsDirty { get; set; }

        /// <summary>
        /// Ignore keeps FullName out of the table. Trim drops the joining space when a name part is
        /// empty, e.g. "" and "Smith" give "Smith".
        /// </summary>
        [Ignore]
        public string FullName => (FirstName + " " + LastName).Trim();

        /// <summary>
        /// sqlite-net needs a parameterless constructor to build rows it reads back.
        /// </summary>
        public Contact()
        {
        }

        public Contact(string barcode)
        {
            // A licence must already be selected in DB.Licence, or this line fails.
            DeviceId = DB.Licence.DeviceId;
            BarCode = barcode;
            FirstScan = DateTime.Now;
        }

        public string BasicDetails()
        {
            // Until Download succeeds, only the barcode can be shown.
            if (!Downloaded) return BarCode + Lib.vbCrLf() + "(details not yet downloaded)";
            return FullName + Lib.vbCrLf() + OrgName + Lib.vbCrLf() + CapacityDesc;
        }

        public string FullDetails()
        {
            return BasicDetails() + Lib.vbCrLf(2) + "Barcode: " + BarCode + Lib.vbCrLf() + "First scanned: " + FirstScan.ToString("dd MMM yyyy HH:mm");
        }

        public long QualifierValue(string id)
        {
            // An empty string means no tag has been set, so every id reads as 0.
            if (string.IsNullOrEmpty(Qualifiers)) return 0;
            // The match is on the Id attribute as text, and the first match wins. For example,
            // Item Id='5' with text -1 gives -1 for id "5". Text that is not a whole number makes
            // long.Parse throw.
            XElement item = XDocument.Parse(Qualifiers).Root.Elements("Item").FirstOrDefault(i => (string)i.Attribute("Id") == id);
            return item == null ? 0 : long.Parse(item.Value);
        }

        public void PopulateRecord(Response r)
        {
            FirstName = r.GetParameter("FirstName");
            LastName = r.GetParameter("LastName");
            OrgName = r.GetParameter("OrgName");
            CapacityDesc = r.GetParameter("CapacityDesc");
            PhotoID = r.GetParameter("PhotoID");
            Downloaded = true;
        }

        public string Serialise()
        {
            // Qualifiers is added as a string, so its XML is escaped as text inside the Qualifiers
            // element rather than nested as elements.
            return new XElement("R",
                new XElement("BarCode", BarCode),
                new XElement("FirstScan", FirstScan.ToString("yyyy-MM-dd HH:mm:ss")),
                new XElement("Notes", Notes),
                new XElement("Qualifiers", Qualifiers)).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Fetches the visitor's details for this pass; false when the service says no (a scan's
        /// own download leaves the reason in Lib.LastScanStatus).
        /// </summary>
        public async Task<bool> Download(bool background)
        {
            Request req = NewRequest("DownloadContact");
            req.SetParameter("EventId", DB.Licence.EventId.ToString());
            req.SetParameter("BarCode", BarCode);

            bool ok = await req.Send(false);
            // The status message is saved before ok is checked, so a refusal's reason is kept. The
            // null check covers a Send that threw before any reply was stored.
            if (!background) Lib.LastScanStatus = req.GetResponse()?.GetStatusMessage() ?? "";
            if (!ok) return false;

            // The row is filled and stored only after an OK reply. The result is that of the
            // database update.
            PopulateRecord(req.GetResponse());
            return await DB.Con.Update(this);
        }

        public async Task<bool> Upload()
        {
            Request req = NewRequest("UploadContact");
            req.SetParameter("Data", Serialise());
            // On failure the flags stay as they were, so the contact still counts as not uploaded.
            if (!await req.Send(false)) return false;

            // Only this method sets Uploaded; Update clears IsDirty but leaves Uploaded alone.
            Uploaded = true;
            IsDirty = false;
            return await DB.Con.Update(this);
        }

        public async Task<bool> Update()
        {
            Request req = NewRequest("UpdateContact");
            req.SetParameter("Data", Serialise());
            if (!await req.Send(false)) return false;

            IsDirty = false;
            return await DB.Con.Update(this);
        }

        private Request NewRequest(string action)
        {
            // DB.Credentials must be set before any request is made, since its code and device id
            // go into the Credentials element.
            Request req = new Request(DB.Credentials);
            req.SetObjectType("Handlers.Torveno");
            req.SetAction(action);
            req.SetParameter("DeviceId", DeviceId.ToString());
            return req;
        }
    }
}
