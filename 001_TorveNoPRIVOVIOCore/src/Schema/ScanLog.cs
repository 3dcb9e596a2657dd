using System;
using System.Text.RegularExpressions;
using SQLite;
using Xamarin.Forms;

namespace TorveNo.PRIVOVIO.Core.Schema
{
    /// <summary>
    /// One capture by the scanner, kept whether or not it resolved to a contact.
    /// </summary>
    public class ScanLog
    {
        [PrimaryKey, AutoIncrement]
        public long PK { get; set; }
        public long DeviceId { get; set; }
        public string BarCode { get; set; }
        public DateTime DateScanned { get; set; }
        public bool Invalid { get; set; }

        /// <summary>
        /// Gray: invalid; Green: this device's contact for the barcode is downloaded and uploaded;
        /// Orange: still to sync.
        /// </summary>
        [Ignore]
        public Color ColourCode
        {
            get
            {
                if (Invalid) return Color.Gray;
                Contact c = DB.Con.Connection().Table<Contact>().Where(i => i.DeviceId == DeviceId && i.BarCode == BarCode).FirstOrDefaultAsync().Result;
                return c != null && c.Downloaded && c.Uploaded ? Color.Green : Color.Orange;
            }
        }

        public ScanLog()
        {
        }

        /// <summary>
        /// A pass barcode is 12 digits, like 011002454890.
        /// </summary>
        public ScanLog(string barcode)
        {
            DeviceId = DB.Licence.DeviceId;
            BarCode = barcode;
            DateScanned = DateTime.Now;
            Invalid = !Regex.IsMatch(barcode, @"^\d{12}$");
        }
    }
}
