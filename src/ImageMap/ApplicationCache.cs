/*
 * Holds one process-wide CacheData object and moves it between memory, the phone's application
 * state dictionary and an isolated storage file. Callers load it through ReadFromMemoryOrDisk,
 * which prefers the copy kept in PhoneApplicationService state and otherwise deserializes
 * cache.xml. Both paths end with Initialized set. SaveInMemory and Save write the data back only
 * after initialization, so an unloaded default object never replaces saved data. The lock on
 * syncRoot guards both instance creation and the swap of data in Restore.
 */
using System;
using System.IO;
using Microsoft.Phone.Shell;
using System.IO.IsolatedStorage;
using System.Windows;

namespace ImageMap
{
    public class ApplicationCache
    {
        public static volatile ApplicationCache instance = null;

        /// <summary>
        /// Set once data has been loaded or a load was attempted; both save methods check it before
        /// writing.
        /// </summary>
        public volatile bool Initialized = false;

        private static string FileName = "cache.xml";
        private static string Key = "CacheData";
        private CacheData data;
        private static object syncRoot = new Object();

        public CacheData Data { get { return data; } }

        private ApplicationCache() 
        {
            // Empty default that stays in use until Restore replaces it, and is kept if the file
            // is missing or unreadable.
            data = new CacheData();
        }

        public static ApplicationCache Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new ApplicationCache();
                    }
                }

                return instance;
            }
        }

        public void Restore(CacheData data) 
        {
            lock (syncRoot)
            {
                this.data = data;
                Initialized = true;
            }
        }

        public void SaveInMemory()
        {
            if (Initialized)
            {
                PhoneApplicationService.Current.State[Key] = Data;
            }
        }

        public void ReadFromMemoryOrDisk()
        {
            if (!Initialized)
            {
                if (PhoneApplicationService.Current.State.ContainsKey(Key))
                    Restore(PhoneApplicationService.Current.State[Key] as CacheData);
                else
                    Read();
            }
        }

        public void Save()
        {
            if (Initialized)
            {
                // FileMode.Create truncates any existing file, so the file holds only the latest
                // write.
                using (IsolatedStorageFileStream isoStream = Storage.IsoStore.OpenFile(FileName, FileMode.Create, FileAccess.Write))
                {
                    CustomBinarySerializer ser = new CustomBinarySerializer(typeof(CacheData));
                    ser.WriteObject(isoStream, Instance.Data);
                }
            }
        }

        internal void Read()
        {
            if (Storage.IsoStore.FileExists(FileName))
            {
                using( IsolatedStorageFileStream isoStream = Storage.IsoStore.OpenFile( FileName, FileMode.Open, FileAccess.Read ) )
                {
                    // Any read or deserialization error is swallowed. The finally block still
                    // marks the cache initialized, leaving the default data in place, so a later
                    // Save overwrites the unreadable file.
                    try
                    {
                        CustomBinarySerializer ser = new CustomBinarySerializer(typeof(CacheData));
                        Instance.Restore( (CacheData)ser.ReadObject( isoStream ) );
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        Initialized = true;
                    }
                }
            }
            else
            {
                Initialized = true;
            }
        }

    }
}
