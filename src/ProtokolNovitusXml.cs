/*
 * Talks to newer Novitus printers in XML wrapped in a root tag whose name, packet or pakiet,
 * WykryjRoot finds at run time and each instance keeps. Pakiet builds the bytes in CP1250 and,
 * over a serial link only, adds a crc attribute holding the CRC-32 of the inner text; Odbierz
 * reads until either closing tag. Each of the three printer operations first runs WykryjRoot, then
 * sends its command and scans the reply text with regular expressions. The daily report is
 * confirmed by polling with <enq_pl/> until the printer reports the last command's outcome or the
 * deadline passes.
 */
using System;
using System.Globalization;
using System.Text;

namespace RaportDobowy
{
    /// <summary>
    /// Protokół Novitus (nowy, XML) - ramka &lt;packet crc=...&gt;...&lt;/packet&gt;.
    /// Sumę kontrolną liczy się Crc32 z treści pakietu.
    /// Wersja nagłówka dostosowuje się automatycznie (packet / pakiet).
    /// </summary>
    public class ProtokolNovitusXml : Protokol
    {
        /// <summary>
        /// Set only after a confirmed reply; while it is false, each printer operation repeats
        /// detection.
        /// </summary>
        private bool rootWykryty;

        public static uint Crc32(byte[] dane)
        {
            // CRC-32 (odwrócony wielomian 0xEDB88320), tablica liczona przy pierwszym użyciu
            if (tablica == null)
            {
                // The standard reflected CRC-32 table is built on the first call and then shared
                // by all instances through the static field.
                uint[] nowa = new uint[256];
                for (uint i = 0; i < 256; i++)
                {
                    uint c = i;
                    for (int j = 0; j < 8; j++)
                        c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                    nowa[i] = c;
                }
                tablica = nowa;
            }
            // The register starts at all ones and is inverted at the end; each byte picks a table
            // entry with the low eight bits of register XOR byte.
            uint reszta = 0xFFFFFFFF;
            foreach (byte b in dane)
                reszta = tablica[(reszta ^ b) & 0xFF] ^ (reszta >> 8);
            return reszta ^ 0xFFFFFFFF;
        }

        private static uint[] tablica;

        public byte[] Pakiet(string tresc, bool zCrc)
        {
            // The checksum covers only the inner content, not the root tags, and is written as
            // eight lowercase hex digits; without it, root "packet" and content "<dle_pl/>" give
            // "<packet><dle_pl/></packet>".
            string otwarcie = zCrc ? "<" + root + " crc=\"" + Crc32(Tekst.Cp1250.GetBytes(tresc)).ToString("x8") + "\">"
                                    : "<" + root + ">";
            string pakiet = otwarcie + tresc + "</" + root + ">";
            return Tekst.Cp1250.GetBytes(pakiet);
        }

        /// <summary>
        /// Current root tag name used by Pakiet; WykryjRoot changes it, and it defaults to
        /// "packet".
        /// </summary>
        private string root = "packet";

        private void Wyslij(Transport t, string tresc)
        {
            // The crc attribute is added only for TransportCom; TCP packets go without it.
            byte[] pakiet = Pakiet(tresc, t is TransportCom);
            Log.Debug("-> " + Tekst.Czytelnie(pakiet));
            t.Wyslij(pakiet);
        }

        private string Odbierz(Transport t, int timeoutMs)
        {
            // Both closing tags end the read whatever the current root is, so a reply in either
            // form is accepted; a TimeoutException follows if neither arrives in time.
            byte[] bajty = t.CzytajDoDowolnego(Zakonczenia, DateTime.Now.AddMilliseconds(timeoutMs));
            string tekst = Tekst.Cp1250.GetString(bajty);
            Log.Debug("<- " + Tekst.Czytelnie(bajty));
            return tekst;
        }

        // Trzeba poznać właściwy nagłówek pakietu (<packet> albo <pakiet>) zanim ruszymy na serio.
        private void WykryjRoot(Transport t)
        {
            if (rootWykryty) return;
            // Each candidate gets a version query with a 3 s wait, and a reply containing
            // "version" (in any case) or the candidate name confirms it; timeouts move on
            // silently, while other errors are logged.
            foreach (string kandydat in new[] { "packet", "pakiet" })
            {
                root = kandydat;
                try
                {
                    t.Wyczysc();
                    Wyslij(t, "<info action=\"version\"></info>");
                    string odpowiedz = Odbierz(t, 3000);
                    if (odpowiedz.IndexOf("version", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        odpowiedz.Contains(kandydat))
                    {
                        rootWykryty = true;
                        Log.Debug("Novitus: nagłówek pakietu = <" + kandydat + ">");
                        return;
                    }
                }
                catch (TimeoutException) { }
                catch (Exception ex) { Log.Info("Novitus: wykrywanie nagłówka (" + kandydat + "): " + ex.Message); }
            }
            // Nothing was confirmed, so this falls back to "packet" but leaves rootWykryty false,
            // and the next call tries again.
            root = "packet";
            Log.Info("Novitus: nie potwierdzono nagłówka, używam domyślnego <packet>.");
        }

        public override bool DrukujRaportDobowy(Transport t, DateTime data, bool wysylajDate, int timeoutMs)
        {
            WykryjRoot(t);
            t.Wyczysc();
            // The date goes out as two-digit day, two-digit month and four-digit year, separated
            // by hyphens.
            string rozkaz = wysylajDate
                ? "<raport typ=\"dobowy\" data=\"" + data.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) + "\"></raport>"
                : "<raport typ=\"dobowy\"></raport>";
            Wyslij(t, rozkaz);

            // potwierdzenie odbiorem - zapytanie z ostatnim rozkazem
            DateTime koniec = DateTime.Now.AddMilliseconds(timeoutMs);
            // Each pass sends a fresh <enq_pl/> and waits up to 5 s, even past the overall
            // deadline; a timeout or a reply without the attribute just starts another pass.
            while (DateTime.Now < koniec)
            {
                Wyslij(t, "<enq_pl/>");
                string odpowiedz;
                try { odpowiedz = Odbierz(t, 5000); }
                catch (TimeoutException) { continue; }
                var m = System.Text.RegularExpressions.Regex.Match(odpowiedz, "ostatni_rozkaz_ok=\"(\\w+)\"");
                if (m.Success)
                {
                    // Any value other than "tak" counts as failure; the reply to the error query
                    // reaches only the debug log through Odbierz, and any error while fetching it
                    // is ignored.
                    if (m.Groups[1].Value == "tak") return true;
                    // drukarka zgłosiła, że rozkaz się nie wykonał - pobierz kod błędu
                    Log.Info("Drukarka Novitus zgłosiła, że raport nie został wykonany. Odczytuję kod błędu...");
                    try
                    {
                        t.Wyczysc();
                        Wyslij(t, "<blad akcja=\"odczytaj\" wartosc=\"\"></blad>");
                        Odbierz(t, 5000);
                    }
                    catch (Exception) { }
                    return false;
                }
            }
            Log.Info("Drukarka Novitus nie potwierdziła wykonania raportu w wyznaczonym czasie.");
            return false;
        }

        public override bool TestPolaczenia(Transport t)
        {
            WykryjRoot(t);
            if (rootWykryty) return true; // udana wymiana = działająca drukarka
            // When detection failed, the reply to <dle_pl/> must contain that name for the link to
            // count as working.
            t.Wyczysc();
            Wyslij(t, "<dle_pl/>");
            try { return Odbierz(t, 5000).Contains("dle_pl"); }
            catch (TimeoutException) { return false; }
        }

        // ============== numer unikatowy drukarki ==============
        // wysyłamy kolejno kilka wariantów zapytania i bierzemy pierwszy niepusty wynik
        private static readonly byte[][] Zakonczenia = new[]
        {
            Encoding.ASCII.GetBytes("</packet>"),
            Encoding.ASCII.GetBytes("</pakiet>"),
        };

        public override string OdczytajNumerUnikatowy(Transport t, int timeoutMs)
        {
            WykryjRoot(t);
            string[] zapytania =
            {
                "<info action=\"checkout\" type=\"receipt\" lasterror=\"?\" isfiscal=\"?\" receiptopen=\"?\" lastreceipterror=\"?\" resetcount=\"?\" date=\"?\" receiptcount=\"?\" cash=\"?\" uniqueno=\"?\" lastreceipt=\"?\" lastinvoice=\"?\" lastprintout=\"?\"></info>",
                "<deviceinfo action=\"detailfiscalmemoryinfo\"/>",
                "<info action=\"fiscalmemory\" ></info>",
            };
            bool dostałOdpowiedź = false;
            // Queries are tried in order, each waiting at most 8 s, and the first non-blank
            // uniqueno attribute is returned trimmed.
            foreach (string rozkaz in zapytania)
            {
                try
                {
                    t.Wyczysc();
                    Wyslij(t, rozkaz);
                    string odpowiedz = Odbierz(t, Math.Min(timeoutMs, 8000));
                    // Records that some reply arrived, which selects the log message below.
                    dostałOdpowiedź = true;
                    var m = System.Text.RegularExpressions.Regex.Match(odpowiedz, "uniqueno=\"([^\"]+)\"");
                    if (m.Success && m.Groups[1].Value.Trim().Length > 0)
                        return m.Groups[1].Value.Trim();
                }
                catch (TimeoutException) { }
                catch (Exception ex) { Log.Info("Novitus: błąd zapytania o numer: " + ex.Message); }
            }
            Log.Info(dostałOdpowiedź
                ? "Novitus: nie udało się wyłuskać numeru unikatowego z odpowiedzi. Wklej linię <- z dziennika - dostroję zapytanie do modelu."
                : "Novitus: drukarka nie odpowiedziała na zapytania o numer unikatowy.");
            return null;
        }
    }
}
