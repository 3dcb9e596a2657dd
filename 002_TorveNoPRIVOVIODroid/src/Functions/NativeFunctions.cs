/*
 * Keeps a plain-text log for each device in the personal folder, in a file named from
 * Licence.DeviceId, so the writer and the reader find the same file only while that id is
 * unchanged. WriteToLog appends one timestamped line per call and ReadLog returns the whole file.
 * Both do the file work on a worker thread and drop any exception.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using TorveNo.PRIVOVIO.Core;
using static TorveNo.PRIVOVIO.Core.DB;
using Android;
using Xamarin.Forms;
using Android.App;
using Android.OS;
using Android.Runtime;

namespace TorveNo.PRIVOVIO.Droid.Functions
{
    internal class NativeFunctions : INativeFunctions
    {
        public async Task WriteToLog(string txt)
        {
            await Task.Run(() =>
            {
                try
                {
                    var fname = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "TorveNo_" + Licence.DeviceId.ToString() + ".log");
                    File.AppendAllText(fname, DateTime.Now.ToString() + " " + txt + Lib.vbCrLf());
                }
                catch (Exception ex) { }
            });
        }
        public async Task<string> ReadLog()
        {
            string log = "";
            await Task.Run(() =>
            {
                try
                {
                    var fname = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "TorveNo_" + Licence.DeviceId.ToString() + ".log");
                    // If the file is missing or cannot be read, the exception is dropped and the
                    // caller gets an empty string.
                    log = File.ReadAllText(fname);
                }
                catch (Exception ex) { }
            });
            return log;
        }
    }
}
