/*
 * Holds the app's shared static state for the selected licence and runs its contact sync.
 * SetVariables stores the licence, creates fresh Credentials, parses the Qualifiers XML and starts
 * SelectEvent in the background. SelectEvent moves the Selected mark in the local database to this
 * licence, then calls SyncContacts. Con must already hold a LocalDatabase before SetVariables
 * runs, because both async steps go through it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Xml.Linq;
using TorveNo.PRIVOVIO.Core.Schema;
using System.Threading.Tasks;
using TorveNo.PRIVOVIO.Core.Connection;

namespace TorveNo.PRIVOVIO.Core
{
    public class DB
    {
        public static bool syncing = false;
        /// <summary>
        /// Set to true by the Cancel button of the progress overlay that CF builds.
        /// </summary>
        public static bool cancel_sync = false;
        public static long tmpbarcode = 20000523;
        public static LocalDatabase Con;
        public static Credentials Credentials;
        public static Licence Licence;
        public static XDocument Qualifiers;

        public static void SetVariables(Licence e)
        {
            DB.Licence = e;
            DB.Credentials = new Credentials();
            // XDocument.Parse runs synchronously, so malformed Qualifiers text throws to the
            // caller before any background work starts.
            DB.Qualifiers = XDocument.Parse(e.Qualifiers);
            // The selection and sync run fire and forget, so this method returns before they
            // finish; their exceptions go to the log.
            _ = Task.Run(async () =>
            {
                try
                {
                    await SelectEvent();
                }
                catch (Exception ex)
                {
                    Lib.WriteToLog("DB.SetVariables", ex.Source, ex.Message);
                }
            });
        }

        public static async Task SelectEvent()
        {
            // Only the first licence found selected is cleared. If that is the same row as
            // Licence, it is cleared and then set again.
            Licence selected = await Con.Connection().Table<Licence>().Where(i => i.Selected).FirstOrDefaultAsync();
            if (selected != null)
            {
                selected.Selected = false;
                await Con.Update(selected);
            }
            Licence.Selected = true;
            await Con.Update(Licence);         
            await SyncContacts();
        }

        public static async Task SyncContacts()
        {          
            // A contact is pending when it is not downloaded, not uploaded, or dirty. Only
            // contacts for this licence's device are taken.
            List<Contact> contacts = await Con.Connection().Table<Contact>().Where(i => i.DeviceId == Licence.DeviceId && (!i.Downloaded || !i.Uploaded || i.IsDirty)).ToListAsync();
            foreach (Contact c in contacts)
            {
                // The event is downloaded from the contact's barcode while EventId is still 0, and
                // this check is repeated for each contact.
                if (Licence.EventId == 0)
                {
                    await Licence.DownloadEvent(c.BarCode);
                }
                // Each contact gets one action per pass, picked in this order. For example, a
                // contact with Uploaded false and IsDirty true is uploaded, not updated.
                if (!c.Downloaded)
                {
                    await c.Download(true);
                }
                else if (!c.Uploaded)
                {
                    await c.Upload();
                }
                else if (c.IsDirty)
                {
                    await c.Update();
                }
            }           
        }
    }
}
