/*
 * Checks the test e-mail path, using a temporary Katalog and a local SerwerSmtp. Each test gets a
 * configuration from the Katalog and points it at the SerwerSmtp, then calls
 * Powiadomienia.WyslijTestowy. A null result means the mail was sent, while a string result is the
 * message returned instead of sending.
 */
using System;
using RaportDobowy;
using Xunit;

namespace RaportDobowy.Testy
{
    public class PowiadomieniaTesty
    {
        /// <summary>
        /// Builds a fresh configuration on every call, so a field blanked in one case does not
        /// carry over to the next.
        /// </summary>
        private static Konfiguracja Poczta(Katalog kat, SerwerSmtp smtp)
        {
            Konfiguracja k = kat.Konfiguracja("POSNET", 1);
            smtp.Ustaw(k);
            return k;
        }

        [Fact]
        public void TestowyEmailDochodziDoSerwera()
        {
            using (var kat = new Katalog())
            using (var smtp = new SerwerSmtp())
            {
                Assert.Null(Powiadomienia.WyslijTestowy(Poczta(kat, smtp)));
                // Reads the first captured message in decoded form, so the Polish subject and body
                // can be matched as plain text.
                string wiadomosc = smtp.Odkodowana(0);
                Assert.Contains("Subject: Test powiadomień - Raport dobowy", wiadomosc);
                Assert.Contains("Jeśli ją otrzymałeś, powiadomienia e-mail działają.", wiadomosc);
                Assert.Contains("To: szef@example.com", wiadomosc);
            }
        }

        [Fact]
        public void BrakSerweraNadawcyLubOdbiorcyToKomunikatBezWysylki()
        {
            using (var kat = new Katalog())
            using (var smtp = new SerwerSmtp())
            {
                var braki = new Action<Konfiguracja>[] { k => k.SmtpHost = "", k => k.EmailOd = "", k => k.EmailDo = "" };
                foreach (var brak in braki)
                {
                    Konfiguracja k = Poczta(kat, smtp);
                    brak(k);
                    Assert.Equal("Nieuzupełnione ustawienia e-mail (serwer, nadawca, odbiorca).", Powiadomienia.WyslijTestowy(k));
                }
                // Confirms that validation stopped all three attempts before any mail reached the
                // server.
                Assert.Empty(smtp.Wiadomosci);
            }
        }
    }
}
