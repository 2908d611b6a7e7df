/*
 * Represents a licence and converts it to and from a text code: the base64 of the content, a dot,
 * then the base64 RSA signature of that content. TrescDoPodpisu builds the newline-separated text
 * that gets signed. ZKodu joins the pasted lines, splits at the first dot, checks the signature
 * with the given public key, and only then parses the fields. Parsing requires the header on the
 * first line and keeps defaults for missing fields.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace RaportDobowy
{
    /// <summary>
    /// Licencja - podpisany kod wydawany przez producenta.
    /// 
    /// Licencja jest podpisana prywatnym kluczem producenta (RSA).
    /// Program ma w środku WYŁĄCZNIE klucz publiczny, którym tylko
    /// SPRAWDZA podpis, więc nikt nie wygeneruje sobie licencji.
    /// </summary>
    public class Licencja
    {
        /// <summary>Nagłówek formatu licencji (wersja 1)</summary>
        public const string Naglowek = "RAPORTDOBOWY1";

        /// <summary>Nazwa klienta</summary>
        public string Nazwa = "";

        /// <summary>NIP klienta (może być pusty)</summary>
        public string Nip = "";

        /// <summary>
        /// Numer unikatowy drukarki, do której licencja jest przypisana.
        /// </summary>
        public string NumerUnikatowy = "";

        /// <summary>
        /// Protokół drukarki, do którego licencja jest przypisana.
        /// </summary>
        public string Protokol = "*";

        /// <summary>
        /// Stays today when the signed text has no valid issue date.
        /// </summary>
        public DateTime DataWydania = DateTime.Today;

        /// <summary>null = nie wygasa</summary>
        public DateTime? DataWaznosci = null;

        /// <summary>Tekst podpisywany w pliku licencji</summary>
        public string TrescDoPodpisu()
        {
            var sb = new StringBuilder();
            // The signature covers the transmitted bytes, not a rebuilt text, so Parsuj must
            // accept whatever this method writes.
            sb.Append(Naglowek).Append('\n');
            sb.Append("nazwa=").Append(Oczysc(Nazwa)).Append('\n');
            sb.Append("nip=").Append(Oczysc(Nip)).Append('\n');
            sb.Append("numer=").Append(Oczysc(NumerUnikatowy)).Append('\n');
            sb.Append("protokol=").Append(Oczysc(Protokol)).Append('\n');
            sb.Append("wydano=").Append(DataWydania.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append('\n');
            sb.Append("waznosc=").Append(DataWaznosci.HasValue
                ? DataWaznosci.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : "BEZTERMINOWA");
            return sb.ToString();
        }

        /// <summary>
        /// Zwraca kod licencji do wklejenia w program: "BASE64(tresc).BASE64(podpis)"
        /// </summary>
        public string UtworzKod(string kluczPrywatnyXml)
        {
            byte[] dane = Encoding.UTF8.GetBytes(TrescDoPodpisu());
            byte[] podpis = Rsa.Podpisz(dane, kluczPrywatnyXml);
            return Convert.ToBase64String(dane) + "." + Convert.ToBase64String(podpis);
        }

        /// <summary>
        /// Sprawdza kod licencji i zwraca odczytaną licencję.
        /// Rzuca wyjątek, jeżeli kod jest uszkodzony albo fałszywy.
        /// </summary>
        public static Licencja ZKodu(string kod, string kluczPublicznyXml)
        {
            if (string.IsNullOrEmpty(kod)) throw new FormatException("Pusty kod licencji.");

            // kod można wkleić w kilku liniach; puste linie i komentarze się ignorują
            var sb = new StringBuilder();
            // Lines are trimmed and joined without separators, so a code that is wrapped or
            // indented still forms one string; lines starting with ';' are dropped.
            foreach (var linia in kod.Split('\n'))
            {
                var l = linia.Trim();
                if (l.Length == 0 || l.StartsWith(";")) continue;
                sb.Append(l);
            }
            string c = sb.ToString();

            // The split is at the first dot; base64 has no dots, so it separates the content from
            // the signature.
            int kropka = c.IndexOf('.');
            if (kropka < 0) throw new FormatException("Niepoprawny format kodu licencji.");

            byte[] dane;
            byte[] podpis;
            try
            {
                dane = Convert.FromBase64String(c.Substring(0, kropka));
                podpis = Convert.FromBase64String(c.Substring(kropka + 1));
            }
            catch
            {
                // Bad base64 in either part is reported as a FormatException before any signature
                // check.
                throw new FormatException("Uszkodzony kod licencji.");
            }

            // Sprawdz also returns false for a missing or malformed key, so that case is reported
            // as an invalid signature too.
            if (!Rsa.Sprawdz(dane, podpis, kluczPublicznyXml))
                throw new System.Security.Cryptography.CryptographicException(
                    "Podpis licencji jest nieprawidłowy (kod nie pasuje do tego programu).");

            return Parsuj(Encoding.UTF8.GetString(dane));
        }

        private static Licencja Parsuj(string tresc)
        {
            var l = new Licencja();
            // Carriage returns are removed first, so text with CRLF line ends parses the same way.
            var wiersze = tresc.Replace("\r", "").Split('\n');
            if (wiersze.Length == 0 || wiersze[0] != Naglowek)
                throw new FormatException("Nieznana wersja licencji.");

            foreach (var w in wiersze)
            {
                // The header line has no '=' and is skipped; values are split at the first '=', so
                // a value may itself contain '='.
                int rowna = w.IndexOf('=');
                if (rowna < 0) continue;
                string k = w.Substring(0, rowna);
                string v = w.Substring(rowna + 1);
                switch (k)
                {
                    case "nazwa": l.Nazwa = v; break;
                    case "nip": l.Nip = v; break;
                    case "numer": l.NumerUnikatowy = v; break;
                    case "protokol": l.Protokol = v; break;
                    case "wydano": l.DataWydania = DataLub(v, DateTime.Today); break;
                    // An expiry date that cannot be parsed becomes today rather than no expiry.
                    case "waznosc": l.DataWaznosci = v == "BEZTERMINOWA" ? (DateTime?)null : DataLub(v, DateTime.Today); break;
                }
            }
            return l;
        }

        private static DateTime DataLub(string s, DateTime domyslna)
        {
            DateTime d;
            return DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : domyslna;
        }

        /// <summary>
        /// Null becomes empty, and line breaks become spaces, so a field value cannot add an extra
        /// key line to the signed text.
        /// </summary>
        private static string Oczysc(string s)
        {
            // w polach nie może pojawić się separator rekordów
            return (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        }
    }
}
