/*
 * Shared test helpers. Katalog is a temporary directory that also redirects the static log.
 * RejestrDemo guards the registry demo value. TransportPamiec is an in-memory transport with
 * scripted replies, and SerwerSmtp is a minimal SMTP server on loopback that stores messages and
 * decodes them. Katalog and RejestrDemo undo their changes to the log path and the registry in
 * Dispose, so they belong in using blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using RaportDobowy;
using Xunit;

// Log, Harmonogram.Licencje i PoOdczycieNumeru są statyczne - testy idą po kolei.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RaportDobowy.Testy
{
    /// <summary>Katalog tymczasowy w miejscu katalogu programu; raport.log w nim.</summary>
    public class Katalog : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance keeps the directories of successive tests apart.
        /// </summary>
        public readonly string Sciezka = Path.Combine(Path.GetTempPath(), "raportdobowy-" + Guid.NewGuid().ToString("N"));

        public Katalog()
        {
            Directory.CreateDirectory(Sciezka);
            // Log.Plik is static, so while this object lives, every log entry the program writes
            // goes to this directory.
            Log.Plik = Path.Combine(Sciezka, "raport.log");
        }

        public string Plik(string nazwa) { return Path.Combine(Sciezka, nazwa); }

        /// <summary>
        /// Returns empty text until the program has written its first log line.
        /// </summary>
        public string Dziennik() { return File.Exists(Log.Plik) ? File.ReadAllText(Log.Plik) : ""; }

        /// <summary>
        /// Rereads the whole log every 100 ms until the fragment appears or the deadline passes.
        /// For example, 20 seconds gives about 200 checks. False means the fragment never appeared.
        /// </summary>
        public bool CzekajNaLog(string fragment, int sekundy)
        {
            for (DateTime koniec = DateTime.Now.AddSeconds(sekundy); DateTime.Now < koniec; Thread.Sleep(100))
                if (Dziennik().Contains(fragment)) return true;
            return false;
        }

        /// <summary>Ustawienia domyślne, drukarka przez LAN na 127.0.0.1.</summary>
        public Konfiguracja Konfiguracja(string protokol, int port)
        {
            // Loads from the temporary directory, so every value comes from Wczytaj except the
            // ones set below.
            Konfiguracja k = RaportDobowy.Konfiguracja.Wczytaj(Sciezka);
            k.Protokol = protokol;
            k.Polaczenie = "LAN";
            k.AdresIp = "127.0.0.1";
            k.PortTcp = port;
            k.TimeoutSekund = 10;
            return k;
        }

        public void Dispose()
        {
            Log.Plik = null;
            // A failed delete is ignored, so cleanup never fails a test.
            try { Directory.Delete(Sciezka, true); } catch { }
        }
    }

    /// <summary>Odkłada na bok datę pierwszego uruchomienia z rejestru (HKCU) i przywraca ją na końcu.</summary>
    public class RejestrDemo : IDisposable
    {
        public const string Klucz = @"Software\VALLABEX\RaportDobowy";
        private readonly object poprzednia;

        public RejestrDemo()
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Klucz))
            {
                // Keeps the old value, or null when there was none. DeleteValue with false does
                // not throw when the value is missing.
                poprzednia = k.GetValue("Pierwsze");
                k.DeleteValue("Pierwsze", false);
            }
        }

        public void Dispose()
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Klucz))
            {
                // Puts back the saved value. When there was none, it removes whatever the test
                // wrote.
                if (poprzednia != null) k.SetValue("Pierwsze", poprzednia);
                else k.DeleteValue("Pierwsze", false);
            }
        }
    }

    /// <summary>Transport w pamięci: zapisuje wysłane bajty, odpowiedź na każde wysłanie daje funkcja.</summary>
    public class TransportPamiec : Transport
    {
        public readonly List<byte> Wyslane = new List<byte>();
        /// <summary>
        /// By default nothing comes back, so every read times out.
        /// </summary>
        public Func<byte[], byte[]> Odpowiedz = dane => null;
        private readonly Queue<byte> doOdczytu = new Queue<byte>();

        public string WyslaneTekst { get { return Tekst.Cp1250.GetString(Wyslane.ToArray()); } }

        public override void Otworz() { }
        public override void Wyczysc() { doOdczytu.Clear(); }
        public override void Wyslij(byte[] dane)
        {
            Wyslane.AddRange(dane);
            // Each send may queue a reply, which later CzytajBajt calls hand out byte by byte.
            // Unread bytes stay queued until Wyczysc.
            byte[] odp = Odpowiedz(dane);
            if (odp != null) foreach (byte b in odp) doOdczytu.Enqueue(b);
        }
        public override int CzytajBajt(int timeoutMs)
        {
            if (doOdczytu.Count > 0) return doOdczytu.Dequeue();
            // With nothing queued, it sleeps at most 50 ms whatever timeout is asked. For example,
            // a 10000 ms timeout still returns -1 after 50 ms, so reads that get no answer end
            // quickly.
            Thread.Sleep(Math.Min(timeoutMs, 50));
            return -1;
        }
        public override void Dispose() { }
    }

    /// <summary>Najprostszy serwer SMTP na 127.0.0.1: przyjmuje każdą wiadomość i zbiera jej treść.</summary>
    public class SerwerSmtp : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which the Port property reads back.
        /// </summary>
        private readonly TcpListener nasluch = new TcpListener(IPAddress.Loopback, 0);
        public readonly List<string> Wiadomosci = new List<string>();

        public int Port { get { return ((IPEndPoint)nasluch.LocalEndpoint).Port; } }

        /// <summary>Kieruje e-mail z ustawień do tego serwera (bez SSL), od sklepu do szefa.</summary>
        public void Ustaw(Konfiguracja k)
        {
            k.SmtpHost = "127.0.0.1"; k.SmtpPort = Port; k.SmtpSsl = false;
            k.EmailOd = "sklep@example.com"; k.EmailDo = "szef@example.com";
        }

        public SerwerSmtp()
        {
            nasluch.Start();
            var w = new Thread(() =>
            {
                // Serves one client at a time. Stop makes AcceptTcpClient throw, which ends the
                // thread.
                try { while (true) using (TcpClient k = nasluch.AcceptTcpClient()) Rozmowa(k.GetStream()); }
                catch (Exception) { }
            });
            w.IsBackground = true;
            w.Start();
        }

        private void Rozmowa(Stream s)
        {
            var r = new StreamReader(s, Encoding.ASCII);
            var w = new StreamWriter(s, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
            // Greets with 220 and answers 250 to every command except DATA and QUIT, so any
            // sender, recipient or login is accepted.
            w.WriteLine("220 localhost");
            string linia;
            while ((linia = r.ReadLine()) != null)
            {
                string rozkaz = linia.ToUpperInvariant();
                if (rozkaz.StartsWith("DATA"))
                {
                    w.WriteLine("354 dalej");
                    // Collects every line up to a lone dot as the message body.
                    var sb = new StringBuilder();
                    while ((linia = r.ReadLine()) != null && linia != ".") sb.AppendLine(linia);
                    // Locked because the test thread reads the list in Odkodowana while this
                    // thread adds to it.
                    lock (Wiadomosci) Wiadomosci.Add(sb.ToString());
                    w.WriteLine("250 OK");
                }
                else if (rozkaz.StartsWith("QUIT")) { w.WriteLine("221 koniec"); return; }
                else w.WriteLine("250 OK");
            }
        }

        /// <summary>Wiadomość z odkodowanym tematem (=?utf-8?Q/B?...?=) i treścią base64.</summary>
        public string Odkodowana(int i)
        {
            string w;
            lock (Wiadomosci) w = Wiadomosci[i];
            // Replaces each encoded word. B is base64; Q turns underscores into spaces and each
            // =XX into one byte. The bytes are then read as UTF-8, so =C5=81 gives the bytes C5 81
            // and the letter Ł.
            w = Regex.Replace(w, @"=\?utf-8\?([QB])\?(.*?)\?=", m => Encoding.UTF8.GetString(m.Groups[1].Value.ToUpperInvariant() == "B"
                ? Convert.FromBase64String(m.Groups[2].Value)
                : Regex.Replace(m.Groups[2].Value.Replace('_', ' '), "=([0-9A-F]{2})", h => ((char)Convert.ToByte(h.Groups[1].Value, 16)).ToString())
                    .Select(c => (byte)c).ToArray()), RegexOptions.IgnoreCase);
            const string b64 = "Content-Transfer-Encoding: base64";
            int p = w.IndexOf(b64, StringComparison.OrdinalIgnoreCase);
            if (p < 0) return w;
            // Everything after the first base64 transfer-encoding header has its whitespace
            // stripped and is decoded as one block. The text before that header is kept as it is.
            return w.Substring(0, p) + Encoding.UTF8.GetString(Convert.FromBase64String(Regex.Replace(w.Substring(p + b64.Length), @"\s", "")));
        }

        public void Dispose() { nasluch.Stop(); }
    }
}
