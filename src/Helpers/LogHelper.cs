/*
 * Writes timestamped lines to one log file per day and also sends each line to the debug output.
 * LogYaz and LogHata add a local timestamp, and LogHata also adds an error marker, before passing
 * the line to LogYazHam. LogYazHam performs every write under a single lock. If no folder has been
 * set, it uses a Logs folder under the application base directory.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace QuantumUpdateManager.Helpers
{
    public static class LogHelper
    {
        private static string _logKlasoru;
        private static readonly object _lockObj = new object();

        /// <summary>
        /// Any directory-creation failure here reaches the caller, whereas LogYazHam swallows its
        /// failures.
        /// </summary>
        public static void SetLogKlasoru(string klasor)
        {
            _logKlasoru = klasor;
            Directory.CreateDirectory(_logKlasoru);
        }

        public static void LogYaz(string mesaj)
        {
            LogYazHam($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {mesaj}");
        }

        public static void LogHata(string mesaj)
        {
            LogYazHam($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] HATA: {mesaj}");
        }

        public static void LogYazHam(string mesaj)
        {
            try
            {
                lock (_lockObj)
                {
                    // The fallback applies only while the folder is null or whitespace, and once
                    // assigned it stays in use.
                    if (string.IsNullOrWhiteSpace(_logKlasoru))
                    {
                        _logKlasoru = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                        Directory.CreateDirectory(_logKlasoru);
                    }

                    // The file name uses the local date, so the first write after midnight starts
                    // a new file.
                    var logDosyasi = Path.Combine(_logKlasoru, $"UpdateManager_{DateTime.Now:yyyy-MM-dd}.log");
                    File.AppendAllText(logDosyasi, mesaj + Environment.NewLine);
                    Debug.WriteLine(mesaj);
                }
            }
            catch
            {
                // Log hatası ana akışı durdurmamalı.
            }
        }
    }
}
