/*
 * Builds and exchanges Elzab frames laid out as STX, sequence number, FS, CP1250 data, four
 * uppercase hex digits of CRC-16/ARC, then ETX. Ramka numbers and seals each command,
 * WyslijOdbierz sends it over any Transport and cuts the data field out of the reply, and the
 * public methods interpret that field. The sequence counter is static, so all instances share it
 * and it keeps rising from one command to the next. A reply that cannot be parsed comes back as
 * null, which each caller treats as failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RaportDobowy
{
    /// <summary>
    /// Protokół Elzab (stary) - ramki STX ... ETX, 4 bajty sumy CRC16 (hex).
    /// Pole danych używa znaków kontrolnych FS (1C) i GS (1D).
    /// </summary>
    public class ProtokolElzabStx : Protokol
    {
        private const byte STX = 0x02;
        private const byte ETX = 0x03;
        private const byte FS = 0x1C;
        private const byte GS = 0x1D;

        /// <summary>
        /// Next frame identifier: it starts at 1 and goes up once per frame built, so the first
        /// command carries "1" and the second "2".
        /// </summary>
        private static int idKolejny = 1;

        /// <summary>CRC-16/ARC (poly 0x8005 odwrócony = 0xA001, init 0000).</summary>
        public static ushort Crc16Arc(byte[] dane)
        {
            ushort crc = 0;
            foreach (byte b in dane)
            {
                // Reflected bitwise CRC: each byte is XORed into the low end, then shifted out one
                // bit at a time, and 0xA001 is folded in whenever a 1 drops out.
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        private static byte[] Ramka(string dane)
        {
            int id = idKolejny++;
            string idTekst = id.ToString(CultureInfo.InvariantCulture);
            var fragment = new List<byte>();
            fragment.AddRange(Encoding.ASCII.GetBytes(idTekst));
            fragment.Add(FS);
            fragment.AddRange(Tekst.Cp1250.GetBytes(dane));

            // The checksum covers the identifier, FS and data but not STX, and is written as four
            // uppercase hex digits, so a CRC of 0xA3 becomes "00A3".
            string crc = Crc16Arc(fragment.ToArray()).ToString("X4");

            var ramka = new List<byte>();
            ramka.Add(STX);
            ramka.AddRange(fragment);
            ramka.AddRange(Encoding.ASCII.GetBytes(crc));
            ramka.Add(ETX);
            return ramka.ToArray();
        }

        private static string WyslijOdbierz(Transport t, string dane, int timeoutMs)
        {
            byte[] ramka = Ramka(dane);
            // Leftover input is discarded first so that bytes from an earlier exchange are not
            // read as this reply.
            t.Wyczysc();
            Log.Debug("-> " + Tekst.Czytelnie(ramka));
            t.Wyslij(ramka);
            byte[] bajty = t.CzytajDo(new[] { ETX }, DateTime.Now.AddMilliseconds(timeoutMs));
            Log.Debug("<- " + Tekst.Czytelnie(bajty));

            // The last STX marks the newest frame, FS is searched from there (or from the start if
            // no STX came) and the last ETX closes it; e.g. STX '7' FS 'A' 'B' c c c c ETX gives
            // pole 2 and koniec 9, so 9-2-1-4 = 2 data bytes, "AB".
            int poczatek = Array.LastIndexOf(bajty, STX);
            int pole = Array.IndexOf(bajty, FS, poczatek < 0 ? 0 : poczatek);
            int koniec = Array.LastIndexOf(bajty, ETX);
            // Null when FS or ETX is missing or fewer than four bytes lie between them; exactly
            // four yields an empty string.
            if (pole < 0 || koniec < 0 || koniec - pole - 1 < 4)
                return null;
            // odpowiedź: identyfikator, FS, dane, [crc 4 znaki], ETX
            int dlugoscDanych = koniec - pole - 1 - 4;
            return Tekst.Cp1250.GetString(bajty, pole + 1, dlugoscDanych);
        }

        public override bool DrukujRaportDobowy(Transport t, DateTime data, bool wysylajDate, int timeoutMs)
        {
            // rozkaz RRP<GS>I1<GS>J1
            string dane = "RRP" + (char)GS + "I1" + (char)GS + "J1";
            try
            {
                // Both a null reply and a TimeoutException from CzytajDo end as false with a log
                // entry.
                string odp = WyslijOdbierz(t, dane, timeoutMs);
                if (odp == null)
                {
                    Log.Info("Elzab STX: brak poprawnej odpowiedzi na raport dobowy.");
                    return false;
                }
                // pusty kod w odpowiedzi = rozkaz przyjęty
                if (odp.Length == 0 || odp[0] == GS)
                {
                    Log.Debug("Elzab STX: raport dobowy przyjęty.");
                    return true;
                }
                // Otherwise the text before the first GS is the rejection code that gets logged.
                string kod = odp.Split((char)GS)[0];
                Log.Info("Elzab STX: drukarka odrzuciła raport dobowy, kod: " + kod +
                         " (np. brak sprzedaży, zły zegar, brak papieru).");
                return false;
            }
            catch (Exception ex)
            {
                Log.Info("Elzab STX: błąd raportu dobowego: " + ex.Message);
                return false;
            }
        }

        public override bool TestPolaczenia(Transport t)
        {
            // Any parsable reply to FNR counts as a working link; only timeouts become false, and
            // other exceptions reach the caller.
            try { return WyslijOdbierz(t, "FNR", 5000) != null; }
            catch (TimeoutException) { return false; }
        }

        // ============== numer unikatowy drukarki (komenda FNR) ==============
        // odpowiedź drukarki: numer w polu B
        public override string OdczytajNumerUnikatowy(Transport t, int timeoutMs)
        {
            try
            {
                // The wait is capped at 8 s. The first GS field that starts with 'B' and has more
                // characters gives the number, trimmed, so "BABC12345678" yields "ABC12345678";
                // failing that, a run of three capitals and 8-10 digits anywhere in the reply is
                // used.
                string odp = WyslijOdbierz(t, "FNR", Math.Min(timeoutMs, 8000));
                if (odp == null) return null;
                foreach (string segment in odp.Split((char)GS))
                    if (segment.Length >= 2 && segment[0] == 'B')
                        return segment.Substring(1).Trim();
                var m = System.Text.RegularExpressions.Regex.Match(odp, "[A-Z]{3}[0-9]{8,10}");
                return m.Success ? m.Value : null;
            }
            catch (Exception ex)
            {
                Log.Info("Elzab STX: błąd odczytu numeru: " + ex.Message);
                return null;
            }
        }
    }
}
