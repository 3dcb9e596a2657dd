/*
 * A SQLite table row that holds the stored pass code and app settings, with full details shown by
 * default.
 */
using System;
using SQLite;

namespace TorveNo.PRIVOVIO.Core.Schema
{
    public class AppConfig
    {
        [PrimaryKey, AutoIncrement]
        public Int64 PK { get; set; }
        public string PassCode { get; set; }
        public bool PlaySounds { get; set; }
        public bool RestrictBarcode { get; set; }
        public bool TryHarder { get; set; }
        public bool ShowFullDetails { get; set; } = true;
    }
}
