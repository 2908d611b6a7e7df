/*
 * Sends plain-text e-mail notices over SMTP using settings from Konfiguracja: one reports a daily
 * report that failed to print on a given date, and the other is a test message. Both public
 * methods build a subject and body and pass them to Wyslij. Wyslij reports failure as a returned
 * message instead of throwing, and returns null only after Send completes without error.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace RaportDobowy
{
    public static class Powiadomienia
    {
        /// <summary>Wysyła e-mail o nieudanym drukowaniu. Zwraca null gdy OK, w przeciwnym razie komunikat błędu.</summary>
        public static string WyslijBladRaportu(Konfiguracja k, DateTime data)
        {
            string temat = "RAPORT DOBOWY NIE ZOSTAŁ WYDRUKOWANY - " + data.ToString("yyyy-MM-dd");
            string tresc = "Program \"Raport dobowy\" nie zdołał wydrukować fiskalnego raportu dobowego.\r\n\r\n"
                         + "Data: " + data.ToString("yyyy-MM-dd") + "\r\n"
                         + "Drukarka: " + k.OpisPolaczenia() + "\r\n"
                         + "Komputer: " + Environment.MachineName + "\r\n\r\n"
                         + "WYKONAJ RAPORT DOBOWY RĘCZNIE (z menu drukarki lub przyciskiem w programie).\r\n"
                         + "Szczegóły w pliku raport.log.\r\n";
            return Wyslij(k, temat, tresc);
        }

        public static string WyslijTestowy(Konfiguracja k)
        {
            return Wyslij(k, "Test powiadomień - Raport dobowy",
                "To jest testowa wiadomość z programu \"Raport dobowy\".\r\nJeśli ją otrzymałeś, powiadomienia e-mail działają.\r\nKomputer: " + Environment.MachineName + "\r\n");
        }

        private static string Wyslij(Konfiguracja k, string temat, string tresc)
        {
            // The host, sender and recipient are all required; if any of them is missing, a
            // message is returned without attempting a connection.
            if (string.IsNullOrEmpty(k.SmtpHost) || string.IsNullOrEmpty(k.EmailOd) || string.IsNullOrEmpty(k.EmailDo))
                return "Nieuzupełnione ustawienia e-mail (serwer, nadawca, odbiorca).";
            try
            {
                using (var msg = new MailMessage())
                {
                    msg.From = new MailAddress(k.EmailOd);
                    // Several recipients may be separated by commas, semicolons or spaces. Empty
                    // pieces are skipped, so a list written as "a; b" yields two entries.
                    foreach (string odb in k.EmailDo.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                        msg.To.Add(odb.Trim());
                    msg.Subject = temat;
                    msg.Body = tresc;
                    msg.BodyEncoding = Encoding.UTF8;
                    msg.SubjectEncoding = Encoding.UTF8;
                    using (var smtp = new SmtpClient(k.SmtpHost, k.SmtpPort))
                    {
                        smtp.EnableSsl = k.SmtpSsl;
                        // Set to 30000 ms, so an unresponsive server makes Send fail after 30
                        // seconds.
                        smtp.Timeout = 30000;
                        // Credentials are set only when a login is configured; otherwise the
                        // client is told to send no default credentials.
                        if (!string.IsNullOrEmpty(k.SmtpLogin))
                            smtp.Credentials = new NetworkCredential(k.SmtpLogin, k.SmtpHaslo);
                        else
                            smtp.UseDefaultCredentials = false;
                        smtp.Send(msg);
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                // The inner exception's message, when present, is appended in parentheses so the
                // caller sees both levels.
                return ex.Message + (ex.InnerException != null ? " (" + ex.InnerException.Message + ")" : "");
            }
        }
    }
}
