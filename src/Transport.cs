/*
 * Abstracts the byte link to a printer so that the protocol classes can send frames and read
 * replies the same way over a serial port or TCP. Subclasses supply opening, flushing, writing and
 * single-byte reads with a timeout, and the base class builds on CzytajBajt to read up to a
 * terminator under an overall deadline. Otworz must run before any other call, and the protocol
 * methods shown never call it themselves.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.Sockets;

namespace RaportDobowy
{
    /// <summary>Połączenie z drukarką fiskalną - lokalne (COM) lub sieciowe (LAN/TCP).</summary>
    public abstract class Transport : IDisposable
    {
        public abstract void Otworz();
        public abstract void Wyczysc();
        public abstract void Wyslij(byte[] dane);
        /// <summary>Odczytuje jeden bajt lub -1 gdy brak danych w czasie timeoutMs.</summary>
        public abstract int CzytajBajt(int timeoutMs);
        public abstract void Dispose();

        public static Transport Utworz(Konfiguracja k)
        {
            // Only the exact value "LAN" selects TCP; anything else falls back to the serial port.
            if (k.Polaczenie == "LAN")
                return new TransportTcp(k.AdresIp, k.PortTcp);
            return new TransportCom(k);
        }

        /// <summary>Czyta do wystąpienia jednego z zakończeń lub przerywa po upływie limitu.</summary>
        public byte[] CzytajDoDowolnego(byte[][] konce, DateTime limit)
        {
            var bufor = new List<byte>();
            while (true)
            {
                // Each read waits at most one second or the time left, so the deadline is checked
                // at least once a second; silence just loops until a TimeoutException ends the
                // wait.
                int pozostaloMs = (int)(limit - DateTime.Now).TotalMilliseconds;
                if (pozostaloMs <= 0)
                    throw new TimeoutException("Drukarka nie odpowiedziała w wyznaczonym czasie.");
                int bajt = CzytajBajt(Math.Min(pozostaloMs, 1000));
                if (bajt < 0) continue;
                bufor.Add((byte)bajt);
                // Every terminator is tested after each byte, so reading stops at the first one
                // completed, and the returned bytes include it.
                foreach (byte[] koniec in konce)
                    if (KonczySie(bufor, koniec)) return bufor.ToArray();
            }
        }

        /// <summary>Czyta do wystąpienia podanego zakończenia lub przerywa po upływie limitu.</summary>
        public byte[] CzytajDo(byte[] koniec, DateTime limit)
        {
            var bufor = new List<byte>();
            while (true)
            {
                int pozostaloMs = (int)(limit - DateTime.Now).TotalMilliseconds;
                if (pozostaloMs <= 0)
                    throw new TimeoutException("Drukarka nie odpowiedziała w wyznaczonym czasie.");
                int bajt = CzytajBajt(Math.Min(pozostaloMs, 1000));
                if (bajt < 0) continue;
                bufor.Add((byte)bajt);
                if (KonczySie(bufor, koniec)) break;
            }
            return bufor.ToArray();
        }

        /// <summary>
        /// True when the buffer's last bytes equal koniec; e.g. ESC \ is compared with the final
        /// two bytes.
        /// </summary>
        private static bool KonczySie(List<byte> bufor, byte[] koniec)
        {
            if (bufor.Count < koniec.Length) return false;
            for (int i = 0; i < koniec.Length; i++)
                if (bufor[bufor.Count - koniec.Length + i] != koniec[i]) return false;
            return true;
        }
    }

    /// <summary>Połączenie szeregowe (COM).</summary>
    public class TransportCom : Transport
    {
        private readonly SerialPort port;

        public TransportCom(Konfiguracja k)
        {
            Parity par = Parity.None;
            // Any other parity text, including an empty one, leaves no parity; frames always use 8
            // data bits and one stop bit.
            if (k.Parzystosc == "PARZYSTA") par = Parity.Even;
            else if (k.Parzystosc == "NIEPARZYSTA") par = Parity.Odd;

            port = new SerialPort(k.PortCom.Trim().ToUpperInvariant(), k.Predkosc, par, 8, StopBits.One);
            if (k.KontrolaPrzeplywu == "RTS") port.Handshake = Handshake.RequestToSend;
            else if (k.KontrolaPrzeplywu == "XONXOFF") port.Handshake = Handshake.XOnXOff;
            else port.Handshake = Handshake.None;
            port.DtrEnable = true; // drukarki fiskalne pracują pod DTR
            // RTS is raised by hand only when the RTS handshake is off, because SerialPort refuses
            // RtsEnable while the handshake drives that line.
            if (port.Handshake != Handshake.RequestToSend)
                port.RtsEnable = true;
            port.WriteTimeout = 5000;
        }

        public override void Otworz() { port.Open(); }

        public override void Wyczysc() { port.DiscardInBuffer(); }

        public override void Wyslij(byte[] dane) { port.Write(dane, 0, dane.Length); }

        public override int CzytajBajt(int timeoutMs)
        {
            // The timeout is at least 1 ms, and a read timeout becomes -1 instead of an exception.
            port.ReadTimeout = Math.Max(1, timeoutMs);
            try { return port.ReadByte(); }
            catch (TimeoutException) { return -1; }
        }

        public override void Dispose()
        {
            try
            {
                // Errors on close are swallowed so that the port is still disposed.
                if (port.IsOpen) port.Close();
            }
            catch { }
            port.Dispose();
        }
    }

    /// <summary>Połączenie sieciowe (LAN/TCP).</summary>
    public class TransportTcp : Transport
    {
        private readonly string adres;
        private readonly int portTcp;
        private TcpClient klient;
        private NetworkStream strumien;

        public TransportTcp(string adres, int port)
        {
            this.adres = adres.Trim();
            this.portTcp = port;
        }

        public override void Otworz()
        {
            klient = new TcpClient();
            IAsyncResult wynik = klient.BeginConnect(adres, portTcp, null, null);
            // The connection attempt waits up to 10 s; when time runs out the client is closed and
            // a TimeoutException thrown, while EndConnect rethrows any connection error.
            if (!wynik.AsyncWaitHandle.WaitOne(10000))
            {
                klient.Close();
                throw new TimeoutException("Nie można połączyć się z " + adres + ":" + portTcp);
            }
            klient.EndConnect(wynik);
            strumien = klient.GetStream();
            strumien.WriteTimeout = 5000;
        }

        /// <summary>
        /// Drains only bytes already received; data still in transit is not discarded.
        /// </summary>
        public override void Wyczysc()
        {
            while (strumien.DataAvailable) strumien.ReadByte();
        }

        public override void Wyslij(byte[] dane) { strumien.Write(dane, 0, dane.Length); }

        public override int CzytajBajt(int timeoutMs)
        {
            // Poll takes microseconds, hence the factor 1000; a readable socket with no data means
            // the peer closed, which ReadByte reports as -1 and which becomes an IOException.
            if (!strumien.DataAvailable && !klient.Client.Poll(Math.Max(1, timeoutMs) * 1000, SelectMode.SelectRead))
                return -1;
            int bajt = strumien.ReadByte();
            if (bajt < 0) throw new System.IO.IOException("Drukarka zamknęła połączenie.");
            return bajt;
        }

        public override void Dispose()
        {
            // The null checks allow disposing before Otworz ran, and close errors are ignored.
            try { if (strumien != null) strumien.Close(); } catch { }
            try { if (klient != null) klient.Close(); } catch { }
        }
    }
}
