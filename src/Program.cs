using System;
using System.IO;
using System.Threading;
using System.Linq;
using System.Configuration;
using System.Net;
using System.Security.Cryptography;
using System.Timers;

namespace SolarDumper
{
    public class Program
    {
        /// <summary>
        /// Downloads once at startup, then on every timer tick, and stays running until a line is
        /// read from the console.
        /// </summary>
        static void Main(string[] args)
        {
            // The interval is in milliseconds: 15 × 60 × 1000 = 900000.
            double interval = 900000; //set to 15 minutes
            using (Dumper dump = new Dumper())
            {
                Console.Write(".");
                dump.GetFiles();
            }
            System.Timers.Timer timer = new System.Timers.Timer(interval);
            timer.Elapsed += new ElapsedEventHandler(getImages);
            timer.Enabled = true;
            timer.Start();
            GC.KeepAlive(timer);
            Console.ReadLine();
        }

        private static readonly object CycleLock = new Object();

        /// <summary>
        /// Timer ticks are raised on pool threads, so a slow download can overlap the next tick.
        /// </summary>
        private static void getImages(Object sender, ElapsedEventArgs e)
        {
            // Each Dumper's Dispose clears the shared statics, so a tick waits for one still running.
            lock (CycleLock)
            using (Dumper dump = new Dumper())
            {
                Console.Write(".");
                dump.GetFiles();
            }
        }

        /// <summary>
        /// The static fields are shared by every instance; the constructor fills them and Dispose
        /// clears them.
        /// </summary>
        public class Dumper : IDisposable
        {
            private bool _disposed;
            /// <summary>
            /// This is per instance and starts false, so each new Dumper reloads the statics after
            /// an earlier Dispose has nulled them.
            /// </summary>
            private bool _configLoaded;
            private static readonly object ConfigLock = new Object();
            public static string[] imgTypes;
            public static string imgWidth;
            public static string imgBaseUrl;
            public static string imgDumpDirectory;

            public Dumper()
            {
                EnsureConfig();
            }

            private void EnsureConfig()
            {
                if (_configLoaded) return;
                lock (ConfigLock)
                {
                    // This is checked again inside the lock in case another thread finished
                    // loading while this one waited.
                    if (_configLoaded) return;
                    imgDumpDirectory = AppDomain.CurrentDomain.BaseDirectory + "\\";
                    // This is the default when there are no app settings or the imgTypesList key
                    // is absent.
                    var typesVal = "0304";
                    if (ConfigurationManager.AppSettings.HasKeys())
                    {
                        typesVal = ConfigurationManager.AppSettings["imgTypesList"] ?? typesVal;
                    }

                    // A value such as "a,b" yields two types; a value with no comma yields one.
                    imgTypes = typesVal.Split(',');
                    imgWidth = "2048";
                    imgBaseUrl = "http://sdo.gsfc.nasa.gov/assets/img/latest/latest_";
                    
                    _configLoaded = true;
                }
            }

            #region IDisposable

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            ~Dumper()
            {
                Dispose(false);
            }

            protected virtual void Dispose(bool disposing)
            {
                if (_disposed) return;
                // Only an explicit Dispose clears the statics; the finalizer path leaves them
                // alone.
                if (disposing)
                {
                    //Managed resources and string statics here to be cleaned-up
                    imgTypes = null;
                    imgWidth = null;
                    imgBaseUrl = null;
                    imgDumpDirectory = null;
                }

                _disposed = true;
            }

            #endregion

            public void GetFiles()
            {
                using (WebClient client = new WebClient())
                {
                    client.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                    client.Headers.Add("Cache-Control", "no-cache");
                    foreach (var imgType in imgTypes)
                    {
                        imgDumpDirectory = AppDomain.CurrentDomain.BaseDirectory + "\\";
                        // With width "2048" and type "0304", the base URL gets "2048_0304.jpg"
                        // appended.
                        var url = imgBaseUrl + imgWidth + "_" + imgType + ".jpg";
                        // ToFileTime gives 100-nanosecond ticks, so same-length stamps sort by
                        // name in time order.
                        var outputFn = imgDumpDirectory + imgType + "_" + DateTime.Now.ToFileTime() + ".jpg";
                        client.DownloadFile(url, outputFn);

                        // Sorting names in descending order puts the file just downloaded first
                        // and the previous download for this type second.
                        var lastPair = Directory.GetFiles(imgDumpDirectory, imgType+"*.jpg").Select(fn => new FileInfo(fn)).OrderByDescending(f => f.Name).ToArray();
                        //Is file hash the same as the last file? if so delete newest file, as it is the dupe of older.
                        if (lastPair.Length > 1)
                        {
                            // If the hashes match, the image is unchanged, so the new copy is
                            // removed and only distinct images are kept.
                            if (ComputeFileHash(lastPair[0].ToString()) == ComputeFileHash(lastPair[1].ToString()))
                            {
                                File.Delete(lastPair[0].ToString());
                            }
                        }
                        
                    }
                }
            }

            /// <summary>
            /// Returns the 16-byte MD5 as hyphen-separated hex pairs, such as "0F-A3-…", which
            /// compare as plain strings.
            /// </summary>
            public static string ComputeFileHash(string fileName)
            {
                using (FileStream fin = File.OpenRead(fileName))
                using (MD5 md5 = MD5.Create())
                    return BitConverter.ToString(md5.ComputeHash(fin));
            }
        }
    }
}
