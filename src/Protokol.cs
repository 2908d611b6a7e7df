/*
 * Implements printer protocols over an abstract Transport, used to print a fiscal daily report,
 * test the connection and read the printer's unique number. Utworz picks an implementation by
 * name. The Posnet variant exchanges tab-separated text frames with a CRC-16 checksum and matches
 * each reply to the command that was sent. The Elzab variant sends two-byte escape commands and
 * reacts to the reply bytes. Elzab numbers with eight digits are completed with a series prefix
 * from a built-in table, merged with an optional file in the program folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace RaportDobowy
{
    /// <summary>Protokół komunikacji z drukarką fiskalną.</summary>
    public abstract class Protokol
    {
        /// <summary>Drukuje raport dobowy.</summary>
        public abstract bool DrukujRaportDobowy(Transport t, DateTime data, bool wysylajDate, int timeoutMs);

        public abstract bool TestPolaczenia(Transport t);

        /// <summary>Odczytuje numer unikatowy drukarki (do kontroli licencji). null gdy nie udało się.</summary>
        public virtual string OdczytajNumerUnikatowy(Transport t, int timeoutMs) { return null; }

        /// <summary>
        /// Matching is exact and case-sensitive; any other name, null included, falls back to
        /// Posnet.
        /// </summary>
        public static Protokol Utworz(string nazwa)
        {
            if (nazwa == "ELZAB") return new ProtokolElzab();
            if (nazwa == "ELZABSTX") return new ProtokolElzabStx();
            if (nazwa == "NOVITUS") return new ProtokolNovitusXml();
            if (nazwa == "NOVITUSSTARY") return new ProtokolNovitusStary();
            return new ProtokolPosnet();
        }
    }

    /// <summary>Protokół tekstowy Posnet: ramki [STX][dane][#CRC16][ETX].</summary>
    public class ProtokolPosnet : Protokol
    {
        // ------------- ramka -------------

        public static UInt16 Crc16(byte[] dane)   // CRC-16 (poly 0x1021, init 0x0000)
        {
            // A bitwise CRC with no reflection and no final XOR. Empty input leaves the value at
            // 0x0000, which Ramka writes as "#0000".
            UInt16 crc = 0x0000;
            foreach (byte b in dane)
            {
                // Each byte is folded into the high byte; then eight shifts apply the polynomial
                // whenever the top bit falls out.
                crc ^= (UInt16)(b << 8);
                for (int i = 0; i < 8; i++)
                    crc = (crc & 0x8000) != 0 ? (UInt16)((crc << 1) ^ 0x1021) : (UInt16)(crc << 1);
            }
            return crc;
        }

        public static byte[] Ramka(string polecenie, params string[] parametry)
        {
            // Every field, the command included, ends with a tab, so Ramka("scomm") produces the
            // five letters plus one tab as data.
            var sb = new StringBuilder(polecenie).Append('\t');
            foreach (string p in parametry) sb.Append(p).Append('\t');
            byte[] dane = Tekst.Cp1250.GetBytes(sb.ToString());
            // The checksum covers only the data, not STX. It is sent as "#" followed by four
            // uppercase hex digits.
            byte[] crc = Encoding.ASCII.GetBytes("#" + Crc16(dane).ToString("X4"));
            // The frame is STX, data, checksum, ETX; for "scomm" that is 1 + 6 + 5 + 1 = 13 bytes.
            byte[] ramka = new byte[dane.Length + crc.Length + 2];
            ramka[0] = Tekst.STX;
            Buffer.BlockCopy(dane, 0, ramka, 1, dane.Length);
            Buffer.BlockCopy(crc, 0, ramka, 1 + dane.Length, crc.Length);
            ramka[ramka.Length - 1] = Tekst.ETX;
            return ramka;
        }

        /// <summary>Wysyła ramkę i czeka na odpowiedź. Zwraca null gdy OK, w przeciwnym razie kod błędu Posnet.</summary>
        private static string Wykonaj(Transport t, byte[] ramka, string polecenie, int timeoutMs)
        {
            string[] pola;
            return Wykonaj(t, ramka, polecenie, timeoutMs, out pola);
        }

        private static string Wykonaj(Transport t, byte[] ramka, string polecenie, int timeoutMs, out string[] pola)
        {
            pola = new string[0];
            // Bytes left over from an earlier exchange are discarded before sending, so they are
            // not mistaken for this reply.
            t.Wyczysc();
            Log.Debug("-> " + Tekst.Czytelnie(ramka));
            t.Wyslij(ramka);
            DateTime limit = DateTime.Now.AddMilliseconds(timeoutMs);
            byte[] dane;
            while (true)
            {
                // Every pass uses the single deadline computed above, so all the retries together
                // share one timeout.
                dane = t.CzytajDo(new[] { Tekst.ETX }, limit);
                // The last STX and the last "#" are used, so only the final frame in what was read
                // is parsed. A read with no STX, or with "#" only before STX, is skipped and
                // reading continues.
                int startIdx = Array.LastIndexOf(dane, Tekst.STX);
                if (startIdx < 0) continue;
                int hashIdx = Array.LastIndexOf(dane, (byte)'#');
                if (hashIdx < startIdx) continue;
                byte[] zawartosc = new byte[hashIdx - startIdx - 1];
                Buffer.BlockCopy(dane, startIdx + 1, zawartosc, 0, zawartosc.Length);
                // Everything between "#" and the final byte, taken to be ETX, is treated as the
                // received checksum.
                string crcOdebrany = Encoding.ASCII.GetString(dane, hashIdx + 1, dane.Length - hashIdx - 2);
                bool crcOk = string.Equals(crcOdebrany, Crc16(zawartosc).ToString("X4"), StringComparison.OrdinalIgnoreCase);
                // A checksum mismatch is only noted in the log; the reply is still parsed.
                Log.Debug("<- " + Tekst.Czytelnie(dane) + (crcOk ? "" : "  (niezgodne CRC odpowiedzi)"));
                string[] f = Tekst.Cp1250.GetString(zawartosc).Split('\t');
                if (f[0] != polecenie && f[0] != "ERR") continue;   // pomiń starą/obcą odpowiedź
                var p = new List<string>();
                // Empty fields are dropped, including the one produced by the trailing tab.
                for (int i = 1; i < f.Length; i++) if (f[i].Length > 0) p.Add(f[i]);
                pola = p.ToArray();
                // The first field starting with "?" yields the code after it; in an ERR reply, a
                // field starting with "er" does the same. For example, ERR with a field "er12"
                // returns "12". An ERR reply with neither returns "nieznany", and any other
                // accepted reply returns null, meaning success.
                foreach (string x in pola)
                {
                    if (x.StartsWith("?")) return x.Substring(1);
                    if (f[0] == "ERR" && x.StartsWith("er")) return x.Substring(2);
                }
                return f[0] == "ERR" ? "nieznany" : null;
            }
        }

        // ------------- wybrane polecenia -------------

        /// <summary>Odczytuje jedno pole z polecenia informacyjnego sfsk (np. "nu" = numer unikatowy). null gdy nie można.</summary>
        private static string PoleSfsk(Transport t, string prefiks, int timeoutMs)
        {
            string[] pola;
            // Sends sfsk with no parameters. Any error code, or a missing prefix, gives null.
            string blad = Wykonaj(t, Ramka("sfsk"), "sfsk", timeoutMs, out pola);
            if (blad != null) return null;
            foreach (string p in pola)
                if (p.StartsWith(prefiks)) return p.Substring(prefiks.Length).Trim();
            return null;
        }

        public override string OdczytajNumerUnikatowy(Transport t, int timeoutMs)
        {
            try
            {
                // The wait is capped at 8 seconds whatever the caller passes, and spaces inside
                // the number are removed.
                string nu = PoleSfsk(t, "nu", Math.Min(timeoutMs, 8000));
                return string.IsNullOrEmpty(nu) ? null : nu.Replace(" ", "");
            }
            catch (Exception ex)
            {
                Log.Info("Nie udało się odczytać numeru unikatowego (Posnet): " + ex.Message);
                return null;
            }
        }

        /// <summary>Data ostatniego raportu (pole rw polecenia sfsk). null gdy nie można.</summary>
        public DateTime? OdczytajDateOstatniegoRaportu(Transport t, int timeoutMs)
        {
            try
            {
                string rw = PoleSfsk(t, "rw", Math.Min(timeoutMs, 8000));
                DateTime dt;
                // The field is parsed with the invariant culture and reduced to its date part. A
                // missing or unparsable field returns null, the same as a failed read.
                if (rw != null && DateTime.TryParse(rw, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                    return dt.Date;
            }
            catch (Exception ex)
            {
                Log.Info("Nie udało się odczytać daty ostatniego raportu (Posnet): " + ex.Message);
            }
            return null;
        }

        public override bool DrukujRaportDobowy(Transport t, DateTime data, bool wysylajDate, int timeoutMs)
        {
            // dailyrep [da rrrr-mm-dd]
            byte[] ramka = wysylajDate
                ? Ramka("dailyrep", "da" + data.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                : Ramka("dailyrep");
            // A null error code means success; any code is logged and reported as false.
            string blad = Wykonaj(t, ramka, "dailyrep", timeoutMs);
            if (blad == null) return true;
            Log.Info("Drukarka Posnet zgłosiła błąd nr " + blad + " (opis w specyfikacji protokołu POSNET, rozdział \"Opisy błędów\").");
            return false;
        }

        public override bool TestPolaczenia(Transport t)
        {
            // Uses a fixed 10-second timeout whatever the configuration says.
            return Wykonaj(t, Ramka("scomm"), "scomm", 10000) == null;
        }
    }

    /// <summary>Protokół binarny Elzab: pojedyncze bajty.</summary>
    public class ProtokolElzab : Protokol
    {
        private const byte ESC = 0x1B, ACK = 0x06, NAK = 0x15;

        // ESC % - raport dobowy, odpowiedź ACK/NAK
        public override bool DrukujRaportDobowy(Transport t, DateTime data, bool wysylajDate, int timeoutMs)
        {
            byte[] ramka = { ESC, 0x25 };    // ESC '%'
            t.Wyczysc();
            Log.Debug("-> " + Tekst.Czytelnie(ramka));
            t.Wyslij(ramka);
            DateTime limit = DateTime.Now.AddMilliseconds(timeoutMs);
            // Reads one byte at a time with a 1-second wait, so the overall deadline is checked
            // regularly. Bytes other than ACK and NAK are ignored.
            while (DateTime.Now < limit)
            {
                int b = t.CzytajBajt(1000);   // krótsze czekanie, by nie blokować pętli
                if (b < 0) continue;
                if (b == ACK) { Log.Debug("<- [ACK]"); return true; }
                if (b == NAK)
                {
                    Log.Debug("<- [NAK]");
                    Log.Info("Drukarka Elzab odrzuciła raport (np. raport już wykonany, brak sprzedaży, brak papieru, otwarty paragon lub błąd zegara).");
                    return false;
                }
            }
            Log.Info("Drukarka Elzab nie odpowiedziała w wyznaczonym czasie.");
            return false;
        }

        public override bool TestPolaczenia(Transport t)
        {
            byte[] ramka = { ESC, 0x35 };    // ESC '5'
            t.Wyczysc();
            Log.Debug("-> " + Tekst.Czytelnie(ramka));
            t.Wyslij(ramka);
            var odp = new List<byte>();
            // The first byte may take up to 3 seconds; after that, reading stops at the first 300
            // ms gap. Any reply at all counts as a working connection.
            for (int b = t.CzytajBajt(3000); b >= 0; b = t.CzytajBajt(300))
                odp.Add((byte)b);
            if (odp.Count == 0)
            {
                Log.Info("Brak odpowiedzi drukarki Elzab.");
                return false;
            }
            Log.Debug("<- " + Tekst.Czytelnie(odp.ToArray()) + " (" + BitConverter.ToString(odp.ToArray()) + ")");
            return true;
        }

        // Odczyt numeru unikatowego: ESC 'q'. Numery z 8 cyframi są uzupełniane prefiksem serii
        // (wbudowanym lub z pliku elzab_prefiksy.txt).
        public override string OdczytajNumerUnikatowy(Transport t, int timeoutMs)
        {
            try
            {
                byte[] ramka = { ESC, 0x71 };    // ESC 'q'
                t.Wyczysc();
                Log.Debug("-> " + Tekst.Czytelnie(ramka));
                t.Wyslij(ramka);
                var odp = new List<byte>();
                // Waits up to 5 seconds, or less if the caller's timeout is shorter, for the first
                // byte. After that, a 400 ms gap ends the reply, and at most 256 bytes are
                // collected.
                int b = t.CzytajBajt(Math.Min(timeoutMs, 5000));
                while (b >= 0 && odp.Count < 256)
                {
                    odp.Add((byte)b);
                    b = t.CzytajBajt(400);
                }
                if (odp.Count == 0)
                {
                    Log.Info("Brak odpowiedzi na odczyt numeru unikatowego (Elzab).");
                    return null;
                }
                string ascii = Tekst.Czytelnie(odp.ToArray());
                Log.Debug("<- " + ascii + " (" + BitConverter.ToString(odp.ToArray()) + ")");
                // Searches the whole reply for three capital letters, an optional space and 6 to
                // 10 digits. The space is removed before prefix completion.
                var m = Regex.Match(Encoding.ASCII.GetString(odp.ToArray()), @"[A-Z]{3}\s?[0-9]{6,10}");
                return m.Success ? UzupelnijPrefiks(m.Value.Replace(" ", "")) : null;
            }
            catch (Exception ex)
            {
                Log.Info("Nie udało się odczytać numeru unikatowego (Elzab): " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Filled on first use and reused afterwards, so changes to the file are not seen until the
        /// process restarts.
        /// </summary>
        private static Dictionary<string, string> prefiksy;

        private static Dictionary<string, string> Prefiksy()
        {
            if (prefiksy != null) return prefiksy;
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // These are the built-in entries; a line in the file with the same code replaces them.
            d["EBI"] = "21";
            d["EAY"] = "25";
            try
            {
                string p = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "elzab_prefiksy.txt");
                if (System.IO.File.Exists(p))
                    foreach (string linia in System.IO.File.ReadAllLines(p))
                    {
                        string l = linia.Trim();
                        // Lines in the file have the form CODE=SERIES. Blank lines and lines
                        // starting with ";" or "#" are skipped, and only three-character codes
                        // with a non-empty series are kept.
                        if (l.Length == 0 || l.StartsWith(";") || l.StartsWith("#")) continue;
                        int r = l.IndexOf('=');
                        if (r < 0) continue;
                        string kod = l.Substring(0, r).Trim().ToUpperInvariant();
                        string seria = l.Substring(r + 1).Trim();
                        if (kod.Length == 3 && seria.Length > 0) d[kod] = seria;
                    }
            }
            catch { }
            prefiksy = d;
            return d;
        }

        // ciąg 8-cyfrowy -> dołóż prefiks serii;
        // gdy seria nieznana - zwróć taki, jaki jest (diagnostycznie w logu)
        private static string UzupelnijPrefiks(string surowy)
        {
            // Only a three-letter code followed by exactly eight digits is completed, so
            // "EBI12345678" becomes "EBI2112345678". Seven or nine digits pass through unchanged.
            var m = Regex.Match(surowy, @"^([A-Za-z]{3})([0-9]+)$");
            if (!m.Success || m.Groups[2].Value.Length != 8)
                return surowy;
            string kod = m.Groups[1].Value.ToUpperInvariant();
            string seria;
            if (Prefiksy().TryGetValue(kod, out seria))
            {
                string pelny = kod + seria + m.Groups[2].Value;
                Log.Debug("Elzab: dołożono prefiks serii " + seria + " dla kodu " + kod + " -> " + pelny);
                return pelny;
            }
            // An unknown code is logged with a hint, and the eight-digit number is returned
            // unchanged.
            Log.Info("Elzab: nieznany prefiks serii dla kodu " + kod + ". Zwracam numer 8-cyfrowy. Dopisz prefiks w pliku elzab_prefiksy.txt (" + kod + "=NN).");
            return surowy;
        }
    }
}
