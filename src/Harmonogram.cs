/*
 * Runs a background loop that every 30 seconds decides whether today's report is due and, if so,
 * prints it, counting attempts per day and spacing retries by the configured interval. The loop
 * reads a private copy of the settings, which is swapped in under blokadaKonf. The "already
 * printed" check reads a state file that DrukujRaport writes only after a successful print, so a
 * manual print made earlier that day also stops the automatic one. Every printer operation,
 * automatic or manual, takes the static lock drukarkaZajeta and opens a fresh transport for that
 * one call.
 */
using System;
using System.IO;
using System.Threading;

namespace RaportDobowy
{
    /// <summary>
    /// Pilnuje godziny raportu i ponawia próbę, jeżeli poprzednia była
    /// nieudana. Raport dobowy jest wykonywany JEDEN raz na dobę,
    /// dlatego program niczego nie traci, kiedy uda się go wydrukować
    /// w późniejszej próbie.
    /// 
    /// Jedna drukarka nie obsługuje równoległych komend, dlatego wszystkie
    /// operacje (automat, test z okna i odczyt numeru) idą przez ten sam
    /// zamek. Inaczej raport mógłby zacząć ucinać obcy test połączenia.
    /// </summary>
    public class Harmonogram
    {
        /// <summary>
        /// Raised on the loop thread after every automatic attempt, whether it succeeded or failed,
        /// so handlers run on that thread.
        /// </summary>
        public event Action StanZmieniony;

        /// <summary>
        /// Replaced as a whole under blokadaKonf and only read elsewhere, so a reader holding the
        /// reference keeps a consistent snapshot.
        /// </summary>
        private Konfiguracja k;
        private readonly object blokadaKonf = new object();
        /// <summary>
        /// The loop waits on this with a 30-second timeout; setting it ends the loop after the
        /// current check finishes instead of after a full wait.
        /// </summary>
        private readonly ManualResetEvent stop = new ManualResetEvent(false);
        private Thread watek;

        /// <summary>
        /// Static so that every instance and the static test, number-read and diagnostic methods
        /// queue for the same printer.
        /// </summary>
        private static readonly object drukarkaZajeta = new object();

        /// <summary>Licencja. Null => brak ograniczeń.</summary>
        public static MenedzerLicencji Licencje;

        /// <summary>
        /// State of today's attempt series: the day it applies to, attempts used, and the earliest
        /// time for the next one; a day different from today starts a new series.
        /// </summary>
        private DateTime dzienProb = DateTime.MinValue;
        private int wykonaneProby;
        private DateTime nastepnaProba = DateTime.MinValue;

        public Harmonogram(Konfiguracja k)
        {
            // Copied so that later edits to the caller's object cannot change the schedule while
            // it runs.
            this.k = k.Kopia();
        }

        public void UstawKonfiguracje(Konfiguracja nowa)
        {
            lock (blokadaKonf)
            {
                k = nowa.Kopia();
                // Forgetting the day makes the next check start a fresh series, so a new
                // LiczbaProb or interval applies even after today's attempts ran out.
                dzienProb = DateTime.MinValue;
            }
        }

        public void Start()
        {
            watek = new Thread(Petla);
            // A background thread does not keep the process alive when the application exits.
            watek.IsBackground = true;
            watek.Start();
        }

        public void Stop()
        {
            stop.Set();
        }

        private void Petla()
        {
            // The check runs once right away and then after each 30-second wait; WaitOne returns
            // true once stop is set, which ends the loop.
            do
            {
                try
                {
                    Sprawdz();
                }
                catch (Exception e)
                {
                    // The exception is logged and swallowed so that the thread survives; the next
                    // check comes after the usual wait.
                    Log.Info("Błąd harmonogramu: " + e.Message);
                }
            }
            while (!stop.WaitOne(TimeSpan.FromSeconds(30)));
        }

        private bool ostrzezonoOLicencji;

        private void Sprawdz()
        {
            Konfiguracja k;
            // The reference is read once under the lock, and the rest of this pass uses it even if
            // UstawKonfiguracje swaps the settings meanwhile.
            lock (blokadaKonf) k = this.k;
            if (!k.AutomatyczneDrukowanie) return;

            var teraz = DateTime.Now;
            var dzis = teraz.Date;
            if (!k.DniTygodnia.Contains(teraz.DayOfWeek)) return;
            // Example with GodzinaRaportu 23:30: at 23:29:50 this returns, and at 23:30:10 it goes
            // on. There is no later cut-off, so a program started late still prints the same day.
            // After midnight dzis is the next day, so a missed report is not made up.
            if (teraz.TimeOfDay < k.GodzinaRaportu) return;

            // Raport za dzisiaj mógł już zostać wydrukowany wcześniej, ręcznie
            // z okna programu. Nie ponawiamy wtedy automatu.
            if (OstatniRaport(k) == dzis) return;

            // Licencja musi pozwalać na automatyczne drukowanie.
            if (Licencje != null && !Licencje.AutomatDozwolony)
            {
                // The warning is logged once per blocked period; the flag is cleared below as soon
                // as the licence allows printing again, so a later block is logged again.
                if (!ostrzezonoOLicencji)
                {
                    ostrzezonoOLicencji = true;
                    Log.Info("Automatyczne drukowanie wstrzymane: " + Licencje.Komunikat);
                }
                return;
            }
            ostrzezonoOLicencji = false;

            // Serię prób liczymy na dzień. Dzięki temu po zmianie ustawień
            // seria wystartuje od nowa.
            if (dzienProb != dzis)
            {
                dzienProb = dzis;
                wykonaneProby = 0;
                nastepnaProba = DateTime.MinValue;
            }
            // Example with LiczbaProb 3 and an interval of 5: attempts run at about 23:30, 23:35
            // and 23:40. After the third failure every check returns here until the day changes or
            // new settings arrive. Because checks run every 30 s, the real gap is up to half a
            // minute longer.
            if (wykonaneProby >= k.LiczbaProb) return;
            if (teraz < nastepnaProba) return;

            // Counted before printing, so the number in the log line is the number of this
            // attempt.
            wykonaneProby++;
            Log.Info("Automatyczny raport dobowy - próba " + wykonaneProby + " z " + k.LiczbaProb + ".");
            bool ok = DrukujRaport(k, dzis);
            if (!ok)
            {
                // The interval is measured from the end of the failed attempt, which can itself
                // take up to TimeoutSekund.
                nastepnaProba = DateTime.Now.AddMinutes(k.OdstepMiedzyProbamiMinut);
                // The warning and the e-mail come only after the last allowed attempt;
                // Powiadomienia.WyslijBladRaportu returns null when sending worked and an error
                // text otherwise.
                if (wykonaneProby >= k.LiczbaProb)
                {
                    Log.Info("UWAGA: raport dobowy za " + dzis.ToString("yyyy-MM-dd")
                        + " NIE został wydrukowany. Wykonaj go ręcznie!");

                    // Wszystkie próby nieudane -> powiadomienie e-mail.
                    if (k.EmailWlaczony)
                    {
                        string bladWysylki = Powiadomienia.WyslijBladRaportu(k, dzis);
                        Log.Info(bladWysylki == null
                            ? "Wysłano powiadomienie e-mail o nieudanym raporcie."
                            : "Nie udało się wysłać e-maila: " + bladWysylki);
                    }
                }
                else
                    Log.Info("Kolejna próba o " + nastepnaProba.ToString("HH:mm") + ".");
            }

            // The delegate is copied to a local so that an unsubscription on another thread cannot
            // leave a null between the test and the call.
            var p = StanZmieniony;
            if (p != null) p();
        }

        /// <summary>
        /// Drukuje raport dobowy. Zwraca false, jeżeli się nie udało
        /// (wtedy harmonogram ponowi próbę).
        /// </summary>
        public static bool DrukujRaport(Konfiguracja k, DateTime data)
        {
            // The lock is held for the whole print, including the number read, so a test started
            // from the window waits instead of sending its commands in between.
            lock (drukarkaZajeta)
            {
                Log.Info("Raport dobowy za " + data.ToString("yyyy-MM-dd") + " (" + k.OpisPolaczenia() + ")");
                try
                {
                    using (var t = Transport.Utworz(k))
                    {
                        t.Otworz();
                        var prot = Protokol.Utworz(k.Protokol);
                        // The timeout setting is in seconds and the protocol takes milliseconds:
                        // 120 gives 120000.
                        bool ok = prot.DrukujRaportDobowy(t, data, k.WysylajDate, k.TimeoutSekund * 1000);
                        if (ok)
                        {
                            // The date is written in the invariant yyyy-MM-dd format that
                            // OstatniRaport parses back; the file is written only on success.
                            File.WriteAllText(k.PlikStanu, data.ToString("yyyy-MM-dd",
                                System.Globalization.CultureInfo.InvariantCulture));
                            Log.Info("OK: raport dobowy wydrukowany.");
                        }
                        // The number is read on the same open transport whatever the print result;
                        // ZapamietajNumer swallows its own errors, so it cannot turn a successful
                        // print into false.
                        ZapamietajNumer(prot, t, k);
                        return ok;
                    }
                }
                catch (Exception e)
                {
                    Log.Info("Błąd komunikacji z drukarką: " + e.Message);
                    // Any failure to open the connection or to talk to the printer counts as a
                    // failed attempt, so the scheduler retries.
                    return false;
                }
            }
        }

        public static bool TestPolaczenia(Konfiguracja k)
        {
            lock (drukarkaZajeta)
            {
                Log.Info("Test połączenia (" + k.OpisPolaczenia() + ")");
                try
                {
                    using (var t = Transport.Utworz(k))
                    {
                        t.Otworz();
                        var prot = Protokol.Utworz(k.Protokol);
                        bool ok = prot.TestPolaczenia(t);
                        Log.Info(ok ? "Połączenie z drukarką działa." : "Drukarka nie odpowiedziała poprawnie.");
                        // Even a failed test tries to read the number while the connection is
                        // open.
                        ZapamietajNumer(prot, t, k);
                        return ok;
                    }
                }
                catch (Exception e)
                {
                    Log.Info("Brak połączenia z drukarką: " + e.Message);
                    return false;
                }
            }
        }

        public static string OdczytajNumer(Konfiguracja k)
        {
            lock (drukarkaZajeta)
            {
                Log.Info("Odczyt numeru unikatowego (" + k.OpisPolaczenia() + ")");
                try
                {
                    using (var t = Transport.Utworz(k))
                    {
                        t.Otworz();
                        var prot = Protokol.Utworz(k.Protokol);
                        // A null or empty result means the protocol or model returned no number;
                        // the callback fires only for a non-empty one.
                        string nr = prot.OdczytajNumerUnikatowy(t, k.TimeoutSekund * 1000);
                        if (!string.IsNullOrEmpty(nr))
                        {
                            Log.Info("Numer unikatowy drukarki: " + nr);
                            var p = PoOdczycieNumeru;
                            if (p != null) p(nr);
                        }
                        else
                            Log.Info("Nie udało się odczytać numeru unikatowego dla tego protokołu/modelu.");
                        return nr;
                    }
                }
                catch (Exception e)
                {
                    Log.Info("Błąd odczytu numeru: " + e.Message);
                    return null;
                }
            }
        }

        /// <summary>Wywoływane po odczytaniu numeru unikatowego drukarki.</summary>
        public static Action<string> PoOdczycieNumeru;

        /// <summary>
        /// Diagnostyka: wysyła drukarce surowe polecenie i pokazuje co odesłała.
        /// Przyda się, żeby poznać działającą komendę dla danego modelu.
        /// </summary>
        public static string DiagnostykaRaw(Konfiguracja k, string polecenie)
        {
            lock (drukarkaZajeta)
            {
                Log.Debug("DIAGNOSTYKA (" + k.OpisPolaczenia() + ")");
                try
                {
                    using (var t = Transport.Utworz(k))
                    {
                        t.Otworz();
                        // Input is cleared first so that bytes left over from earlier traffic are
                        // not shown as the reply.
                        t.Wyczysc();
                        Log.Debug("DIAG -> " + polecenie);
                        t.Wyslij(Tekst.Cp1250.GetBytes(polecenie));
                        var bufor = new System.Collections.Generic.List<byte>();
                        // Waits up to 3 s for the first byte, then keeps reading while each next
                        // byte arrives within 700 ms. A negative value ends the loop, and so does
                        // reaching 8192 bytes.
                        int b = t.CzytajBajt(3000);
                        while (b >= 0 && bufor.Count < 8192)
                        {
                            bufor.Add((byte)b);
                            b = t.CzytajBajt(700);
                        }
                        if (bufor.Count == 0)
                        {
                            Log.Debug("DIAG <- (brak odpowiedzi)");
                            return "(brak odpowiedzi - drukarka nic nie odesłała)";
                        }
                        var arr = bufor.ToArray();
                        string czytelnie = Tekst.Czytelnie(arr);
                        string hex = BitConverter.ToString(arr);
                        Log.Debug("DIAG <- " + czytelnie + " (" + hex + ")");
                        // The hex part comes from BitConverter, so bytes are shown as
                        // dash-separated pairs, for example 0D-0A.
                        return czytelnie + "\r\n\r\nHEX:\r\n" + hex;
                    }
                }
                catch (Exception e)
                {
                    Log.Debug("DIAG błąd: " + e.Message);
                    return "Błąd połączenia: " + e.Message;
                }
            }
        }

        private static void ZapamietajNumer(Protokol prot, Transport t, Konfiguracja k)
        {
            // Nie może to uciążliwie blokować wydruku ani testu.
            try
            {
                // The read timeout is capped at 8 s: TimeoutSekund 120 gives 8000 ms, and 5 gives
                // 5000 ms.
                string nr = prot.OdczytajNumerUnikatowy(t, Math.Min(k.TimeoutSekund * 1000, 8000));
                var p = PoOdczycieNumeru;
                if (!string.IsNullOrEmpty(nr) && p != null) p(nr);
            }
            catch { }
        }

        /// <summary>
        /// Returns DateTime.MinValue when the file is missing, unreadable or malformed; that never
        /// equals today, so the report then counts as not yet printed.
        /// </summary>
        public static DateTime OstatniRaport(Konfiguracja k)
        {
            try
            {
                if (!File.Exists(k.PlikStanu)) return DateTime.MinValue;
                var s = File.ReadAllText(k.PlikStanu).Trim();
                return DateTime.ParseExact(s, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }
    }
}
