using System;
using SQLite;

namespace TorveNo.PRIVOVIO.Core.Schema
{
    public class DBVersion
    {
        [PrimaryKey, AutoIncrement]
        public Int64 PK { get; set; }
        /// <summary>
        /// A new row carries 2; SplashScreen's version 3 step raises it on the next start.
        /// </summary>
        public Int64 Num { get; set; } = 2;
    }
}
