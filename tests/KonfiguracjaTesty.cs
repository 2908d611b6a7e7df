/*
 * Checks that every setting survives a save and a reload unchanged, and that a damaged ini file
 * still loads, with bad values replaced while good ones are kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RaportDobowy;
using Xunit;

namespace RaportDobowy.Testy
{
    public class KonfiguracjaTesty
    {
        [Fact]
        public void ZapisIWczytanieOddajaKazdaWartosc()
        {
            using (var kat = new Katalog())
            {
                // The values are unusual on purpose. For example, the password has a trailing
                // space and a Polish letter, so any trimming or encoding loss would show up in the
                // field comparison below.
                var k = new Konfiguracja
                {
                    Katalog = kat.Sciezka, Protokol = "NOVITUSSTARY", Polaczenie = "LAN", PortCom = "COM7", Predkosc = 19200,
                    Parzystosc = "NIEPARZYSTA", KontrolaPrzeplywu = "XONXOFF", AdresIp = "127.0.0.1", PortTcp = 6001,
                    GodzinaRaportu = new TimeSpan(21, 5, 0), DniTygodnia = new HashSet<DayOfWeek> { DayOfWeek.Monday, DayOfWeek.Sunday },
                    TimeoutSekund = 60, LiczbaProb = 4, OdstepMiedzyProbamiMinut = 7, WysylajDate = false, AutomatyczneDrukowanie = false,
                    EmailWlaczony = true, SmtpHost = "smtp.example.com", SmtpPort = 465, SmtpSsl = false, SmtpLogin = "sklep",
                    SmtpHaslo = "tajne hasło ", EmailOd = "sklep@example.com", EmailDo = "a@example.com, b@example.com",
                };
                k.Zapisz();
                string ini = File.ReadAllText(k.PlikIni);
                // Days are written as numbers from 1 for Monday to 7 for Sunday. So {Monday,
                // Sunday} gives 1,7, even though DayOfWeek.Sunday is 0.
                Assert.Contains("DniTygodnia = 1,7", ini);
                Assert.Contains("SmtpHaslo = b64:", ini);
                // The password must be written with a b64: prefix and never as the plain text.
                Assert.DoesNotContain("tajne", ini);

                Konfiguracja w = Konfiguracja.Wczytaj(kat.Sciezka);
                // Compares every public field by reflection, so a newly added field is checked
                // without editing the test. DniTygodnia is skipped because two distinct HashSet
                // objects are not Equal; it is compared by content on the next line instead.
                foreach (var pole in typeof(Konfiguracja).GetFields())
                    if (pole.Name != "DniTygodnia") Assert.Equal(pole.GetValue(k), pole.GetValue(w));
                Assert.True(w.DniTygodnia.SetEquals(k.DniTygodnia));
            }
        }

        [Fact]
        public void ZlaWartoscNieBlokujeResztyANieznanyProtokolToPosnet()
        {
            using (var kat = new Katalog())
            {
                // The key PortTCP differs in case from the field PortTcp and is still read.
                // Expected results: the unknown protocol becomes POSNET, the unreadable speed
                // keeps 9600, the hour 25:99 gives 23:30, zero attempts becomes 1, lowercase lan
                // becomes LAN, and the missing day list means all seven days.
                File.WriteAllText(kat.Plik("raport.ini"), "Protokol = EPSON\nPredkosc = szybko\nPortTCP = 1234\n" +
                    "GodzinaRaportu = 25:99\nLiczbaProb = 0\nPolaczenie = lan\n");
                Konfiguracja k = Konfiguracja.Wczytaj(kat.Sciezka);
                Assert.Equal("POSNET", k.Protokol);
                Assert.Equal(9600, k.Predkosc);
                Assert.Equal(new TimeSpan(23, 30, 0), k.GodzinaRaportu);
                Assert.Equal(1234, k.PortTcp);
                Assert.Equal(1, k.LiczbaProb);
                Assert.Equal("LAN", k.Polaczenie);
                Assert.Equal(7, k.DniTygodnia.Count);
            }
        }
    }
}
