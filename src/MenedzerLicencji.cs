/*
 * Works out whether the program runs under a verified license, an active demo period or an expired
 * demo, and also provides a dialog for the SMTP settings. Przelicz reads the saved license code
 * and the public key and verifies the code with Licencja.ZKodu. It then checks the license's
 * expiry date and the remembered printer number. Without a code it falls back to a demo count
 * based on the earlier of two first-run dates, one in a hidden file and one in the current user's
 * registry. Other code reads the public fields after calling Przelicz. OknoEmail edits a copy of
 * the configuration and returns it in Wynik after saving.
 */
using System;
using System.Globalization;
using System.IO;
using Microsoft.Win32;

namespace RaportDobowy
{
    /// Menedżer licencji i okresu demonstracyjnego.
    public class MenedzerLicencji
    {
        public const int DniDemo = 7;                                  // okres demonstracyjny w dniach
        private const string KluczRej = @"Software\VALLABEX\RaportDobowy";

        /// <summary>
        /// Stan, Komunikat, Licencja and AutomatDozwolony are set on every path through Przelicz,
        /// so read them only after calling it.
        /// </summary>
        public StanLicencji Stan;
        /// <summary>
        /// Updated only on the demo and missing-key paths; the license paths leave the previous
        /// value in place.
        /// </summary>
        public int DniDemoPozostalo;
        public bool AutomatDozwolony;                                  // czy zaplanowany raport może się sam wydrukować
        public Licencja Licencja;                                      // null, gdy jej nie ma
        public string Komunikat = "";

        private readonly string katalog;

        public MenedzerLicencji(string katalog) { this.katalog = katalog; }

        private string PlikLicencji { get { return Path.Combine(katalog, "licencja.lic"); } }
        private string PlikDemo { get { return Path.Combine(katalog, "demo.dat"); } }

        /// Prosty plik z numerem unikatowym drukarki.
        private string PlikNumeru { get { return Path.Combine(katalog, "drukarka.dat"); } }

        /// <summary>Zapamiętuje numer unikatowy ostatnio używanej drukarki.</summary>
        public void ZapamietajNumerDrukarki(string numer)
        {
            // A null or empty number is ignored, so the last saved number is kept.
            if (string.IsNullOrEmpty(numer)) return;
            // Stored trimmed and upper-cased; a failed write is swallowed, and the number then
            // simply stays unknown.
            try { File.WriteAllText(PlikNumeru, numer.Trim().ToUpperInvariant()); } catch { }
        }

        /// <summary>Zwraca zapamiętany numer drukarki.</summary>
        public string ZnanyNumerDrukarki()
        {
            // Null means the file is missing or unreadable, and Przelicz then accepts any license
            // number.
            try { return File.Exists(PlikNumeru) ? File.ReadAllText(PlikNumeru).Trim().ToUpperInvariant() : null; }
            catch { return null; }
        }

        /// Numer liczy się porównaniem bez wielkości liter i spacji - LPT1 == lpt1.
        public static string Normalizuj(string numer)
        {
            // Inner spaces are removed too, so " lpt 1 " becomes "LPT1".
            return (numer ?? "").ToUpperInvariant().Replace(" ", "").Trim();
        }

        public bool MaKluczPubliczny() { return KluczPubliczny.Pobierz(katalog) != null; }

        /// Sprawdza kod WPISANY PRZEZ UŻYTKOWNIKA.
        public Licencja SprawdzKod(string kod)
        {
            // Unlike Przelicz, this throws when the key is missing; exceptions from ZKodu also
            // reach the caller. It neither saves the code nor changes Stan, so the caller still
            // has to call ZapiszKod and then Przelicz.
            string klucz = KluczPubliczny.Pobierz(katalog);
            if (klucz == null)
                throw new Exception("Brak pliku klucz_publiczny.txt obok programu - nie można sprawdzić licencji.");
            return Licencja.ZKodu(kod, klucz);
        }

        /// Zapisuje kod licencji obok programu (licencja.lic).
        public void ZapiszKod(string kod) { File.WriteAllText(PlikLicencji, kod.Trim()); }

        public string WczytajKod()
        {
            // Returns the raw text, untrimmed; null when the file is missing or cannot be read.
            try { return File.Exists(PlikLicencji) ? File.ReadAllText(PlikLicencji) : null; }
            catch { return null; }
        }

        /// Przelicza stan licencji.
        public void Przelicz()
        {
            string pub = KluczPubliczny.Pobierz(katalog);
            string nr = ZnanyNumerDrukarki();
            // Cleared first, so the missing-key path and the exception path leave no license
            // object behind.
            Licencja = null;

            string kod = WczytajKod();
            // Only a missing or empty code leads to the demo branch; any other content takes the
            // license path, even if it fails verification.
            if (!string.IsNullOrEmpty(kod))
            {
                if (pub == null)
                {
                    Stan = StanLicencji.BrakKlucza;
                    Komunikat = "Brak klucza publicznego (klucz_publiczny.txt) - nie można sprawdzić licencji.";
                    DniDemoPozostalo = ObliczDniDemo();
                    // Without a key the code cannot be checked, so the demo count decides whether
                    // automatic printing runs, though Stan stays BrakKlucza.
                    AutomatDozwolony = DniDemoPozostalo > 0;   // bez sprawdzonej licencji obowiązuje okres demonstracyjny
                    return;
                }
                try
                {
                    var l = Licencja.ZKodu(kod, pub);
                    // The comparison is strict, so a license that expires today still counts as
                    // valid today; Licencja is kept so its details can be shown.
                    if (l.DataWaznosci.HasValue && l.DataWaznosci.Value < DateTime.Today)
                    {
                        Stan = StanLicencji.Nieprawidlowa;
                        Komunikat = "Licencja wygasła dnia " + l.DataWaznosci.Value.ToString("yyyy-MM-dd") + ".";
                        AutomatDozwolony = false; Licencja = l;
                        return;
                    }
                    // "*" accepts any printer; an unknown printer number (nr is null) is also
                    // accepted until one has been remembered; otherwise both numbers are compared
                    // after Normalizuj.
                    bool zgodny = l.NumerUnikatowy == "*" || nr == null || Normalizuj(l.NumerUnikatowy) == Normalizuj(nr);
                    if (!zgodny)
                    {
                        Stan = StanLicencji.Nieprawidlowa;
                        Komunikat = "Licencja wystawiona na numer unikatowy " + l.NumerUnikatowy +
                                    ", a podłączona drukarka ma numer " + nr + ".";
                        AutomatDozwolony = false; Licencja = l;
                        return;
                    }
                    Stan = StanLicencji.Pelna;
                    Licencja = l;
                    AutomatDozwolony = true;
                    // The bracketed note shows only for a license tied to one number while no
                    // printer number has been read yet.
                    Komunikat = "Licencja pełna dla: " + l.Nazwa +
                                (l.NumerUnikatowy == "*" ? "" : " (nr " + l.NumerUnikatowy + ")") +
                                (nr == null && l.NumerUnikatowy != "*" ? "  [numer drukarki jeszcze nieodczytany]" : "");
                }
                catch (Exception ex)
                {
                    // Any exception from ZKodu ends here; Licencja stays null because it was
                    // cleared above.
                    Stan = StanLicencji.Nieprawidlowa;
                    Komunikat = "Licencja nieprawidłowa: " + ex.Message;
                    AutomatDozwolony = false;
                }
                // Returning here means a saved code, valid or not, always overrides the demo
                // period, so an invalid code disables automatic printing even while demo days
                // remain.
                return;
            }

            // brak licencji - okres demonstracyjny
            int dni = ObliczDniDemo();
            DniDemoPozostalo = dni;
            // Zero remaining days (demo over or start date in the future) leads to DemoWygaslo.
            if (dni > 0)
            {
                Stan = StanLicencji.Demo;
                AutomatDozwolony = true;
                Komunikat = "Wersja demonstracyjna - pozostało dni: " + dni + ".";
            }
            else
            {
                Stan = StanLicencji.DemoWygaslo;
                AutomatDozwolony = false;
                Komunikat = "Okres demonstracyjny zakończony. Automatyczne drukowanie jest wyłączone " +
                            "(ręczny przycisk raportu nadal działa). Wprowadź licencję, aby włączyć automat.";
            }
        }

        /// Pozostała liczba dni: cofnięcie daty nie wydłuża okresu,
        /// bo bierzemy wcześniejszą z dwóch dat (plik lub rejestr).
        private int ObliczDniDemo()
        {
            DateTime pierwszy = PierwszeUruchomienie();
            // Only calendar days count, because the time of day is dropped. For example, a first
            // run 3 days ago gives uplynelo 3.
            int uplynelo = (DateTime.Today - pierwszy.Date).Days;
            // A first-run date later than today counts as no days left.
            if (uplynelo < 0) return 0;
            // With uplynelo 3 this gives 7 - 3 = 4 days; from day 7 on the result is 0 or less and
            // is clamped to 0.
            int pozostalo = DniDemo - uplynelo;
            return pozostalo < 0 ? 0 : pozostalo;
        }

        private DateTime PierwszeUruchomienie()
        {
            DateTime? p = DataZPliku();
            DateTime? r = DataZRejestru();

            DateTime? najwczesniejsza = null;
            if (p.HasValue) najwczesniejsza = p.Value;
            // The earlier of the two stored dates wins, so a later date written to one store
            // cannot extend the period.
            if (r.HasValue && (!najwczesniejsza.HasValue || r.Value < najwczesniejsza.Value)) najwczesniejsza = r.Value;

            if (!najwczesniejsza.HasValue)
            {
                // On a true first run, both stores get the current time.
                najwczesniejsza = DateTime.Now;
                ZapiszDate(najwczesniejsza.Value);
            }
            else
            {
                // If one store is missing or unreadable, it is rewritten from the other so both
                // hold the same date afterwards.
                if (!p.HasValue) ZapiszPlik(najwczesniejsza.Value);
                if (!r.HasValue) ZapiszRejestr(najwczesniejsza.Value);
            }
            return najwczesniejsza.Value;
        }

        private void ZapiszDate(DateTime d) { ZapiszPlik(d); ZapiszRejestr(d); }

        private DateTime? DataZPliku()
        {
            try
            {
                if (!File.Exists(PlikDemo)) return null;
                DateTime d;
                // Content that does not parse with the invariant culture counts as missing, and
                // PierwszeUruchomienie then rewrites it.
                if (DateTime.TryParse(File.ReadAllText(PlikDemo).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
            }
            catch { }
            return null;
        }
        private void ZapiszPlik(DateTime d)
        {
            // The format matches the invariant TryParse used when reading; write or attribute
            // errors are ignored.
            try { File.WriteAllText(PlikDemo, d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)); File.SetAttributes(PlikDemo, FileAttributes.Hidden); } catch { }
        }

        private DateTime? DataZRejestru()
        {
            try
            {
                // Read-only open in HKEY_CURRENT_USER; k is null when the key does not exist yet.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KluczRej))
                {
                    if (k == null) return null;
                    object v = k.GetValue("Pierwsze");
                    DateTime d;
                    // The value is converted to a string and parsed like the file contents;
                    // anything unparsable counts as missing.
                    if (v != null && DateTime.TryParse(v.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
                }
            }
            catch { }
            return null;
        }
        private void ZapiszRejestr(DateTime d)
        {
            // CreateSubKey opens the key or creates it, so the first write also creates the key.
            try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KluczRej)) k.SetValue("Pierwsze", d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)); } catch { }
        }
    }

    /// <summary>Okno konfiguracji powiadomienia e-mail (SMTP) przy automatycznym raporcie dobowym.</summary>
    public class OknoEmail : System.Windows.Forms.Form
    {
        /// <summary>
        /// Set only after a successful save; it stays null when the dialog is cancelled or closed.
        /// </summary>
        public Konfiguracja Wynik;
        private readonly Konfiguracja konf;

        private System.Windows.Forms.CheckBox chkWlaczony;
        private System.Windows.Forms.CheckBox chkSsl;
        private System.Windows.Forms.TextBox txtHost, txtPort, txtLogin, txtHaslo, txtOd, txtDo;
        private System.Windows.Forms.Button btnTest;

        public OknoEmail(Konfiguracja konf)
        {
            // The dialog works on a copy, so the caller's configuration object is never modified;
            // the saved copy comes back in Wynik.
            this.konf = konf.Kopia();
            Zbuduj();
            // Must follow Zbuduj, because it fills controls created there.
            DoOkna();
        }

        private void Zbuduj()
        {
            Text = "Powiadomienia e-mail";
            Icon = OknoGlowne.IkonaProgramu();
            ClientSize = new System.Drawing.Size(440, 330);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Font = new System.Drawing.Font("Segoe UI", 9);

            chkWlaczony = new System.Windows.Forms.CheckBox();
            chkWlaczony.Text = "Wysyłaj e-mail, gdy raport dobowy się nie wydrukuje";
            chkWlaczony.SetBounds(15, 12, 410, 22);
            Controls.Add(chkWlaczony);

            int y = 46;
            txtHost = Pole("Serwer SMTP:", ref y);
            txtPort = Pole("Port:", ref y, 80);
            chkSsl = new System.Windows.Forms.CheckBox(); chkSsl.Text = "SSL/TLS";
            // Pole has already moved y down by 30, so y - 28 puts the checkbox on the port row.
            // For example, a port row at 76 leaves y at 106 and the checkbox at 78.
            chkSsl.SetBounds(220, y - 28, 100, 22); Controls.Add(chkSsl);
            txtLogin = Pole("Login:", ref y);
            txtHaslo = Pole("Hasło:", ref y); txtHaslo.UseSystemPasswordChar = true;
            txtOd = Pole("Nadawca (od):", ref y);
            txtDo = Pole("Odbiorca (do):", ref y);
            System.Windows.Forms.Label podp = new System.Windows.Forms.Label();
            podp.SetBounds(130, y, 295, 18); podp.ForeColor = System.Drawing.Color.DimGray;
            podp.Text = "Kilku odbiorców oddziel przecinkiem."; Controls.Add(podp);
            y += 26;

            btnTest = new System.Windows.Forms.Button();
            btnTest.Text = "Wyślij testowy e-mail";
            btnTest.SetBounds(15, y, 180, 30);
            btnTest.Click += TestKlik;
            Controls.Add(btnTest);

            System.Windows.Forms.Button ok = new System.Windows.Forms.Button();
            ok.Text = "Zapisz"; ok.SetBounds(255, y, 80, 30);
            ok.Click += ZapiszKlik; Controls.Add(ok);

            System.Windows.Forms.Button anuluj = new System.Windows.Forms.Button();
            anuluj.Text = "Anuluj"; anuluj.SetBounds(345, y, 80, 30);
            anuluj.Click += delegate(object s, EventArgs e) { DialogResult = System.Windows.Forms.DialogResult.Cancel; Close(); };
            Controls.Add(anuluj);
        }

        /// <summary>
        /// Default field width is 295 px, which reaches the same right edge as the label below the
        /// fields.
        /// </summary>
        private System.Windows.Forms.TextBox Pole(string etykieta, ref int y) { return Pole(etykieta, ref y, 295); }
        private System.Windows.Forms.TextBox Pole(string etykieta, ref int y, int szer)
        {
            System.Windows.Forms.Label l = new System.Windows.Forms.Label();
            l.Text = etykieta; l.SetBounds(15, y + 3, 110, 20); Controls.Add(l);
            System.Windows.Forms.TextBox t = new System.Windows.Forms.TextBox();
            t.SetBounds(130, y, szer, 23); Controls.Add(t);
            // Each label and field pair takes a 30 px row; y is passed by reference so the
            // caller's running position advances.
            y += 30;
            return t;
        }

        private void DoOkna()
        {
            chkWlaczony.Checked = konf.EmailWlaczony;
            txtHost.Text = konf.SmtpHost;
            // The port is written with the invariant culture, so no group separator appears in the
            // field.
            txtPort.Text = konf.SmtpPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
            chkSsl.Checked = konf.SmtpSsl;
            txtLogin.Text = konf.SmtpLogin;
            txtHaslo.Text = konf.SmtpHaslo;
            txtOd.Text = konf.EmailOd;
            txtDo.Text = konf.EmailDo;
        }

        private bool ZOkna(Konfiguracja k)
        {
            k.EmailWlaczony = chkWlaczony.Checked;
            k.SmtpHost = txtHost.Text.Trim();
            int port;
            // Ports outside 1–65535 or non-numbers are rejected. The enable flag and host set
            // above stay changed in k even when false is returned.
            if (!int.TryParse(txtPort.Text.Trim(), out port) || port < 1 || port > 65535)
            {
                System.Windows.Forms.MessageBox.Show(this, "Niepoprawny port SMTP.", "Błąd",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return false;
            }
            k.SmtpPort = port;
            k.SmtpSsl = chkSsl.Checked;
            k.SmtpLogin = txtLogin.Text.Trim();
            // The password is not trimmed, because leading or trailing spaces may belong to it.
            k.SmtpHaslo = txtHaslo.Text;
            k.EmailOd = txtOd.Text.Trim();
            k.EmailDo = txtDo.Text.Trim();
            return true;
        }

        private void ZapiszKlik(object sender, EventArgs e)
        {
            // If validation fails, nothing is saved and the dialog stays open.
            if (!ZOkna(konf)) return;
            try { konf.Zapisz(); }
            catch (Exception ex)
            {
                // If saving fails, the error is shown and the dialog stays open with the entered
                // values.
                System.Windows.Forms.MessageBox.Show(this, "Nie udało się zapisać: " + ex.Message, "Błąd",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }
            Wynik = konf;
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }

        /// Wysyłanie w osobnym wątku, żeby okno nie zamarło podczas łączenia z serwerem.
        private void TestKlik(object sender, EventArgs e)
        {
            // The test runs on a throwaway copy, so testing does not change konf before Zapisz.
            Konfiguracja tymcz = konf.Kopia();
            if (!ZOkna(tymcz)) return;

            // The button is disabled to stop overlapping sends; it is re-enabled on the UI thread
            // when the result arrives.
            btnTest.Enabled = false;
            btnTest.Text = "Wysyłam...";
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                // Runs on a thread-pool thread; a null result is treated as success, and any other
                // value is shown as the error text.
                string blad = Powiadomienia.WyslijTestowy(tymcz);
                // The result is passed back through BeginInvoke because the controls may only be
                // changed on the UI thread. If the dialog was closed meanwhile, it has no handle
                // and the result is dropped.
                try { this.BeginInvoke(new System.Action(delegate
                {
                    btnTest.Enabled = true;
                    btnTest.Text = "Wyślij testowy e-mail";
                    if (blad == null)
                        System.Windows.Forms.MessageBox.Show(this, "Wysłano testowy e-mail. Sprawdź skrzynkę odbiorcy.",
                            "E-mail", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    else
                        System.Windows.Forms.MessageBox.Show(this, "Nie udało się wysłać:\n\n" + blad + "\n\nSprawdź serwer, port, SSL, login i hasło.",
                            "Błąd e-mail", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                })); }
                catch (System.InvalidOperationException) { }
            });
        }
    }
}
