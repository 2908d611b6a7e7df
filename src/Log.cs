/*
 * Appends timestamped lines to a file under a lock; Info entries are also passed to NowyWpis
 * subscribers, while Debug entries go only to the file. When Plik is null, nothing is written, but
 * Info still notifies subscribers.
 */
using System;
using System.IO;

namespace RaportDobowy
{
    /// <summary>
    /// Log programu zapisywany do pliku.
    /// </summary>
    public static class Log
    {
        /// <summary>Ścieżka pliku logu.</summary>
        public static string Plik;

        /// <summary>Zdarzenie UI: co się dzieje (bez szczegółów komunikacji).</summary>
        public static event Action<string> NowyWpis;

        public static void Info(string tekst)
        {
            Zapisz(tekst, true);
        }

        public static void Debug(string tekst)
        {
            Zapisz(tekst, false);
        }

        private static void Zapisz(string tekst, bool doOkna)
        {
            string linia = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + tekst;
            // The lock keeps appends from the loop thread and the window from mixing in the file.
            lock (blokada)
            {
                try
                {
                    if (Plik != null) File.AppendAllText(Plik, linia + Environment.NewLine);
                }
                catch
                {
                    // Brak możliwości zapisu logu to nie powód, żeby przestać drukować raport.
                }
            }
            if (doOkna)
            {
                var p = NowyWpis;
                // The handler runs outside the lock, on the thread that logged.
                if (p != null) p(linia);
            }
        }

        private static readonly object blokada = new object();
    }
}
