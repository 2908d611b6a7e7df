/*
 * Holds the CP1250 encoding used for all printer frame text, and a helper that turns raw frame
 * bytes into a string fit for the log.
 */
using System.Text;

namespace RaportDobowy
{
    public static class Tekst
    {
        /// <summary>Polski Windows (CP1250) - kodowanie tekstu ramek drukarek fiskalnych.</summary>
        public static readonly Encoding Cp1250 = Encoding.GetEncoding(1250);

        /// <summary>Początek i koniec ramki (pokazywane przez Czytelnie jako [STX] i [ETX]).</summary>
        public const byte STX = 0x02, ETX = 0x03;

        /// <summary>Rozwija sterujące bajty na czytelne nawiasy, np. [ESC].</summary>
        public static string Czytelnie(byte[] dane)
        {
            var sb = new StringBuilder();
            string tekst = Cp1250.GetString(dane);
            // Bytes are decoded as CP1250 first, so each character stands for one byte. Known
            // control codes get names, LF becomes a space and CR is dropped, and any other code
            // below 0x20 shows as two hex digits, e.g. FS (0x1C) as "[1C]".
            for (int i = 0; i < tekst.Length; i++)
            {
                char c = tekst[i];
                switch ((int)c)
                {
                    case 0x02: sb.Append("[STX]"); break;
                    case 0x03: sb.Append("[ETX]"); break;
                    case 0x06: sb.Append("[ACK]"); break;
                    case 0x09: sb.Append("[TAB]"); break;
                    case 0x0A: sb.Append(' '); break;
                    case 0x0D: break;
                    case 0x15: sb.Append("[NAK]"); break;
                    case 0x1B: sb.Append("[ESC]"); break;
                    default:
                        if (c < 0x20) sb.Append("[" + ((int)c).ToString("X2") + "]");
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
