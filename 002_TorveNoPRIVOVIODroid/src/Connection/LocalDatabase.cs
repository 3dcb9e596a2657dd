/*
 * Stores the app's records in one SQLite file, TorveNo.db, in the personal folder, through a
 * single async connection opened when the object is built. Exists and Delete act on the file
 * itself, Create builds the tables, and Insert, Update and Remove pass any mapped object to the
 * connection. Every method except Connection catches exceptions, logs the method name with the
 * error source and message through Lib.WriteToLog, and returns false instead of throwing, so
 * callers must check the result.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using TorveNo.PRIVOVIO.Core;
using TorveNo.PRIVOVIO.Core.Schema;
using SQLite;
using Android;
using Xamarin.Forms;
using Android.App;
using Android.OS;
using Android.Runtime;
namespace TorveNo.PRIVOVIO.Droid.Connection
{
    public class LocalDatabase : TorveNo.PRIVOVIO.Core.Connection.LocalDatabase
    {
        /// <summary>
        /// The path is fixed when the object is built, and Exists, Delete and the connection all
        /// use this same file.
        /// </summary>
        private string _DatabasePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "TorveNo.db");
        private SQLiteAsyncConnection _Connection;
        public LocalDatabase()
        {
            // The false argument tells sqlite-net to store DateTime values as text rather than as
            // tick counts.
            this._Connection = new SQLiteAsyncConnection(this._DatabasePath, false);
        }
        public SQLiteAsyncConnection Connection()
        {
            return this._Connection;
        }
        public async Task<bool> Exists()
        {
            try
            {
                return await Task.Run(delegate
                {
                    return File.Exists(this._DatabasePath);
                });
            }
            catch (Exception ex)
            {
                Lib.WriteToLog("LocalDatabase.Exists", ex.Source, ex.Message);
                return false;
            }
        }
        public async Task<bool> Create()
        {
            try
            {
                // One call builds the tables for all five record types; a failure on any of them
                // is logged and reported as false.
                await this._Connection.CreateTablesAsync<DBVersion, AppConfig, Licence, Contact, ScanLog>(CreateFlags.None);
            }
            catch (Exception ex)
            {
                Lib.WriteToLog("LocalDatabase.Create", ex.Source, ex.Message);
                return false;
            }
            return true;
        }
        public async Task<bool> Delete()
        {
            try
            {
                // Pooled connections are released first so that no open handle keeps the file in
                // use while it is deleted.
                SQLiteAsyncConnection.ResetPool();
                await Task.Run(delegate
                {
                    File.Delete(this._DatabasePath);
                });
            }
            catch (Exception ex)
            {
                Lib.WriteToLog("LocalDatabase.Delete", ex.Source, ex.Message);
                return false;
            }
            return true;
        }
        public async Task<bool> Insert(object obj)
        {
            try
            {
                await this._Connection.InsertAsync(obj);
            }
            catch (Exception ex)
            {
                Lib.WriteToLog("LocalDatabase.Insert", ex.Source, ex.Message);
                return false;
            }
            return true;
        }
        public async Task<bool> Update(object obj)
        {
            try
            {
                await this._Connection.UpdateAsync(obj);
            }
            catch (Exception ex)
            {
                Lib.WriteToLog("LocalDatabase.Update", ex.Source, ex.Message);
                return false;
            }
            return true;
        }
        public async Task<bool> Remove(object obj)
        {
            try
            {
                await this._Connection.DeleteAsync(obj);
            }
            catch (Exception ex)
            {
                Lib.WriteToLog("LocalDatabase.Remove", ex.Source, ex.Message);
                return false;
            }
            return true;
        }
    }
}
