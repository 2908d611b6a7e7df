using System;
using System.Threading;
using System.Windows.Forms;

namespace RaportDobowy
{
    public static class Program
    {
        public const string Wersja = "1.0";

        [STAThread]
        public static void Main(string[] args)
        {
            // --diagnostyka "polecenie": surowe polecenie do drukarki, odpowiedź w okienku. Przed
            // mutexem, więc działa także obok programu pracującego w zasobniku.
            if (args.Length > 1 && args[0].ToLowerInvariant() == "--diagnostyka")
            {
                Konfiguracja konfigDiag = Konfiguracja.Wczytaj(AppDomain.CurrentDomain.BaseDirectory);
                Log.Plik = konfigDiag.PlikLogu;
                MessageBox.Show(Harmonogram.DiagnostykaRaw(konfigDiag, args[1]), "Diagnostyka");
                return;
            }
            bool jestPierwszy;
            // A named, initially owned mutex allows one running copy per session. The using holds
            // it until the message loop ends.
            using (var mutex = new Mutex(true, "RaportDobowyFiskalny_JednaKopia", out jestPierwszy))
            {
                if (!jestPierwszy)
                {
                    MessageBox.Show("Program jest już uruchomiony - jego ikona jest przy zegarze systemowym.",
                        "Strażnik Raportu Dobowego", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                string katalog = AppDomain.CurrentDomain.BaseDirectory;
                Konfiguracja konfig = Konfiguracja.Wczytaj(katalog);
                Log.Plik = konfig.PlikLogu;
                Log.Info("Start programu. " + konfig.OpisPolaczenia() + ", godzina raportu " + konfig.GodzinaRaportu.ToString(@"hh\:mm"));
                MenedzerLicencji menedzer = new MenedzerLicencji(katalog);
                menedzer.Przelicz();
                Log.Info("Licencja: " + menedzer.Komunikat);
                // Set before the scheduler is built and started, so Harmonogram has the manager
                // from its first run.
                Harmonogram.Licencje = menedzer;
                Harmonogram harmonogram = new Harmonogram(konfig);
                OknoGlowne okno = new OknoGlowne(konfig, harmonogram, menedzer);
                // Reading Handle creates the window handle without showing the form, so it can
                // receive BeginInvoke calls, the log lines of the scheduler's first run included.
                var uch = okno.Handle;
                harmonogram.Start();

                // Only the first argument is checked, case-insensitively.
                bool doZasobnika = args.Length > 0 && args[0].ToLowerInvariant() == "--ukryty";
                if (doZasobnika)
                {
                    // Run() without a form then keeps the loop alive.
                    Application.Run();
                }
                else
                {
                    Application.Run(okno);
                }
            }
        }
    }
}
