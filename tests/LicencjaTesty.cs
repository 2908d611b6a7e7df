/*
 * Exercises MenedzerLicencji in three areas. The first is the seven-day demo counted from demo.dat
 * and the registry. The second is the rejection of codes with no public key, with damage, or with
 * a signature from another key. The third is a valid code tied to the printer number and an expiry
 * date. Each test sets the registry demo value aside with RejestrDemo and uses its own temporary
 * directory, making fresh RSA key pairs where needed. Przelicz is called after every change,
 * before Stan, Komunikat or AutomatDozwolony are read.
 */
using System;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using RaportDobowy;
using Xunit;

namespace RaportDobowy.Testy
{
    /// <summary>Klucze robi każdy test sam, w swoim katalogu tymczasowym.</summary>
    public class LicencjaTesty
    {
        /// <summary>
        /// Writes demo.dat as if the demo began dniTemu days ago. The invariant culture keeps the
        /// text format independent of the machine's settings.
        /// </summary>
        private static void Demo(Katalog kat, int dniTemu)
        {
            File.WriteAllText(kat.Plik("demo.dat"), DateTime.Now.AddDays(-dniTemu).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Builds a license for the shop named Sklep and signs it with the given private key.
        /// </summary>
        private static string Kod(string prywatny, string numer, DateTime? waznosc)
        {
            return new Licencja { Nazwa = "Sklep", NumerUnikatowy = numer, DataWaznosci = waznosc }.UtworzKod(prywatny);
        }

        [Fact]
        public void DemoLiczoneOdWczesniejszejZDatPlikuIRejestru()
        {
            using (new RejestrDemo())
            using (var kat = new Katalog())
            {
                var m = new MenedzerLicencji(kat.Sciezka);
                m.Przelicz();
                Assert.Equal(StanLicencji.Demo, m.Stan);
                // With no earlier start recorded, the first Przelicz creates demo.dat and leaves
                // the full 7 days.
                Assert.Equal(7, m.DniDemoPozostalo);
                Assert.True(File.Exists(kat.Plik("demo.dat")));

                // Clears the registry value again, so the next start date is taken from demo.dat.
                // The outer RejestrDemo still restores the original value at the end.
                using (new RejestrDemo())
                {
                    Demo(kat, 3);
                    m.Przelicz();
                    // The demo started 3 days ago: 7 - 3 = 4 days left.
                    Assert.Equal(4, m.DniDemoPozostalo);
                    Assert.True(m.AutomatDozwolony);

                    Demo(kat, 10);
                    m.Przelicz();
                    // 10 days ago is earlier than the date held from the 3-day run, so it counts
                    // and the 7 days are over.
                    Assert.Equal(StanLicencji.DemoWygaslo, m.Stan);
                    Assert.False(m.AutomatDozwolony);

                    // rejestr pamięta datę sprzed 3 dni, świeży demo.dat jej nie cofa
                    Demo(kat, 0);
                    m.Przelicz();
                    Assert.Equal(4, m.DniDemoPozostalo);
                }
            }
        }

        [Fact]
        public void KodBezKluczaUszkodzonyLubZObcymKluczemNieDajeLicencji()
        {
            using (new RejestrDemo())
            using (var kat = new Katalog())
            {
                string prywatny, publiczny, obcyPrywatny, obcyPubliczny;
                Rsa.UtworzPareKluczy(out prywatny, out publiczny);
                Rsa.UtworzPareKluczy(out obcyPrywatny, out obcyPubliczny);
                var m = new MenedzerLicencji(kat.Sciezka);
                string kod = Kod(prywatny, "ABC12345678", null);

                // Without klucz_publiczny.txt, SprawdzKod throws with that file name in the
                // message. ZapiszKod still stores the code.
                var brak = Assert.ThrowsAny<Exception>(() => m.SprawdzKod(kod));
                Assert.Contains("Brak pliku klucz_publiczny.txt", brak.Message);
                m.ZapiszKod(kod);
                m.Przelicz();
                Assert.Equal(StanLicencji.BrakKlucza, m.Stan);
                Assert.True(m.AutomatDozwolony);   // bez sprawdzonej licencji trwa demo

                File.WriteAllText(kat.Plik("klucz_publiczny.txt"), publiczny);
                // Replacing the 21st character with '!' damages the code itself. This is reported
                // differently from the bad signature checked below.
                m.ZapiszKod(kod.Substring(0, 20) + "!" + kod.Substring(21));
                m.Przelicz();
                Assert.Equal(StanLicencji.Nieprawidlowa, m.Stan);
                Assert.Contains("Uszkodzony kod licencji", m.Komunikat);

                // A well-formed code signed with another key pair fails the signature check.
                // Unlike the missing-key case, it stops automation.
                m.ZapiszKod(Kod(obcyPrywatny, "ABC12345678", null));
                m.Przelicz();
                Assert.Equal(StanLicencji.Nieprawidlowa, m.Stan);
                Assert.Contains("Podpis licencji jest nieprawidłowy", m.Komunikat);
                Assert.False(m.AutomatDozwolony);
            }
        }

        [Fact]
        public void DobryKodDajePelnaAInnyNumerLubPoTerminieWstrzymujeAutomat()
        {
            using (new RejestrDemo())
            using (var kat = new Katalog())
            {
                string prywatny, publiczny;
                Rsa.UtworzPareKluczy(out prywatny, out publiczny);
                File.WriteAllText(kat.Plik("klucz_publiczny.txt"), publiczny);
                var m = new MenedzerLicencji(kat.Sciezka);
                // The number is stored as "abc 12345678" yet matches the license number
                // ABC12345678, so the comparison must ignore case and spaces.
                m.ZapamietajNumerDrukarki("abc 12345678");

                // A license expiring today still gives Pelna, so the expiry date itself still
                // counts as valid.
                string kod = Kod(prywatny, "ABC12345678", DateTime.Today);
                Assert.Equal("Sklep", m.SprawdzKod(kod).Nazwa);
                m.ZapiszKod(kod);
                m.Przelicz();
                Assert.Equal(StanLicencji.Pelna, m.Stan);
                Assert.True(m.AutomatDozwolony);

                m.ZapamietajNumerDrukarki("XYZ87654321");
                m.Przelicz();
                Assert.Equal(StanLicencji.Nieprawidlowa, m.Stan);
                Assert.Contains("a podłączona drukarka ma numer XYZ87654321", m.Komunikat);
                Assert.False(m.AutomatDozwolony);

                // A "*" number with yesterday's expiry must report expiry, not a mismatch with
                // XYZ87654321.
                m.ZapiszKod(Kod(prywatny, "*", DateTime.Today.AddDays(-1)));
                m.Przelicz();
                Assert.Equal(StanLicencji.Nieprawidlowa, m.Stan);
                Assert.Contains("Licencja wygasła", m.Komunikat);
                Assert.False(m.AutomatDozwolony);
            }
        }
    }
}
