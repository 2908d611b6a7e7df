/*
 * Drives the static Harmonogram operations that the window uses against the stub printer on
 * loopback, for each of the five protocols. It also runs raw diagnostics three ways: against a
 * live stub, against a listener that never answers, and against a closed port. Each test starts
 * its own stub on a free port, builds its settings through Katalog and stops the stub in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using RaportDobowy;
using RaportDobowy.Zastepniki;
using Xunit;

namespace RaportDobowy.Testy
{
    /// <summary>Prace z drukarką przez Harmonogram, jak wołają je okno i automat: LAN do zastępnika na 127.0.0.1.</summary>
    public class DrukarkaTesty
    {
        [Theory]
        [InlineData("POSNET", "ABC12345678", "ABC12345678")]
        [InlineData("ELZAB", "EBI 12345678", "EBI2112345678")]   // numer 8-cyfrowy dostaje prefiks serii
        [InlineData("ELZABSTX", "EAY2512345678", "EAY2512345678")]
        [InlineData("NOVITUS", "NOV1234567890", "NOV1234567890")]
        [InlineData("NOVITUSSTARY", "NVS123456789", "NVS123456789")]
        public void TestRaportIOdczytNumeru(string protokol, string numer, string odczytany)
        {
            using (var kat = new Katalog())
            {
                var drukarka = new DrukarkaFiskalna(protokol, 0, numer) { Wyjscie = TextWriter.Null };
                drukarka.Start();
                var przekazane = new List<string>();
                // PoOdczycieNumeru is static. Collecting every number passed to it shows that both
                // the connection test and OdczytajNumer hand on the number they read. It is set
                // back to null in finally so later tests see no handler.
                Harmonogram.PoOdczycieNumeru = przekazane.Add;
                try
                {
                    Konfiguracja k = kat.Konfiguracja(protokol, drukarka.Port);
                    Assert.True(Harmonogram.TestPolaczenia(k));
                    Assert.Contains("Połączenie z drukarką działa.", kat.Dziennik());
                    Assert.Contains(odczytany, przekazane);

                    Assert.True(Harmonogram.DrukujRaport(k, DateTime.Today));
                    Assert.Equal(DateTime.Today, Harmonogram.OstatniRaport(k));
                    Assert.Contains("OK: raport dobowy wydrukowany.", kat.Dziennik());
                    // The stub refuses a second report on the same day, so DrukujRaport must
                    // return false.
                    Assert.False(Harmonogram.DrukujRaport(k, DateTime.Today));

                    // Cleared here so the last check proves that OdczytajNumer alone passes the
                    // number, and passes it exactly once.
                    przekazane.Clear();
                    Assert.Equal(odczytany, Harmonogram.OdczytajNumer(k));
                    Assert.Equal(new[] { odczytany }, przekazane);
                }
                finally
                {
                    drukarka.Stop();
                    Harmonogram.PoOdczycieNumeru = null;
                }
            }
        }

        [Fact]
        public void DiagnostykaPokazujeOdpowiedzCzytelnieIHex()
        {
            using (var kat = new Katalog())
            {
                var drukarka = new DrukarkaFiskalna("NOVITUS", 0, "NOV1234567890") { Wyjscie = TextWriter.Null };
                drukarka.Start();
                try
                {
                    string wynik = Harmonogram.DiagnostykaRaw(kat.Konfiguracja("NOVITUS", drukarka.Port), "<packet><dle_pl/></packet>");
                    // The NOVITUS stub echoes a dle_pl body inside the same root element, so the
                    // readable part equals the request. The HEX part lists each byte of it, for
                    // example 3C for '<'.
                    Assert.Equal("<packet><dle_pl/></packet>\r\n\r\nHEX:\r\n3C-70-61-63-6B-65-74-3E-3C-64-6C-65-5F-70-6C-2F-3E-3C-2F-70-61-63-6B-65-74-3E", wynik);
                    Assert.Contains("DIAG <- <packet><dle_pl/></packet>", kat.Dziennik());
                }
                finally { drukarka.Stop(); }
            }
        }

        [Fact]
        public void DiagnostykaBezOdpowiedziIBezPolaczenia()
        {
            using (var kat = new Katalog())
            {
                // The listener is started but never accepts. The connection still opens through
                // the listen backlog, yet nothing is ever sent back, which yields the no-answer
                // text.
                var cisza = new TcpListener(IPAddress.Loopback, 0);
                cisza.Start();
                Konfiguracja k = kat.Konfiguracja("NOVITUS", ((IPEndPoint)cisza.LocalEndpoint).Port);
                try { Assert.Equal("(brak odpowiedzi - drukarka nic nie odesłała)", Harmonogram.DiagnostykaRaw(k, "<packet><dle_pl/></packet>")); }
                finally { cisza.Stop(); }
                // After Stop the port refuses connections, so diagnostics report a connection
                // error instead.
                Assert.StartsWith("Błąd połączenia: ", Harmonogram.DiagnostykaRaw(k, "<packet><dle_pl/></packet>"));
            }
        }
    }
}
