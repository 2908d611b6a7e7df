using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace RaportDobowy
{
    /// <summary>
    /// Ustawienia programu. Zapisywane jako zwykły plik INI,
    /// żeby były zrozumiałe dla każdego pracownika.
    /// </summary>
    public class Konfiguracja
    {
        public string Protokol = "POSNET";
        public string Polaczenie = "COM";
        public string PortCom = "COM3";
        public int Predkosc = 9600;
        public string Parzystosc = "BRAK";
        public string KontrolaPrzeplywu = "BRAK";
        public string AdresIp = "192.168.1.100";
        public int PortTcp = 6666;
        public TimeSpan GodzinaRaportu = new TimeSpan(23, 30, 0);
        /// <summary>
        /// Empty in a new instance; Wczytaj fills in all seven days before reading the file. An
        /// empty set means the automatic report never runs.
        /// </summary>
        public HashSet<DayOfWeek> DniTygodnia = new HashSet<DayOfWeek>();
        public int TimeoutSekund = 120;
        public int LiczbaProb = 3;
        public int OdstepMiedzyProbamiMinut = 5;
        public bool WysylajDate = true;
        public bool AutomatyczneDrukowanie = true;

        // Powiadomienia e-mail po nieudanym raporcie dobowym
        public bool EmailWlaczony;
        public string SmtpHost = "";
        public int SmtpPort = 587;
        public bool SmtpSsl = true;
        public string SmtpLogin = "";
        // Hasło trzymane w pliku INI zaciemnione (XOR+base64), nie szyfrowane.
        public string SmtpHaslo = "";
        public string EmailOd = "";
        public string EmailDo = "";

        /// <summary>
        /// Must be set before the three path properties below are used, because Path.Combine throws
        /// on a null argument.
        /// </summary>
        public string Katalog;

        public string PlikIni { get { return Path.Combine(Katalog, "raport.ini"); } }
        public string PlikLogu { get { return Path.Combine(Katalog, "raport.log"); } }
        public string PlikStanu { get { return Path.Combine(Katalog, "ostatni_raport.txt"); } }

        public Konfiguracja Kopia()
        {
            // MemberwiseClone shares the strings and copies the value fields; the day set is the
            // only mutable reference, so it gets its own copy, and editing days in the window then
            // cannot change the scheduler's snapshot.
            var k = (Konfiguracja)MemberwiseClone();
            k.DniTygodnia = new HashSet<DayOfWeek>(DniTygodnia);
            return k;
        }

        public static Konfiguracja Wczytaj(string katalog)
        {
            var k = new Konfiguracja();
            k.Katalog = katalog;
            // All days are enabled by default; a DniTygodnia key replaces the whole set.
            for (int i = 0; i < 7; i++) k.DniTygodnia.Add((DayOfWeek)i);

            if (!File.Exists(k.PlikIni)) return k;

            foreach (var linia in File.ReadAllLines(k.PlikIni, Encoding.UTF8))
            {
                var s = linia.Trim();
                // Lines starting with '[' are skipped, so sections are ignored and every key is
                // global; when a key repeats, the last value wins.
                if (s.Length == 0 || s.StartsWith(";") || s.StartsWith("#") || s.StartsWith("[")) continue;
                int rowna = s.IndexOf('=');
                if (rowna < 0) continue;
                // Keys are matched case-insensitively, so "PortCOM" in the file matches PORTCOM;
                // values keep their case unless a case below uppercases them.
                string klucz = s.Substring(0, rowna).Trim().ToUpperInvariant();
                string wart = s.Substring(rowna + 1).Trim();
                // A parse exception from int.Parse, TimeSpan.ParseExact or Base64 leaves that key
                // at its earlier value and moves on to the next line.
                try
                {
                    switch (klucz)
                    {
                        case "PROTOKOL": k.Protokol = wart.ToUpperInvariant(); break;
                        // Any value other than COM, in any letter case, selects LAN.
                        case "POLACZENIE": k.Polaczenie = wart.ToUpperInvariant() == "COM" ? "COM" : "LAN"; break;
                        case "PORTCOM": k.PortCom = wart; break;
                        case "PREDKOSC": k.Predkosc = Liczba(wart); break;
                        case "PARZYSTOSC": k.Parzystosc = wart.ToUpperInvariant(); break;
                        case "KONTROLAPRZEPLYWU": k.KontrolaPrzeplywu = wart.ToUpperInvariant(); break;
                        case "ADRESIP": k.AdresIp = wart; break;
                        case "PORTTCP": k.PortTcp = Liczba(wart); break;
                        case "GODZINARAPORTU": k.GodzinaRaportu = Godzina(wart); break;
                        case "DNITYGODNIA": k.DniTygodnia = Dni(wart); break;
                        case "TIMEOUTSEKUND": k.TimeoutSekund = Liczba(wart); break;
                        // Clamped to at least one: "LiczbaProb = 0" gives one attempt, and an
                        // interval of 0 gives one minute.
                        case "LICZBAPROB": k.LiczbaProb = Math.Max(1, Liczba(wart)); break;
                        case "ODSTEPMIEDZYPROBAMIMINUT": k.OdstepMiedzyProbamiMinut = Math.Max(1, Liczba(wart)); break;
                        case "WYSYLAJDATE": k.WysylajDate = Tak(wart); break;
                        case "AUTOMATYCZNEDRUKOWANIE": k.AutomatyczneDrukowanie = Tak(wart); break;
                        case "EMAILWLACZONY": k.EmailWlaczony = Tak(wart); break;
                        case "SMTPHOST": k.SmtpHost = wart; break;
                        case "SMTPPORT": k.SmtpPort = Liczba(wart); break;
                        case "SMTPSSL": k.SmtpSsl = Tak(wart); break;
                        case "SMTPLOGIN": k.SmtpLogin = wart; break;
                        case "SMTPHASLO": k.SmtpHaslo = Odslon(wart); break;
                        case "EMAILOD": k.EmailOd = wart; break;
                        case "EMAILDO": k.EmailDo = wart; break;
                    }
                }
                catch (Exception)
                {
                    // Zła wartość w jednym kluczu nie blokuje reszty ustawień.
                }
            }
            // An unrecognised protocol name falls back to POSNET.
            if (Array.IndexOf(new[] { "POSNET", "ELZAB", "ELZABSTX", "NOVITUS", "NOVITUSSTARY" }, k.Protokol) < 0) k.Protokol = "POSNET";
            return k;
        }

        public void Zapisz()
        {
            var sb = new StringBuilder();
            sb.AppendLine("; Ustawienia programu RaportDobowy - najwygodniej zmieniać je w oknie programu.");
            sb.AppendLine("; Protokol: POSNET, ELZAB, NOVITUS   Polaczenie: COM albo LAN");
            sb.AppendLine("Protokol = " + Protokol);
            sb.AppendLine("Polaczenie = " + Polaczenie);
            sb.AppendLine("PortCOM = " + PortCom);
            sb.AppendLine("Predkosc = " + Predkosc);
            sb.AppendLine("Parzystosc = " + Parzystosc);
            sb.AppendLine("KontrolaPrzeplywu = " + KontrolaPrzeplywu);
            sb.AppendLine("AdresIP = " + AdresIp);
            sb.AppendLine("PortTCP = " + PortTcp);
            // Written as two-digit hours, for example 07:05; Godzina also accepts "7:05" when
            // reading.
            sb.AppendLine("GodzinaRaportu = " + GodzinaRaportu.ToString(@"hh\:mm"));
            sb.AppendLine("; 1=pon ... 7=niedz");
            sb.AppendLine("DniTygodnia = " + DniTekst());
            sb.AppendLine("AutomatyczneDrukowanie = " + (AutomatyczneDrukowanie ? "TAK" : "NIE"));
            sb.AppendLine("LiczbaProb = " + LiczbaProb);
            sb.AppendLine("OdstepMiedzyProbamiMinut = " + OdstepMiedzyProbamiMinut);
            sb.AppendLine("TimeoutSekund = " + TimeoutSekund);
            sb.AppendLine("; TAK = drukarka sprawdza zgodność daty komputera ze swoim zegarem (Posnet, Novitus)");
            sb.AppendLine("WysylajDate = " + (WysylajDate ? "TAK" : "NIE"));
            sb.AppendLine();
            sb.AppendLine("; Powiadomienia e-mail po nieudanym raporcie dobowym (hasło jest zaciemnione, nie szyfrowane)");
            sb.AppendLine("EmailWlaczony = " + (EmailWlaczony ? "TAK" : "NIE"));
            sb.AppendLine("SmtpHost = " + SmtpHost);
            sb.AppendLine("SmtpPort = " + SmtpPort);
            sb.AppendLine("SmtpSsl = " + (SmtpSsl ? "TAK" : "NIE"));
            sb.AppendLine("SmtpLogin = " + SmtpLogin);
            sb.AppendLine("SmtpHaslo = " + Zaciemnij(SmtpHaslo));
            sb.AppendLine("EmailOd = " + EmailOd);
            sb.AppendLine("EmailDo = " + EmailDo);
            // Written as UTF-8 without a byte order mark; Wczytaj reads the file as UTF-8.
            File.WriteAllText(PlikIni, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Loops i from 1 to 7 and maps 7 to Sunday with i % 7, so the set {Monday, Sunday} gives
        /// "1,7".
        /// </summary>
        public string DniTekst()
        {
            var l = new List<string>();
            for (int i = 1; i <= 7; i++)
                if (DniTygodnia.Contains((DayOfWeek)(i % 7))) l.Add(i.ToString(CultureInfo.InvariantCulture));
            return string.Join(",", l.ToArray());
        }

        public string OpisPolaczenia()
        {
            string s = Protokol + ", ";
            if (Polaczenie == "LAN") return s + "LAN " + AdresIp + ":" + PortTcp;
            return s + PortCom + " " + Predkosc + " bps, parzystość: " + Parzystosc + ", przepływ: " + KontrolaPrzeplywu;
        }

        private static int Liczba(string s)
        {
            return int.Parse(s, CultureInfo.InvariantCulture);
        }

        private static bool Tak(string s)
        {
            s = s.ToUpperInvariant();
            // Only TAK or 1, in any letter case, count as true; NIE, TRUE or an empty value give
            // false.
            return s == "TAK" || s == "1";
        }

        // ===================== zaciemnianie hasła =====================

        // Lekkie zaciemnienie (XOR + base64), a nie szyfrowanie.
        // Ma uniemożliwić odczytanie hasła zwykłym podejrzeniem pliku,
        // ale każdy, kto zna ten program, tę zamianę cofnie.
        private const string KluczX = "RaportDobowyVALLABEX";

        public static string Zaciemnij(string tekst)
        {
            if (string.IsNullOrEmpty(tekst)) return "";
            var bajty = Encoding.UTF8.GetBytes(tekst);
            for (int i = 0; i < bajty.Length; i++) bajty[i] ^= (byte)KluczX[i % KluczX.Length];
            return "b64:" + Convert.ToBase64String(bajty);
        }

        public static string Odslon(string tekst)
        {
            if (string.IsNullOrEmpty(tekst)) return "";
            // A value without the prefix is taken as plain text.
            if (!tekst.StartsWith("b64:")) return tekst; // zapis bez zaciemnienia (stara wersja / ręczny plik)
            try
            {
                var bajty = Convert.FromBase64String(tekst.Substring(4));
                // XOR with the same key bytes undoes Zaciemnij.
                for (int i = 0; i < bajty.Length; i++) bajty[i] ^= (byte)KluczX[i % KluczX.Length];
                return Encoding.UTF8.GetString(bajty);
            }
            catch
            {
                // Broken base64 gives an empty password instead of failing the whole load.
                return "";
            }
        }

        private static TimeSpan Godzina(string s)
        {
            return TimeSpan.ParseExact(s, new[] { @"h\:mm", @"hh\:mm" }, CultureInfo.InvariantCulture);
        }

        private static HashSet<DayOfWeek> Dni(string s)
        {
            var h = new HashSet<DayOfWeek>();
            foreach (var d in s.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int n = Liczba(d);
                // n % 7 turns 7 into Sunday and 1 into Monday. Numbers outside 1 to 7 are dropped.
                // A non-number throws, and the caller then keeps the earlier set.
                if (n >= 1 && n <= 7) h.Add((DayOfWeek)(n % 7));
            }
            return h;
        }
    }
}
