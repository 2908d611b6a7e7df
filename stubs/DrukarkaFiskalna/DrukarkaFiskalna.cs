// ZASTĘPNIK DRUKARKI FISKALNEJ - to nie jest drukarka ani jej oprogramowanie.
// Drukarka fiskalna to urządzenie, którego tu nie ma. Ten mały program stoi w jej miejscu,
// żeby RaportDobowy mógł działać przez LAN (TransportTcp) w każdym z pięciu protokołów.
// Ramki i odpowiedzi są napisane na podstawie kodu klienta (src/Protokol*.cs).
// Uruchomienie: mono DrukarkaFiskalna.exe PROTOKOL PORT NUMER, np. POSNET 6666 ABC12345678.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace RaportDobowy.Zastepniki
{
    /// <summary>
    /// Nasłuchuje tylko na 127.0.0.1, obsługuje jedno połączenie naraz. Data drukarki to dzisiejsza
    /// data; raport dobowy wykonuje raz na dobę, odmawia drugiego i raportu z inną datą.
    /// </summary>
    public class DrukarkaFiskalna
    {
        private const byte ESC = 0x1B, ACK = 0x06, NAK = 0x15, ENQ = 0x05, FS = 0x1C, GS = 0x1D;

        // Kody odmowy zastępnika (własne, nie z dokumentacji drukarek).
        private const string KodSumy = "1", KodRozkazu = "2", KodDaty = "3", KodRaportu = "4";

        public readonly string Protokol;
        public readonly string Numer;
        public int Port;
        /// <summary>Data ostatniego raportu dobowego (null - jeszcze żadnego).</summary>
        public DateTime? OstatniRaport;
        public TextWriter Wyjscie = Console.Out;

        private TcpListener nasluch;
        private bool ostatniRozkazOk = true;
        private string ostatniBlad = "0";

        public DrukarkaFiskalna(string protokol, int port, string numer)
        {
            Protokol = protokol;
            Port = port;
            Numer = numer;
        }

        public static void Main(string[] args)
        {
            string[] protokoly = { "POSNET", "ELZAB", "ELZABSTX", "NOVITUS", "NOVITUSSTARY" };
            int port;
            if (args.Length < 3 || Array.IndexOf(protokoly, args[0].ToUpperInvariant()) < 0 || !int.TryParse(args[1], out port))
            {
                Console.WriteLine("Użycie: mono DrukarkaFiskalna.exe PROTOKOL PORT NUMER   (PROTOKOL: " + string.Join(", ", protokoly) + ")");
                Environment.Exit(1);
                return;
            }
            var d = new DrukarkaFiskalna(args[0].ToUpperInvariant(), port, args[2]);
            d.Start();
            Console.WriteLine("Zastępnik drukarki " + d.Protokol + " nasłuchuje na 127.0.0.1:" + d.Port + ", numer unikatowy " + d.Numer + ".");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Port 0 wybiera wolny port; po Start jest w polu Port.</summary>
        public void Start()
        {
            // The stub binds to the loopback address only. A printer on the LAN accepts
            // connections from other machines, but this stub can be reached only from the computer
            // it runs on.
            nasluch = new TcpListener(IPAddress.Loopback, Port);
            nasluch.Start();
            Port = ((IPEndPoint)nasluch.LocalEndpoint).Port;
            var w = new Thread(Obsluguj);
            w.IsBackground = true;
            w.Start();
        }

        public void Stop() { nasluch.Stop(); }

        private void Obsluguj()
        {
            while (true)
            {
                TcpClient klient;
                try { klient = nasluch.AcceptTcpClient(); }
                catch (Exception) { return; }   // Stop
                try
                {
                    using (klient)
                        Rozmawiaj(klient.GetStream());
                }
                catch (IOException) { }
            }
        }

        private void Rozmawiaj(Stream s)
        {
            var bufor = new List<byte>();
            int b;
            while ((b = s.ReadByte()) >= 0)
            {
                bufor.Add((byte)b);
                byte[] ramka = bufor.ToArray();
                if (!Kompletna(ramka)) continue;
                bufor.Clear();
                Wypisz("<- ", ramka);
                byte[] odp = Odpowiedz(ramka);
                if (odp == null) continue;
                Wypisz("-> ", odp);
                s.Write(odp, 0, odp.Length);
            }
        }

        private bool Kompletna(byte[] r)
        {
            byte ostatni = r[r.Length - 1];
            switch (Protokol)
            {
                case "POSNET":
                case "ELZABSTX": return ostatni == Tekst.ETX;
                case "ELZAB": return r[0] != ESC || r.Length == 2;
                case "NOVITUSSTARY": return (r.Length == 1 && ostatni == ENQ) || (r.Length > 2 && r[r.Length - 2] == ESC && ostatni == '\\');
                default:
                    string t = Encoding.ASCII.GetString(r);
                    return t.EndsWith("</packet>") || t.EndsWith("</pakiet>");
            }
        }

        private byte[] Odpowiedz(byte[] r)
        {
            switch (Protokol)
            {
                case "POSNET": return Posnet(r);
                case "ELZAB": return Elzab(r);
                case "ELZABSTX": return ElzabStx(r);
                case "NOVITUSSTARY": return NovitusStary(r);
                default: return NovitusXml(r);
            }
        }

        // ---------------- wspólne ----------------

        /// <summary>Wykonuje raport dobowy. Zwraca null, gdy wykonany, albo kod odmowy.
        /// data == null: rozkaz bez daty; DateTime.MinValue: data nieczytelna.</summary>
        private string RaportDobowy(DateTime? data)
        {
            // The printer date here is the host computer's current date. A real fiscal printer
            // keeps its own clock, so its date can differ from the computer's.
            DateTime dzis = DateTime.Today;
            if (data.HasValue && data.Value != dzis)
                return Odmowa(KodDaty, "data rozkazu różni się od daty drukarki " + dzis.ToString("yyyy-MM-dd"));
            if (OstatniRaport == dzis)
                return Odmowa(KodRaportu, "raport dobowy za " + dzis.ToString("yyyy-MM-dd") + " już wykonany");
            // The last report date lives only in this object and is lost when the stub restarts. A
            // real fiscal printer records each daily report in its fiscal memory.
            OstatniRaport = dzis;
            Wyjscie.WriteLine("RAPORT DOBOWY za " + dzis.ToString("yyyy-MM-dd") + " wykonany.");
            return null;
        }

        private string Odmowa(string kod, string powod)
        {
            Wyjscie.WriteLine("ODMOWA (kod " + kod + "): " + powod + ".");
            return kod;
        }

        private static DateTime Data(string tekst, string format)
        {
            DateTime d;
            return DateTime.TryParseExact(tekst, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : DateTime.MinValue;
        }

        private void Wypisz(string kierunek, byte[] ramka)
        {
            Wyjscie.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + kierunek + Tekst.Czytelnie(ramka));
        }

        // ---------------- Posnet: [STX]pola[TAB]...#CRC[ETX] ----------------

        private byte[] Posnet(byte[] r)
        {
            int stx = Array.LastIndexOf(r, Tekst.STX);
            int hash = Array.LastIndexOf(r, (byte)'#');
            if (stx < 0 || hash < stx) return ProtokolPosnet.Ramka("ERR", "er" + Odmowa(KodSumy, "ramka bez STX lub sumy"));
            byte[] dane = new byte[hash - stx - 1];
            Buffer.BlockCopy(r, stx + 1, dane, 0, dane.Length);
            if (Encoding.ASCII.GetString(r, hash + 1, r.Length - hash - 2) != ProtokolPosnet.Crc16(dane).ToString("X4"))
                return ProtokolPosnet.Ramka("ERR", "er" + Odmowa(KodSumy, "zła suma CRC"));
            string[] pola = Tekst.Cp1250.GetString(dane).Split('\t');
            switch (pola[0])
            {
                case "scomm":
                    return ProtokolPosnet.Ramka("scomm");
                case "sfsk":
                    return OstatniRaport.HasValue
                        ? ProtokolPosnet.Ramka("sfsk", "nu" + Numer, "rw" + OstatniRaport.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                        : ProtokolPosnet.Ramka("sfsk", "nu" + Numer);
                case "dailyrep":
                    DateTime? data = null;
                    foreach (string p in pola)
                        if (p.StartsWith("da")) data = Data(p.Substring(2), "yyyy-MM-dd");
                    string blad = RaportDobowy(data);
                    return blad == null ? ProtokolPosnet.Ramka("dailyrep") : ProtokolPosnet.Ramka("ERR", "er" + blad);
                default:
                    return ProtokolPosnet.Ramka("ERR", "er" + Odmowa(KodRozkazu, "nieznany rozkaz " + pola[0]));
            }
        }

        // ---------------- Elzab (klasyczny): ESC + znak rozkazu ----------------

        private byte[] Elzab(byte[] r)
        {
            if (r[0] != ESC) return null;
            switch ((char)r[1])
            {
                case '%': return new[] { RaportDobowy(null) == null ? ACK : NAK };
                case '5': return new[] { (byte)(OstatniRaport == DateTime.Today ? 0x01 : 0x00) };   // bit 0: raport za dziś wykonany
                case 'q': return Encoding.ASCII.GetBytes(Numer);
                default: Odmowa(KodRozkazu, "nieznany rozkaz ESC " + (char)r[1]); return new[] { NAK };
            }
        }

        // ---------------- Elzab STX: [STX]id[FS]dane CRC16/ARC[ETX] ----------------

        private byte[] ElzabStx(byte[] r)
        {
            int stx = Array.LastIndexOf(r, Tekst.STX);
            int fs = stx < 0 ? -1 : Array.IndexOf(r, FS, stx);
            if (fs < 0 || r.Length - fs < 6) return null;
            byte[] tresc = new byte[r.Length - stx - 6];   // id, FS, dane - bez STX, sumy i ETX
            Buffer.BlockCopy(r, stx + 1, tresc, 0, tresc.Length);
            string id = Encoding.ASCII.GetString(r, stx + 1, fs - stx - 1);
            string dane = Tekst.Cp1250.GetString(r, fs + 1, r.Length - fs - 6);
            string odp;
            if (Encoding.ASCII.GetString(r, r.Length - 5, 4) != ProtokolElzabStx.Crc16Arc(tresc).ToString("X4"))
                odp = Odmowa(KodSumy, "zła suma CRC");
            else if (dane.StartsWith("RRP"))
                odp = RaportDobowy(null) ?? "";
            else if (dane == "FNR")
                odp = (char)GS + "B" + Numer;
            else
                odp = Odmowa(KodRozkazu, "nieznany rozkaz " + dane);
            // odpowiedź: id rozkazu, FS, kod błędu (pusty = przyjęty) i pola po GS, suma, ETX
            var fragment = new List<byte>(Encoding.ASCII.GetBytes(id));
            fragment.Add(FS);
            fragment.AddRange(Tekst.Cp1250.GetBytes(odp));
            var ramka = new List<byte>();
            ramka.Add(Tekst.STX);
            ramka.AddRange(fragment);
            ramka.AddRange(Encoding.ASCII.GetBytes(ProtokolElzabStx.Crc16Arc(fragment.ToArray()).ToString("X4")));
            ramka.Add(Tekst.ETX);
            return ramka.ToArray();
        }

        // ---------------- Novitus (stary): ESC P treść [Cc] ESC \ oraz ENQ ----------------

        private byte[] NovitusStary(byte[] r)
        {
            if (r.Length == 1)   // ENQ: status 0x60, bit 0x04 = ostatni rozkaz wykonany
                return new[] { (byte)(0x60 | (ostatniRozkazOk ? 0x04 : 0)) };
            string tresc = r[0] == ESC && r[1] == 'P' ? Tekst.Cp1250.GetString(r, 2, r.Length - 4) : "";
            int hash = tresc.IndexOf('#');
            ostatniRozkazOk = false;
            if (hash < 0 || hash + 2 > tresc.Length)
            {
                Odmowa(KodRozkazu, "nieczytelna ramka");
                return null;
            }
            string rozkaz = tresc.Substring(hash, 2), cc = tresc.Substring(hash + 2);
            if (cc.Length > 0)
            {
                byte xor = 0xFF;
                foreach (byte b in Tekst.Cp1250.GetBytes(tresc.Substring(0, hash + 2))) xor ^= b;
                if (cc != xor.ToString("X2")) { Odmowa(KodSumy, "zła suma Cc"); return null; }
            }
            if (rozkaz == "#r")
            {
                // przedrostek "1;rr;m;d" niesie datę raportu
                string[] c = tresc.Substring(0, hash).Split(';');
                DateTime? data = null;
                if (hash > 0)
                    data = c.Length == 4 ? Data(c[1] + "-" + c[2] + "-" + c[3], "yy-M-d") : DateTime.MinValue;
                ostatniRozkazOk = RaportDobowy(data) == null;
                return null;
            }
            if (rozkaz == "#s")
            {
                ostatniRozkazOk = true;
                var odp = new List<byte> { ESC, (byte)'P' };
                odp.AddRange(Tekst.Cp1250.GetBytes("1#s" + Numer));
                odp.Add(ESC); odp.Add((byte)'\\');
                return odp.ToArray();
            }
            Odmowa(KodRozkazu, "nieznany rozkaz " + rozkaz);
            return null;
        }

        // ---------------- Novitus XML: <packet>...</packet> (lub <pakiet>) ----------------

        private byte[] NovitusXml(byte[] r)
        {
            var m = Regex.Match(Tekst.Cp1250.GetString(r), "<(packet|pakiet)(?: crc=\"([0-9a-fA-F]{8})\")?>(.*)</\\1>$", RegexOptions.Singleline);
            if (!m.Success) return null;
            string root = m.Groups[1].Value, tresc = m.Groups[3].Value, odp;
            if (m.Groups[2].Success && Convert.ToUInt32(m.Groups[2].Value, 16) != ProtokolNovitusXml.Crc32(Tekst.Cp1250.GetBytes(tresc)))
            {
                ostatniRozkazOk = false;
                ostatniBlad = Odmowa(KodSumy, "zła suma crc");
                return null;
            }
            if (tresc.StartsWith("<info action=\"version\""))
                odp = "<info action=\"version\" version=\"1.0\"></info>";
            else if (tresc.StartsWith("<info action=\"checkout\"") && tresc.Contains("uniqueno=\"?\""))
                odp = "<info action=\"checkout\" uniqueno=\"" + Numer + "\"></info>";
            else if (tresc.StartsWith("<enq_pl"))
                odp = "<enq_pl ostatni_rozkaz_ok=\"" + (ostatniRozkazOk ? "tak" : "nie") + "\"/>";
            else if (tresc.StartsWith("<blad akcja=\"odczytaj\""))
                odp = "<blad akcja=\"odczytaj\" wartosc=\"" + ostatniBlad + "\"></blad>";
            else if (tresc.StartsWith("<dle_pl"))
                odp = tresc;
            else
            {
                // rozkazy bez odpowiedzi: wynik podaje dopiero enq_pl
                string blad;
                if (tresc.StartsWith("<raport typ=\"dobowy\""))
                {
                    var d = Regex.Match(tresc, "data=\"([^\"]*)\"");
                    blad = RaportDobowy(d.Success ? Data(d.Groups[1].Value, "dd-MM-yyyy") : (DateTime?)null);
                }
                else
                    blad = Odmowa(KodRozkazu, "nieznany rozkaz");
                ostatniRozkazOk = blad == null;
                ostatniBlad = blad ?? "0";
                return null;
            }
            return Tekst.Cp1250.GetBytes("<" + root + ">" + odp + "</" + root + ">");
        }
    }
}
