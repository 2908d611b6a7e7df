/*
 * Creates RSA key pairs as XML, signs data with SHA-256 and checks such signatures. KluczPubliczny
 * finds the checking key: the constant in the code first, then a text file in the program
 * directory.
 */
using System;
using System.Security.Cryptography;

namespace RaportDobowy
{
    /// <summary>
    /// Podpis RSA (SHA-256) kodów licencji.
    /// </summary>
    public static class Rsa
    {
        public static void UtworzPareKluczy(out string prywatnyXml, out string publicznyXml)
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                // The key is not saved in a machine key container.
                rsa.PersistKeyInCsp = false;
                prywatnyXml = rsa.ToXmlString(true);
                publicznyXml = rsa.ToXmlString(false);
            }
        }

        /// <summary>Podpis PKCS#1 v1.5 / SHA-256</summary>
        public static byte[] Podpisz(byte[] dane, string kluczXml)
        {
            using (var rsa = ZPrzewaga(kluczXml))
                return rsa.SignData(dane, "SHA256");
        }

        public static bool Sprawdz(byte[] dane, byte[] podpis, string kluczXml)
        {
            try
            {
                using (var rsa = ZPrzewaga(kluczXml))
                    return rsa.VerifyData(dane, "SHA256", podpis);
            }
            catch
            {
                // Any exception, such as bad key XML or a malformed signature, is reported as an
                // invalid signature instead of being thrown.
                return false;
            }
        }

        private static RSACryptoServiceProvider ZPrzewaga(string kluczXml)
        {
            RSACryptoServiceProvider rsa;
            try
            {
                // First tries a provider built with these parameters and falls back to the default
                // one if that fails; either way the key itself always comes from the XML.
                rsa = new RSACryptoServiceProvider(new CspParameters(24));
                rsa.PersistKeyInCsp = false;
            }
            catch
            {
                rsa = new RSACryptoServiceProvider();
            }
            rsa.FromXmlString(kluczXml);
            return rsa;
        }
    }

    /// <summary>Klucz publiczny wbudowany w aplikację (do weryfikacji licencji).</summary>
    public static class KluczPubliczny
    {
        public const string Wbudowany = "WKLEJ_TUTAJ_KLUCZ_PUBLICZNY";

        /// <summary>
        /// Klucz publiczny używany do weryfikacji licencji.
        /// 
        /// Kolejność szukania:
        ///   1. wbudowany w program
        ///   2. plik klucz_publiczny.txt w podanym katalogu
        /// </summary>
        public static string Pobierz(string katalog)
        {
            // 1. Klucz wbudowany w program.
            if (!string.IsNullOrEmpty(Wbudowany) && Wbudowany.StartsWith("<RSAKeyValue")) return Wbudowany;

            // 2. Plik w katalogu programu.
            string plik = System.IO.Path.Combine(katalog, "klucz_publiczny.txt");
            if (System.IO.File.Exists(plik))
            {
                string s = System.IO.File.ReadAllText(plik).Trim();
                if (s.StartsWith("<RSAKeyValue")) return s;
            }
            return null;
        }
    }
}
