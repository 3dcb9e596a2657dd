using System;
using System.Threading.Tasks;
using System.Xml.Linq;
using SQLite;
using TorveNo.PRIVOVIO.Core.Connection;

namespace TorveNo.PRIVOVIO.Core.Schema
{
    /// <summary>
    /// A licence code paired with this device, and the event it is for once that is known.
    /// </summary>
    public class Licence
    {
        [PrimaryKey]
        public string Code { get; set; }
        public long DeviceId { get; set; }
        public string ContactOrg { get; set; } = "";
        public long EventId { get; set; }
        public string EventName { get; set; } = "";
        public DateTime DateOpen { get; set; }
        public DateTime DateClose { get; set; }
        /// <summary>
        /// The event's tags: &lt;Qualifiers&gt;&lt;Item&gt;&lt;Id/&gt;&lt;Name/&gt;&lt;/Item&gt;…&lt;/Qualifiers&gt;.
        /// </summary>
        public string Qualifiers { get; set; } = "<Qualifiers />";
        public bool Selected { get; set; }

        [Ignore]
        public string EventDates => EventId == 0 ? "" : DateOpen.ToString("dd MMM yyyy") + " - " + DateClose.ToString("dd MMM yyyy");

        /// <summary>
        /// False once the event's closing date has passed; a licence whose event is not yet known
        /// stays active so that its first scan can download the event.
        /// </summary>
        [Ignore]
        public bool IsActive => EventId == 0 || DateTime.Today <= DateClose.Date;

        public string DeviceIdentity()
        {
            return Code + " / " + DeviceId.ToString();
        }

        /// <summary>
        /// Asks the service to pair this device with the licence code; the licence is filled from
        /// the answer.
        /// </summary>
        public async Task<bool> Validate(string username, string code)
        {
            Request req = new Request(null);
            req.SetObjectType("Handlers.Torveno");
            req.SetAction("ValidateLicence");
            req.SetParameter("Username", username);
            req.SetParameter("Code", code);

            if (!await req.Send(false)) return false;

            Response r = req.GetResponse();
            Code = code;
            DeviceId = long.Parse(r.GetParameter("DeviceId"));
            ContactOrg = r.GetParameter("ContactOrg");
            FillEvent(r);
            return true;
        }

        /// <summary>
        /// Downloads the event that the pass barcode belongs to and stores it with the licence.
        /// </summary>
        public async Task<bool> DownloadEvent(string barcode)
        {
            Request req = new Request(DB.Credentials);
            req.SetObjectType("Handlers.Torveno");
            req.SetAction("DownloadEvent");
            req.SetParameter("BarCode", barcode);

            if (!await req.Send(false)) return false;

            FillEvent(req.GetResponse());
            await DB.Con.Update(this);
            DB.Qualifiers = XDocument.Parse(Qualifiers);
            return true;
        }

        private void FillEvent(Response r)
        {
            if (r.GetParameter("EventId") == "") return;
            EventId = long.Parse(r.GetParameter("EventId"));
            EventName = r.GetParameter("EventName");
            DateOpen = DateTime.Parse(r.GetParameter("DateOpen"));
            DateClose = DateTime.Parse(r.GetParameter("DateClose"));
            Qualifiers = r.GetParameter("Qualifiers");
        }
    }
}
