/*
 * Runs the scheduler's automatic daily report against the POSNET stub on loopback, then checks the
 * log, the stub's last report date and any e-mail that was sent. ZAutomatem starts a stub on a
 * free port and loads settings with the report hour at zero. Each test then adjusts the stub and
 * the settings before a Harmonogram is built from them and started. After the checks, both are
 * always stopped and the static license manager is cleared.
 */
using System;
using System.IO;
using RaportDobowy;
using RaportDobowy.Zastepniki;
using Xunit;

namespace RaportDobowy.Testy
{
    /// <summary>Automatyczny raport: Harmonogram.Start z godziną raportu już minioną i każdym dniem zaznaczonym.</summary>
    public class AutomatTesty
    {
        private static void ZAutomatem(Action<Katalog, DrukarkaFiskalna, Konfiguracja> przygotuj, Action<Katalog, DrukarkaFiskalna> sprawdz)
        {
            using (var kat = new Katalog())
            {
                var drukarka = new DrukarkaFiskalna("POSNET", 0, "ABC12345678") { Wyjscie = TextWriter.Null };
                drukarka.Start();
                Konfiguracja k = kat.Konfiguracja("POSNET", drukarka.Port);
                // Midnight has always passed by the time the test runs, so today's report is
                // already due when the scheduler starts.
                k.GodzinaRaportu = TimeSpan.Zero;
                przygotuj(kat, drukarka, k);
                var harmonogram = new Harmonogram(k);
                try
                {
                    harmonogram.Start();
                    sprawdz(kat, drukarka);
                }
                finally
                {
                    harmonogram.Stop();
                    drukarka.Stop();
                    // Licencje is static, so a manager set by one test would otherwise carry over
                    // into the next.
                    Harmonogram.Licencje = null;
                }
            }
        }

        [Fact]
        public void AutomatDrukujeRaportZaDzis()
        {
            ZAutomatem((kat, d, k) => { }, (kat, d) =>
            {
                // Polls the log for up to 20 seconds, because Start returns before the report is
                // printed.
                Assert.True(kat.CzekajNaLog("OK: raport dobowy wydrukowany.", 20));
                Assert.Contains("Automatyczny raport dobowy - próba 1 z 3.", kat.Dziennik());
                Assert.Equal(DateTime.Today, d.OstatniRaport);
            });
        }

        [Fact]
        public void OstatniaNieudanaProbaDajeUwageIEmail()
        {
            using (var smtp = new SerwerSmtp())
            {
                ZAutomatem((kat, d, k) =>
                {
                    d.OstatniRaport = DateTime.Today;   // drukarka odmówi drugiego raportu
                    // With only one attempt allowed, the first refusal is also the last, so it
                    // must produce the warning and the e-mail.
                    k.LiczbaProb = 1;
                    k.EmailWlaczony = true;
                    smtp.Ustaw(k);
                }, (kat, d) =>
                {
                    Assert.True(kat.CzekajNaLog("Wysłano powiadomienie e-mail o nieudanym raporcie.", 30));
                    Assert.Contains("UWAGA: raport dobowy za " + DateTime.Today.ToString("yyyy-MM-dd") + " NIE został wydrukowany.", kat.Dziennik());
                    Assert.Contains("Subject: RAPORT DOBOWY NIE ZOSTAŁ WYDRUKOWANY - " + DateTime.Today.ToString("yyyy-MM-dd"), smtp.Odkodowana(0));
                });
            }
        }

        [Fact]
        public void BezProbyGdyRaportJuzJestAlboLicencjaWstrzymuje()
        {
            // A state file that already holds today's date must keep the scheduler from trying at
            // all.
            ZAutomatem((kat, d, k) => File.WriteAllText(k.PlikStanu, DateTime.Today.ToString("yyyy-MM-dd")), (kat, d) =>
            {
                // An absence can only be checked after a fixed wait; 1.5 seconds gives the
                // scheduler time to log an attempt if it made one.
                System.Threading.Thread.Sleep(1500);
                Assert.DoesNotContain("Automatyczny raport", kat.Dziennik());
                Assert.Null(d.OstatniRaport);
            });
            // Second run: a license manager that forbids automation must stop the attempt and log
            // its message instead.
            ZAutomatem((kat, d, k) => Harmonogram.Licencje = new MenedzerLicencji(kat.Sciezka) { AutomatDozwolony = false, Komunikat = "Okres demonstracyjny zakończony." }, (kat, d) =>
            {
                Assert.True(kat.CzekajNaLog("Automatyczne drukowanie wstrzymane: Okres demonstracyjny zakończony.", 20));
                Assert.DoesNotContain("Automatyczny raport", kat.Dziennik());
                Assert.Null(d.OstatniRaport);
            });
        }
    }
}
