/*
 * Builds the About and license dialog by hand and keeps it in step with a MenedzerLicencji. The
 * constructor stores its dependencies, lays out every control from top to bottom using a running y
 * coordinate passed by reference to the helpers, then fills the license labels through
 * OdswiezStan. Reading the printer number runs on a pool thread and hands its result back to the
 * UI thread. Activation checks the pasted code, saves it, recomputes the state and warns when the
 * code names a different printer from the one whose number is known.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace RaportDobowy
{
    /// <summary>
    /// Okno "O programie" + aktywacja licencji. Stan licencji, numer unikatowy drukarki, warunki licencji.
    /// </summary>
    public class OknoOProgramie : Form
    {
        private readonly MenedzerLicencji menedzer;
        /// <summary>
        /// Called at click time rather than once, so a read uses whatever configuration is current
        /// then; a null result cancels the read silently.
        /// </summary>
        private readonly Func<Konfiguracja> biezacaKonfiguracja;
        /// <summary>
        /// Base folder in which Otworz looks for files such as EULA.txt.
        /// </summary>
        private readonly string katalog;
        private Label lblStan, lblNumer;
        private TextBox txtKod;
        private Button btnOdczytaj, btnAktywuj, btnEula;

        public OknoOProgramie(MenedzerLicencji menedzer, Func<Konfiguracja> biezacaKonfiguracja, string katalog)
        {
            this.menedzer = menedzer;
            this.biezacaKonfiguracja = biezacaKonfiguracja;
            this.katalog = katalog;
            // Zbuduj must run first, because OdswiezStan writes into lblStan and lblNumer, which
            // Zbuduj creates.
            Zbuduj();
            OdswiezStan();
        }

        private void Zbuduj()
        {
            Text = "O programie / Licencja";
            Icon = OknoGlowne.IkonaProgramu();
            ClientSize = new Size(520, 492);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9f);

            // Each helper call places its label at this y and then advances it, so the order of
            // the calls below is the top-to-bottom order on screen.
            int y = 15;
            Tytul("Strażnik Raportu Dobowego", ref y, 13, FontStyle.Bold);
            Tekst("by Zespół Przykładowy", ref y, FontStyle.Italic);
            Tekst("Wersja 1.0  ·  Posnet · Elzab · Elzab STX · Novitus", ref y);
            y += 6;
            Tekst("Autor i producent oprogramowania:", ref y);
            Tekst("VALLABEX Jan Przykładowy", ref y, FontStyle.Bold);
            Tekst("NIP: 000-000-00-00", ref y);
            y += 10;

            var linia = new Label { BorderStyle = BorderStyle.Fixed3D };
            linia.SetBounds(15, y, 490, 2); Controls.Add(linia); y += 12;

            Tytul("Licencja", ref y, 10, FontStyle.Bold);
            lblStan = new Label(); lblStan.SetBounds(15, y, 490, 40);
            lblStan.Font = new Font(Font, FontStyle.Bold);
            // lblStan is 40 pixels tall so that a two-line Komunikat fits; y then skips 46 pixels.
            Controls.Add(lblStan); y += 46;

            lblNumer = new Label(); lblNumer.SetBounds(15, y, 340, 22); Controls.Add(lblNumer);
            btnOdczytaj = new Button();
            // The button starts 4 pixels higher than the label, so its 26-pixel box ends at the
            // same bottom edge as the 22-pixel label row.
            btnOdczytaj.Text = "Odczytaj z drukarki"; btnOdczytaj.SetBounds(360, y - 4, 145, 26);
            btnOdczytaj.Click += OdczytajNumerKlik; Controls.Add(btnOdczytaj);
            y += 34;

            Tekst("Kod licencji (otrzymany od sprzedawcy) - wklej poniżej i kliknij Aktywuj:", ref y);
            txtKod = new TextBox();
            txtKod.Multiline = true; txtKod.ScrollBars = ScrollBars.Vertical;
            txtKod.Font = new Font("Consolas", 8.5f);
            txtKod.SetBounds(15, y, 490, 90); Controls.Add(txtKod);
            y += 98;
            btnAktywuj = new Button();
            btnAktywuj.Text = "Aktywuj licencję"; btnAktywuj.SetBounds(15, y, 160, 30);
            btnAktywuj.Click += AktywujKlik; Controls.Add(btnAktywuj);
            btnEula = new Button();
            btnEula.Text = "Warunki licencji (EULA)"; btnEula.SetBounds(185, y, 170, 30);
            // The EULA path is resolved against katalog when the button is clicked, not when the
            // dialog is built.
            btnEula.Click += (s, e) => Otworz("EULA.txt"); Controls.Add(btnEula);
            var btnZamknij = new Button();
            btnZamknij.Text = "Zamknij"; btnZamknij.SetBounds(425, y, 80, 30);
            btnZamknij.Click += (s, e) => Close(); Controls.Add(btnZamknij);
            y += 42;

            var podpowiedz = new Label();
            podpowiedz.SetBounds(15, y, 490, 34); podpowiedz.ForeColor = Color.DimGray;
            podpowiedz.Text = "Numer unikatowy to indywidualny numer drukarki. Podaj go sprzedawcy przy zakupie licencji.";
            Controls.Add(podpowiedz);
        }

        private void Tytul(string t, ref int y, float rozmiar, FontStyle styl)
        {
            var l = new Label();
            l.Text = t; l.AutoSize = true;
            l.Location = new Point(15, y);
            l.Font = new Font("Segoe UI", rozmiar, styl);
            Controls.Add(l);
            // The gap grows with the font size: a 13-point title moves y by 28 (28.6 truncated),
            // and a 10-point title moves it by 22.
            y += (int)(rozmiar * 2.2);
        }

        private void Tekst(string t, ref int y) { Tekst(t, ref y, FontStyle.Regular); }

        private void Tekst(string t, ref int y, FontStyle styl)
        {
            var l = new Label();
            l.Text = t; l.AutoSize = true;
            l.Location = new Point(15, y);
            // Takes the form's 9-point Segoe UI and changes only the style; every plain text line
            // then advances y by 20 pixels.
            l.Font = new Font(Font, styl);
            Controls.Add(l);
            y += 20;
        }

        private void OdswiezStan()
        {
            // Recomputes before reading Stan and Komunikat, so the labels reflect any code saved
            // or number read since the last refresh.
            menedzer.Przelicz();
            switch (menedzer.Stan)
            {
                case StanLicencji.Pelna: lblStan.ForeColor = Color.Green; break;
                case StanLicencji.Demo: lblStan.ForeColor = Color.DarkGoldenrod; break;
                // Any state other than full or demo is shown in red.
                default: lblStan.ForeColor = Color.Firebrick; break;
            }
            lblStan.Text = menedzer.Komunikat;
            string nr = menedzer.ZnanyNumerDrukarki();
            // A null or empty number shows a placeholder instead.
            lblNumer.Text = "Numer unikatowy drukarki: " + (string.IsNullOrEmpty(nr) ? "(nieodczytany)" : nr);
        }

        private void OdczytajNumerKlik(object sender, EventArgs e)
        {
            var k = biezacaKonfiguracja();
            if (k == null) return;
            // The button is disabled while the read runs, so a second click cannot start another
            // read; the BeginInvoke callback re-enables it.
            btnOdczytaj.Enabled = false; btnOdczytaj.Text = "Odczytuję...";
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string nr = null;
                // Any exception from the read leaves nr null, which later shows the "could not
                // read" message instead of ending the worker thread.
                try { nr = Harmonogram.OdczytajNumer(k); } catch { }
                // Controls may only be touched on the thread that created them, so the result is
                // marshalled back with BeginInvoke. If the window was closed meanwhile, it has no
                // handle and the result is dropped.
                try { BeginInvoke(new Action(() =>
                {
                    btnOdczytaj.Enabled = true; btnOdczytaj.Text = "Odczytaj z drukarki";
                    // Refreshed before any message is shown, so lblNumer displays the number the
                    // manager now knows, or the placeholder.
                    OdswiezStan();
                    if (string.IsNullOrEmpty(nr))
                    {
                        MessageBox.Show(this,
                            "Nie udało się odczytać numeru unikatowego.\n\n" +
                            "Sprawdź połączenie (przycisk Test połączenia w głównym oknie). Dla protokołów Posnet/Elzab odczyt numeru zależy od modelu - surową odpowiedź drukarki widać w dzienniku w głównym oknie.",
                            "Odczyt numeru", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    try { Clipboard.SetText(nr); } catch { }
                    MessageBox.Show(this,
                        "Odczytany numer unikatowy: " + nr + "\n\n" +
                        "Numer skopiowano do schowka. Przy zakupie licencji podaj sprzedawcy DOKŁADNIE tę wartość (może różnić się od numeru z wydruku - do licencji liczy się to, co odczytuje program).",
                        "Numer unikatowy", MessageBoxButtons.OK, MessageBoxIcon.Information);
                })); }
                catch (InvalidOperationException) { }
            });
        }

        private void AktywujKlik(object sender, EventArgs e)
        {
            // Whitespace picked up when pasting is trimmed before both the empty check and the
            // validation.
            string kod = txtKod.Text.Trim();
            if (kod.Length == 0) { MessageBox.Show(this, "Wklej kod licencji.", "Licencja", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            try
            {
                // SprawdzKod runs first, so a code that makes it throw is never saved. An
                // exception from any step skips the remaining steps and its message is shown in
                // the catch.
                var lic = menedzer.SprawdzKod(kod);
                menedzer.ZapiszKod(kod);
                menedzer.Przelicz();
                OdswiezStan();
                Log.Info("Aktywowano licencję dla: " + lic.Nazwa + (lic.NumerUnikatowy == "*" ? "" : " (nr " + lic.NumerUnikatowy + ")"));
                string ost = "";
                string zn = menedzer.ZnanyNumerDrukarki();
                // A license for "*" is not tied to a number, and without a known printer number
                // there is nothing to compare. Otherwise both numbers are normalised first, so
                // differences that Normalizuj removes do not trigger the warning.
                if (lic.NumerUnikatowy != "*" && zn != null && MenedzerLicencji.Normalizuj(lic.NumerUnikatowy) != MenedzerLicencji.Normalizuj(zn))
                    ost = "\n\nUWAGA: licencja jest na numer " + lic.NumerUnikatowy + ", a podłączona drukarka ma numer " + zn + ". Automat będzie zablokowany.";
                MessageBox.Show(this, "Licencja poprawna i zapisana." + ost, "Licencja", MessageBoxButtons.OK,
                    ost == "" ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Nie udało się aktywować licencji:\n\n" + ex.Message, "Licencja", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void Otworz(string nazwaPliku)
        {
            try
            {
                string sciezka = Path.Combine(katalog, nazwaPliku);
                // A missing file produces an informational message rather than reaching
                // Process.Start.
                if (!File.Exists(sciezka)) { MessageBox.Show(this, "Brak pliku " + nazwaPliku + ".", "Plik", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                System.Diagnostics.Process.Start(sciezka);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

    }
}
