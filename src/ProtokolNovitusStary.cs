/*
 * Drives older Novitus printers with ESC P ... ESC \ frames in CP1250, which may carry a two-digit
 * hex XOR check, plus the single-byte ENQ status query. The daily report is sent without waiting
 * for a reply frame, and success is judged from the ENQ status byte read afterwards. Reading the
 * unique number sends an unchecked #s frame and scans the text up to ESC \ for the number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RaportDobowy
{
    /// <summary>
    /// Protokół Novitus (stary) - ramki ESC P ... ESC \, suma Cc to XOR bajtów treści (hex, 2 cyfry).
    /// </summary>
    public class ProtokolNovitusStary : Protokol
    {
        private static readonly byte[] POCZ = { 0x1B, 0x50 }; // ESC P
        private static readonly byte[] KON = { 0x1B, 0x5C }; // ESC \
        private const byte ENQ = 0x05;

        private static byte[] Ramka(string tresc, bool zCc)
        {
            byte[] dane = Tekst.Cp1250.GetBytes(tresc);
            var lista = new List<byte>();
            lista.AddRange(POCZ);
            lista.AddRange(dane);
            if (zCc)
            {
                // The check starts at 0xFF and XORs every data byte, leaving out the ESC P and ESC
                // \ markers; for "#r" (0x23, 0x72): 0xFF^0x23 = 0xDC, then ^0x72 = 0xAE, sent as
                // "AE".
                byte xor = 0xFF;
                foreach (byte b in dane) xor ^= b;
                lista.AddRange(Encoding.ASCII.GetBytes(xor.ToString("X2")));
            }
            lista.AddRange(KON);
            return lista.ToArray();
        }

        private static string WyslijOdbierz(Transport t, byte[] ramka, int timeoutMs)
        {
            t.Wyczysc();
            Log.Debug("-> " + Tekst.Czytelnie(ramka));
            t.Wyslij(ramka);
            byte[] bajty = t.CzytajDo(KON, DateTime.Now.AddMilliseconds(timeoutMs));
            Log.Debug("<- " + Tekst.Czytelnie(bajty));
            return Tekst.Cp1250.GetString(bajty);
        }

        /// <summary>Wysyła ENQ i zwraca status (0x60 bity AT PR SP ER ZE FP) lub -1 gdy brak odpowiedzi.</summary>
        private static int Status(Transport t, int timeoutMs)
        {
            t.Wyczysc();
            t.Wyslij(new byte[] { ENQ });
            DateTime koniec = DateTime.Now.AddMilliseconds(timeoutMs);
            int bajt;
            // Each read waits up to one second, and only a byte in 0x60-0x6F is accepted as
            // status. Silence triggers another ENQ and any other byte is skipped; -1 comes back
            // once timeoutMs has passed.
            while (DateTime.Now < koniec)
            {
                bajt = t.CzytajBajt(1000);
                if (bajt >= 0x60 && bajt <= 0x6F) return bajt;
                if (bajt < 0) t.Wyslij(new byte[] { ENQ });
            }
            return -1;
        }

        public override bool DrukujRaportDobowy(Transport t, DateTime data, bool wysylajDate, int timeoutMs)
        {
            // With a date the command is "1;YY;M;D#r": the year is two digits taken from Year %
            // 100, while month and day are unpadded, so month 3 stays "3".
            string dane = wysylajDate
                ? "1;" + (data.Year % 100).ToString("00", CultureInfo.InvariantCulture) + ";" +
                  data.Month.ToString(CultureInfo.InvariantCulture) + ";" +
                  data.Day.ToString(CultureInfo.InvariantCulture) + "#r"
                : "#r";
            // Transport errors while sending are not caught here and reach the caller; the 1.5 s
            // pause below comes on top of timeoutMs.
            byte[] ramka = Ramka(dane, true);
            t.Wyczysc();
            Log.Debug("-> " + Tekst.Czytelnie(ramka));
            t.Wyslij(ramka);
            // daj drukarce czas na przyjęcie rozkazu, zanim zapytamy o status
            System.Threading.Thread.Sleep(1500);
            // potwierdzenie odbiorem: bit 0x04 statusu = 1 oznacza wykonany rozkaz
            int status = Status(t, timeoutMs);
            if (status < 0)
            {
                Log.Info("Novitus (stary): brak statusu po raporcie dobowym.");
                return false;
            }
            bool wykonany = (status & 0x04) != 0;
            Log.Debug("Novitus (stary): status ENQ = 0x" + status.ToString("X2"));
            if (!wykonany) Log.Info("Drukarka Novitus nie wykonała raportu (np. zła data, brak sprzedaży, brak papieru lub błąd zegara).");
            return wykonany;
        }

        public override bool TestPolaczenia(Transport t)
        {
            // Any status byte within 5 seconds counts as a live connection.
            return Status(t, 5000) >= 0;
        }

        // ============== numer unikatowy drukarki (rozkaz #s) ==============
        // szukany numer: 3 litery + 8-10 cyfr
        public override string OdczytajNumerUnikatowy(Transport t, int timeoutMs)
        {
            try
            {
                // The frame is sent without the check; a timeout or any other error is logged and
                // gives null.
                string odp = WyslijOdbierz(t, Ramka("#s", false), Math.Min(timeoutMs, 8000));
                var m = System.Text.RegularExpressions.Regex.Match(odp, "[A-Z]{3}[0-9]{8,10}");
                return m.Success ? m.Value : null;
            }
            catch (Exception ex)
            {
                Log.Info("Novitus (stary): błąd odczytu numeru: " + ex.Message);
                return null;
            }
        }
    }
}
