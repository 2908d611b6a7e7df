/*
 * Pins the bytes each printer protocol sends and how it reads replies. TransportPamiec records
 * everything written and answers through a swappable Odpowiedz function. Checksums are checked on
 * one fixed input, Posnet and the older Novitus protocol on the daily report command, and the
 * Novitus XML protocol on its packet format and header detection.
 */
using System;
using System.Linq;
using System.Text;
using RaportDobowy;
using Xunit;

namespace RaportDobowy.Testy
{
    /// <summary>Ramki wysyłane przez protokoły (przykłady z ich komentarzy) i gałęzie odpowiedzi.</summary>
    public class RamkiTesty
    {
        private static readonly DateTime SiodmyMarca = new DateTime(2026, 3, 7);

        [Fact]
        public void SumyKontrolneDlaWzorca123456789()
        {
            // The ASCII string 123456789 is the usual check input for CRC variants, so each
            // expected value catches a changed polynomial, seed or bit order.
            byte[] wzorzec = Encoding.ASCII.GetBytes("123456789");
            Assert.Equal(0x31C3, ProtokolPosnet.Crc16(wzorzec));
            Assert.Equal(0xBB3D, ProtokolElzabStx.Crc16Arc(wzorzec));
            Assert.Equal(0xCBF43926u, ProtokolNovitusXml.Crc32(wzorzec));
        }

        [Fact]
        public void PosnetRamkaRaportuIOdpowiedziZKodemBledu()
        {
            using (var kat = new Katalog())
            {
                // The reply is a matching dailyrep frame with no error field, so the report counts
                // as printed. The expected sent frame shows the date formatted from SiodmyMarca as
                // 2026-03-07.
                var t = new TransportPamiec { Odpowiedz = d => ProtokolPosnet.Ramka("dailyrep") };
                Assert.True(new ProtokolPosnet().DrukujRaportDobowy(t, SiodmyMarca, true, 2000));
                Assert.Equal("\x02" + "dailyrep\tda2026-03-07\t#0741\x03", t.WyslaneTekst);

                // stara odpowiedź na inne polecenie jest pomijana
                t.Odpowiedz = d => ProtokolPosnet.Ramka("scomm").Concat(ProtokolPosnet.Ramka("dailyrep", "?5")).ToArray();
                Assert.False(new ProtokolPosnet().DrukujRaportDobowy(t, SiodmyMarca, false, 2000));
                // The ?5 field in the matching frame becomes error number 5 in the log read back
                // through Katalog.
                Assert.Contains("zgłosiła błąd nr 5 ", kat.Dziennik());

                t.Odpowiedz = d => ProtokolPosnet.Ramka("ERR");
                Assert.False(new ProtokolPosnet().DrukujRaportDobowy(t, SiodmyMarca, false, 2000));
                // A frame for an unrelated command carries no number, so the log says nieznany.
                Assert.Contains("zgłosiła błąd nr nieznany ", kat.Dziennik());
            }
        }

        [Fact]
        public void NovitusStaryRamkaZSumaCcIStatusEnq()
        {
            // Only a write starting with the ENQ byte 0x05 gets a reply, and every other write
            // returns null.
            var t = new TransportPamiec { Odpowiedz = d => d[0] == 0x05 ? new byte[] { 0x64 } : null };
            Assert.True(new ProtokolNovitusStary().DrukujRaportDobowy(t, SiodmyMarca, false, 2000));
            Assert.StartsWith("\x1bP#rAE\x1b\\\x05", t.WyslaneTekst);

            t = new TransportPamiec { Odpowiedz = d => d[0] == 0x05 ? new byte[] { 0x60 } : null };
            Assert.False(new ProtokolNovitusStary().DrukujRaportDobowy(t, SiodmyMarca, true, 2000));
            // With the third argument true, the command carries the date as 1;26;3;7, built from
            // 2026-03-07, and the other status byte makes the call fail.
            Assert.StartsWith("\x1bP1;26;3;7#rA4\x1b\\", t.WyslaneTekst);
        }

        [Fact]
        public void NovitusXmlWykrywaNaglowekPakietAlboZostajePrzyPacket()
        {
            // The second argument adds a crc attribute written as eight lowercase hex digits.
            Assert.Equal("<packet crc=\"ee3c8f6f\"><enq_pl/></packet>", Tekst.Cp1250.GetString(new ProtokolNovitusXml().Pakiet("<enq_pl/>", true)));

            var t = new TransportPamiec();
            t.Odpowiedz = d => Tekst.Cp1250.GetString(d).StartsWith("<pakiet>") ? Tekst.Cp1250.GetBytes("<pakiet><info version=\"1\"/></pakiet>") : null;
            var novitus = new ProtokolNovitusXml();
            Assert.True(novitus.TestPolaczenia(t));
            // The sent text shows the version query tried with packet first and then with pakiet,
            // the header the fake device answers.
            Assert.Equal("<packet><info action=\"version\"></info></packet><pakiet><info action=\"version\"></info></pakiet>", t.WyslaneTekst);

            // żaden nagłówek nie potwierdzony: domyślny <packet>, a łączność potwierdza echo dle_pl
            t = new TransportPamiec();
            t.Odpowiedz = d => Tekst.Cp1250.GetString(d).Contains("dle_pl") ? d : null;
            Assert.True(new ProtokolNovitusXml().TestPolaczenia(t));
            Assert.EndsWith("</pakiet><packet><dle_pl/></packet>", t.WyslaneTekst);
        }
    }
}
