/*
 * Main settings window for the daily report scheduler. It loads a `Konfiguracja` into the
 * controls, validates and writes it back, and passes saved settings to the `Harmonogram`. Test and
 * print-now calls run off the UI thread. The window mirrors `Log` entries, shows the last and next
 * report and the licence state, and toggles a per-user Windows autostart entry. Closing with the
 * window's X only hides it to the tray icon, so the scheduler keeps running; just the tray menu's
 * exit ends the program.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RaportDobowy
{
    public class OknoGlowne : Form
    {
        /// <summary>
        /// Registry path under HKCU whose values Windows launches at user logon; `NazwaAutostartu`
        /// is the value name this program owns there.
        /// </summary>
        private const string KluczAutostartu = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string NazwaAutostartu = "RaportDobowyFiskalny";
        /// <summary>
        /// Stored protocol codes, indexed exactly like the items of `cmbProtokol`; for example,
        /// selecting index 2 maps to the third code, so both lists must keep the same order and
        /// length.
        /// </summary>
        private static readonly string[] KodyProtokolu = { "POSNET", "ELZAB", "ELZABSTX", "NOVITUS", "NOVITUSSTARY" };

        /// <summary>
        /// Last applied settings, used by the status line and as the base for the next edit; it is
        /// replaced after a successful save or an accepted e-mail dialog.
        /// </summary>
        private Konfiguracja konf;
        private readonly Harmonogram harmonogram;
        private readonly MenedzerLicencji menedzer;
        /// <summary>
        /// Set only by `Zakoncz`, so `OnFormClosing` lets a real shutdown through instead of hiding
        /// the window.
        /// </summary>
        private bool zamykanie;
        /// <summary>
        /// Ensures the "still running in background" balloon appears only on the first hide in a
        /// session.
        /// </summary>
        private bool pokazanoDymek;
        /// <summary>
        /// True while `WczytajDoOkna` fills the controls, so `ZmianaProtokolu` does not overwrite
        /// the loaded parity and port with protocol defaults.
        /// </summary>
        private bool wczytywanie;

        // kontrolki
        private ComboBox cmbProtokol;
        private RadioButton rbCom, rbLan;
        private TextBox txtCom, txtIp, txtPortTcp;
        private ComboBox cmbPredkosc, cmbParzystosc, cmbPrzeplyw;
        private Label lblCom, lblPredkosc, lblParzystosc, lblPrzeplyw, lblIp, lblPortTcp;
        private DateTimePicker dtpGodzina;
        private CheckBox chkAuto, chkAutostart;
        /// <summary>
        /// Index 0 is Monday through index 6 Sunday; both load and save convert with (i + 1) % 7 to
        /// `DayOfWeek`.
        /// </summary>
        private CheckBox[] chkDni;
        private Button btnZapisz, btnTest, btnTeraz, btnOProgramie, btnEmail;
        private Label lblStatus;
        private Label lblLicencja;
        private TextBox txtLog;
        private NotifyIcon ikona;
        private System.Windows.Forms.Timer zegar;

        /// <summary>
        /// Order matters: controls must exist before `WczytajDoOkna` fills them, and
        /// `OdswiezStatus` needs `lblStatus`, `ikona` and `lblLicencja` to be built.
        /// </summary>
        public OknoGlowne(Konfiguracja konf, Harmonogram harmonogram, MenedzerLicencji menedzer)
        {
            this.konf = konf;
            this.harmonogram = harmonogram;
            this.menedzer = menedzer;
            ZbudujOkno();
            WczytajDoOkna(konf);
            // po odczycie numeru drukarki z raportu: zapis, przeliczenie licencji, odświeżenie statusu
            Harmonogram.PoOdczycieNumeru = delegate(string nu)
            {
                // The callback may run on a non-UI thread, so only the label refresh is marshalled
                // with `BeginInvoke`; before the window handle exists that refresh is skipped and
                // the next timer tick catches up.
                menedzer.ZapamietajNumerDrukarki(nu);
                menedzer.Przelicz();
                if (IsHandleCreated) BeginInvoke(new Action(this.OdswiezStatus));
            };

            // wypełnij okno dziennikiem zapisanym na dysku (np. z dni pracy w tle)
            try
            {
                // Any read failure (missing, locked or unreadable log) is swallowed so the window
                // still opens with an empty log box.
                if (File.Exists(konf.PlikLogu))
                {
                    string[] ostatnie = File.ReadAllLines(konf.PlikLogu);
                    int start = Math.Max(0, ostatnie.Length - 40);
                    for (int i = start; i < ostatnie.Length; i++)
                        txtLog.AppendText(ostatnie[i] + Environment.NewLine);
                }
            }
            catch { }

            // Subscribed after preloading so a new entry isn't shown twice; removed again in
            // `OnFormClosing` on a real close.
            Log.NowyWpis += DopiszDoLogu;
            // `StanZmieniony` may be raised from a scheduler thread, hence `BeginInvoke`, which
            // requires a created handle.
            harmonogram.StanZmieniony += delegate { if (IsHandleCreated) BeginInvoke(new Action(OdswiezStatus)); };
            OdswiezStatus();
        }

        /// <summary>
        /// Fixed pixel layout: all positions are absolute inside a non-resizable 600×636 client
        /// area, so moving a control means adjusting its neighbours by hand.
        /// </summary>
        private void ZbudujOkno()
        {
            Text = "Strażnik Raportu Dobowego";
            ClientSize = new Size(600, 636);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9F);
            Icon = IkonaProgramu();

            // ---- protokół ----
            GroupBox gProtokol = Grupa("Protokół drukarki", 10, 60);
            Etykieta(gProtokol, "Protokół:", 15, 27);
            cmbProtokol = new ComboBox();
            cmbProtokol.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbProtokol.SetBounds(80, 24, 220, 23);
            // Item order must match `KodyProtokolu`; the selected index is the only link between
            // the two.
            cmbProtokol.Items.AddRange(new object[] { "Posnet", "Elzab (klasyczny)", "Elzab STX", "Novitus (XML)", "Novitus (starszy)" });
            cmbProtokol.SelectedIndexChanged += ZmianaProtokolu;
            gProtokol.Controls.Add(cmbProtokol);

            // ---- połączenie ----
            GroupBox gPol = Grupa("Połączenie", 80, 135);
            rbCom = Radio(gPol, "COM (USB / RS-232)", 15, 25);
            rbCom.Width = 150;
            lblCom = Etykieta(gPol, "Port:", 175, 27);
            txtCom = Pole(gPol, 215, 24, 70);
            lblPredkosc = Etykieta(gPol, "Prędkość:", 300, 27);
            // Editable (`tylkoWybor` false) so any baud rate can be typed; `OdczytajZOkna` rejects
            // non-numeric or non-positive text.
            cmbPredkosc = Lista(gPol, 365, 24, 80, false, "9600", "19200", "38400", "57600", "115200");
            lblParzystosc = Etykieta(gPol, "Parzystość:", 175, 60);
            cmbParzystosc = Lista(gPol, 250, 57, 110, true, "BRAK", "PARZYSTA", "NIEPARZYSTA");
            lblPrzeplyw = Etykieta(gPol, "Kontrola przepływu:", 375, 60);
            cmbPrzeplyw = Lista(gPol, 495, 57, 80, true, "BRAK", "RTS", "XONXOFF");

            rbLan = Radio(gPol, "LAN (sieć)", 15, 98);
            rbLan.Width = 150;
            lblIp = Etykieta(gPol, "Adres IP:", 175, 100);
            txtIp = Pole(gPol, 240, 97, 130);
            lblPortTcp = Etykieta(gPol, "Port:", 385, 100);
            txtPortTcp = Pole(gPol, 425, 97, 70);
            // Switching radios fires both handlers; `UstawDostepnosc` only reads `rbCom`, so
            // running it twice is harmless.
            rbCom.CheckedChanged += delegate { UstawDostepnosc(); };
            rbLan.CheckedChanged += delegate { UstawDostepnosc(); };

            // ---- harmonogram ----
            GroupBox gH = Grupa("Harmonogram", 225, 115);
            Etykieta(gH, "Godzina raportu:", 15, 28);
            dtpGodzina = new DateTimePicker();
            dtpGodzina.Format = DateTimePickerFormat.Custom;
            dtpGodzina.CustomFormat = "HH:mm";
            dtpGodzina.ShowUpDown = true;
            dtpGodzina.SetBounds(125, 24, 70, 23);
            gH.Controls.Add(dtpGodzina);
            chkAuto = PoleWyboru(gH, "Drukuj raport automatycznie", 230, 26, 220);
            string[] nazwyDni = { "Pn", "Wt", "Śr", "Cz", "Pt", "So", "Nd" };
            chkDni = new CheckBox[7];
            Etykieta(gH, "Dni:", 15, 58);
            // Each day box is 50 px apart starting at x = 60, so Sunday (i = 6) sits at x = 360.
            for (int i = 0; i < 7; i++)
                chkDni[i] = PoleWyboru(gH, nazwyDni[i], 60 + i * 50, 56, 48);
            chkAutostart = PoleWyboru(gH, "Uruchamiaj program razem z Windows (w tle, ikona przy zegarze)", 15, 84, 450);

            // ---- przyciski ----
            btnZapisz = Przycisk("Zapisz ustawienia", 10, 350, 180);
            btnTest = Przycisk("Test połączenia", 200, 350, 180);
            btnTeraz = Przycisk("Drukuj raport teraz", 390, 350, 200);
            btnZapisz.Click += ZapiszKlik;
            btnTest.Click += TestKlik;
            btnTeraz.Click += TerazKlik;
            btnOProgramie = Przycisk("O programie / Licencja", 10, 386, 180);
            btnOProgramie.Click += OProgramieKlik;
            btnEmail = Przycisk("Powiadomienia e-mail", 200, 386, 170);
            btnEmail.Click += EmailKlik;

            lblLicencja = new Label();
            lblLicencja.SetBounds(380, 392, 210, 20);
            lblLicencja.Font = new Font(Font, FontStyle.Bold);
            Controls.Add(lblLicencja);

            lblStatus = new Label();
            lblStatus.SetBounds(10, 424, 580, 20);
            lblStatus.Font = new Font(Font, FontStyle.Bold);
            Controls.Add(lblStatus);

            // ---- pamiętnik ----
            txtLog = new TextBox();
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.Font = new Font("Consolas", 8.5F);
            txtLog.SetBounds(10, 448, 580, 178);
            Controls.Add(txtLog);

            // ---- ikona przy zegarze ----
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Pokaż okno", null, delegate { Pokaz(); });
            menu.Items.Add("Zakończ program", null, delegate { Zakoncz(); });
            ikona = new NotifyIcon();
            ikona.Icon = IkonaProgramu();
            ikona.Text = "Strażnik Raportu Dobowego";
            ikona.ContextMenuStrip = menu;
            ikona.Visible = true;
            ikona.DoubleClick += delegate { Pokaz(); };

            // Refreshes the status every 30 s so the "next report" time and licence label stay
            // current without any event firing.
            zegar = new System.Windows.Forms.Timer();
            zegar.Interval = 30000;
            zegar.Tick += delegate { OdswiezStatus(); };
            zegar.Start();
        }

        /// <summary>Ikona programu - ta sama co w .exe (brodacz), widoczna przy zegarze i na pasku zadań.</summary>
        public static Icon IkonaProgramu()
        {
            // Falls back in three steps: icon embedded in the running executable, then an .ico
            // file next to it, then the stock application icon; each failure is swallowed.
            try
            {
                Icon z = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (z != null) return z;
            }
            catch { }
            try
            {
                string sciezka = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "brodacz.ico");
                if (File.Exists(sciezka)) return new Icon(sciezka);
            }
            catch { }
            return SystemIcons.Application;
        }

        // -------- pomocnicze do budowy okna --------
        private GroupBox Grupa(string tytul, int y, int h)
        {
            // All group boxes span the form width at x = 10, width 580; only the vertical position
            // and height vary.
            GroupBox g = new GroupBox();
            g.Text = tytul;
            g.SetBounds(10, y, 580, h);
            Controls.Add(g);
            return g;
        }
        private RadioButton Radio(Control r, string t, int x, int y)
        {
            RadioButton k = new RadioButton();
            k.Text = t; k.SetBounds(x, y, 120, 22);
            r.Controls.Add(k);
            return k;
        }
        private Label Etykieta(Control r, string t, int x, int y)
        {
            Label e = new Label();
            e.Text = t; e.AutoSize = true; e.Location = new Point(x, y);
            r.Controls.Add(e);
            return e;
        }
        private TextBox Pole(Control r, int x, int y, int w)
        {
            TextBox p = new TextBox();
            p.SetBounds(x, y, w, 23);
            r.Controls.Add(p);
            return p;
        }
        private ComboBox Lista(Control r, int x, int y, int w, bool tylkoWybor, params string[] el)
        {
            ComboBox c = new ComboBox();
            c.SetBounds(x, y, w, 23);
            // `tylkoWybor` true gives a list-only combo whose text must be one of the items; false
            // allows free typing.
            c.DropDownStyle = tylkoWybor ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown;
            c.Items.AddRange(el);
            r.Controls.Add(c);
            return c;
        }
        private CheckBox PoleWyboru(Control r, string t, int x, int y, int w)
        {
            CheckBox k = new CheckBox();
            k.Text = t; k.SetBounds(x, y, w, 22);
            r.Controls.Add(k);
            return k;
        }
        private Button Przycisk(string t, int x, int y, int w)
        {
            Button b = new Button();
            b.Text = t; b.SetBounds(x, y, w, 30);
            Controls.Add(b);
            return b;
        }

        // -------- odczyt / zapis ustawień w oknie --------
        private void WczytajDoOkna(Konfiguracja k)
        {
            wczytywanie = true;
            // An unknown stored code gives `IndexOf` -1, which `Math.Max` turns into 0, the first
            // protocol.
            cmbProtokol.SelectedIndex = Math.Max(0, Array.IndexOf(KodyProtokolu, k.Protokol));
            // If the stored value is neither "COM" nor "LAN", neither radio is checked;
            // `UstawDostepnosc` then enables the network fields, and `OdczytajZOkna` would save
            // "COM".
            rbCom.Checked = k.Polaczenie == "COM";
            rbLan.Checked = k.Polaczenie == "LAN";
            txtCom.Text = k.PortCom;
            cmbPredkosc.Text = k.Predkosc.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // A stored value not in the list leaves the index at -1, so the next line falls back
            // to the first item; the casts in `OdczytajZOkna` rely on an item always being
            // selected.
            cmbParzystosc.SelectedItem = k.Parzystosc;
            if (cmbParzystosc.SelectedIndex < 0) cmbParzystosc.SelectedIndex = 0;
            cmbPrzeplyw.SelectedItem = k.KontrolaPrzeplywu;
            if (cmbPrzeplyw.SelectedIndex < 0) cmbPrzeplyw.SelectedIndex = 0;
            txtIp.Text = k.AdresIp;
            txtPortTcp.Text = k.PortTcp.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Only hour and minute matter; today's date just gives the picker a valid full
            // `DateTime`.
            dtpGodzina.Value = DateTime.Today.Add(k.GodzinaRaportu);
            chkAuto.Checked = k.AutomatyczneDrukowanie;
            for (int i = 0; i < 7; i++)
                chkDni[i].Checked = k.DniTygodnia.Contains((DayOfWeek)((i + 1) % 7));
            // Autostart state comes from the registry, not from the configuration object.
            chkAutostart.Checked = CzyAutostart();
            UstawDostepnosc();
            wczytywanie = false;
        }

        /// <summary>Odczytuje z okna nowy Konfiguracja; gdy coś jest źle wpisane - komunikat i null.</summary>
        private Konfiguracja OdczytajZOkna()
        {
            // Working on a copy of `konf` keeps settings this form doesn't edit, and leaves `konf`
            // untouched if validation fails.
            Konfiguracja k = konf.Kopia();
            int idx = cmbProtokol.SelectedIndex;
            k.Protokol = (idx >= 0 && idx < KodyProtokolu.Length) ? KodyProtokolu[idx] : "POSNET";
            k.Polaczenie = rbLan.Checked ? "LAN" : "COM";
            k.PortCom = txtCom.Text.Trim().ToUpperInvariant();
            if (k.Polaczenie == "COM")
            {
                // Only the prefix and length are checked: "COM3" passes, "COM" fails; the rest of
                // the text is not validated.
                if (!k.PortCom.StartsWith("COM") || k.PortCom.Length < 4)
                    return Blad("Wpisz port w postaci np. COM3 (numer znajdziesz w Menedżerze urządzeń).", txtCom);
                int bps;
                // Speed is validated and stored only in COM mode; in LAN mode the copied previous
                // value remains.
                if (!int.TryParse(cmbPredkosc.Text, out bps) || bps <= 0) return Blad("Niepoprawna prędkość transmisji.", cmbPredkosc);
                k.Predkosc = bps;
            }
            // Safe to cast because both lists are list-only and `WczytajDoOkna` forces a
            // selection.
            k.Parzystosc = (string)cmbParzystosc.SelectedItem;
            k.KontrolaPrzeplywu = (string)cmbPrzeplyw.SelectedItem;
            k.AdresIp = txtIp.Text.Trim();
            if (k.Polaczenie == "LAN")
            {
                System.Net.IPAddress ip;
                if (!System.Net.IPAddress.TryParse(k.AdresIp, out ip)) return Blad("Niepoprawny adres IP (np. 192.168.1.100).", txtIp);
                int port;
                if (!int.TryParse(txtPortTcp.Text.Trim(), out port) || port < 1 || port > 65535)
                    return Blad("Port musi być liczbą od 1 do 65535.", txtPortTcp);
                k.PortTcp = port;
            }
            else
            {
                int port;
                // In COM mode the TCP port is parsed leniently: unparsable text keeps the previous
                // port instead of raising an error.
                if (int.TryParse(txtPortTcp.Text.Trim(), out port)) k.PortTcp = port;
            }
            // Seconds are dropped, so 14:05:37 in the picker is stored as 14:05.
            k.GodzinaRaportu = new TimeSpan(dtpGodzina.Value.Hour, dtpGodzina.Value.Minute, 0);
            k.AutomatyczneDrukowanie = chkAuto.Checked;
            // The day set is rebuilt entirely from the seven check boxes; if none are checked, it
            // stays empty.
            k.DniTygodnia.Clear();
            for (int i = 0; i < 7; i++)
                if (chkDni[i].Checked) k.DniTygodnia.Add((DayOfWeek)((i + 1) % 7));
            return k;
        }

        /// <summary>
        /// Returns null so validation can end with `return Blad(...)`; it also moves focus to the
        /// offending control.
        /// </summary>
        private Konfiguracja Blad(string tekst, Control pole)
        {
            MessageBox.Show(this, tekst, "Błędne ustawienie", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            pole.Focus();
            return null;
        }

        /// <summary>
        /// The COM radio alone decides: serial fields are enabled when it is checked, network
        /// fields otherwise.
        /// </summary>
        private void UstawDostepnosc()
        {
            bool com = rbCom.Checked;
            Control[] szeregowe = { lblCom, txtCom, lblPredkosc, cmbPredkosc, lblParzystosc, cmbParzystosc, lblPrzeplyw, cmbPrzeplyw };
            foreach (Control c in szeregowe) c.Enabled = com;
            Control[] siec = { lblIp, txtIp, lblPortTcp, txtPortTcp };
            foreach (Control c in siec) c.Enabled = !com;
        }

        /// <summary>
        /// Runs only on user changes; parity is always reset to the protocol's default, but the TCP
        /// port is filled only when empty, so a port the user typed is kept.
        /// </summary>
        private void ZmianaProtokolu(object sender, EventArgs e)
        {
            if (wczytywanie || cmbProtokol.SelectedIndex < 0) return;
            string kod = KodyProtokolu[cmbProtokol.SelectedIndex];
            // domyślna parzystość dla protokołu; przy pustym polu portu TCP wstaw sugestię
            cmbParzystosc.SelectedItem = (kod == "ELZAB" || kod == "ELZABSTX") ? "PARZYSTA" : "BRAK";
            if (txtPortTcp.Text.Trim() == "")
            {
                string port = "6666";
                // Per-protocol suggested port; any protocol not listed keeps the first default.
                if (kod == "ELZAB") port = "8000";
                else if (kod == "ELZABSTX") port = "1001";
                else if (kod == "NOVITUS" || kod == "NOVITUSSTARY") port = "6001";
                txtPortTcp.Text = port;
            }
        }

        /// <summary>
        /// Order matters: validate, write the file, then update the registry; if either write
        /// throws, `konf` and the scheduler keep the old settings, though a file already written
        /// stays on disk.
        /// </summary>
        private void ZapiszKlik(object sender, EventArgs e)
        {
            Konfiguracja k = OdczytajZOkna();
            if (k == null) return;
            try
            {
                k.Zapisz();
                UstawAutostart(chkAutostart.Checked);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Nie udało się zapisać ustawień: " + ex.Message + "\n\nUmieść program w folderze z prawem zapisu, np. C:\\RaportDobowy.",
                    "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            konf = k;
            harmonogram.UstawKonfiguracje(k);
            Log.Info("Zapisano ustawienia: " + k.OpisPolaczenia() + ", godzina " + k.GodzinaRaportu.ToString("hh\\:mm") + ", dni " + k.DniTekst()
                + (k.AutomatyczneDrukowanie ? "" : " (automatyczne drukowanie WYŁĄCZONE)"));
            OdswiezStatus();
        }

        /// <summary>Wykonuje operację w tle, z blokadą przycisków, żeby nie zawiesić okna.</summary>
        private void WTle(Func<bool> operacja)
        {
            // Only Test and Print are disabled; the worker's bool result is ignored, and
            // exceptions are logged instead of shown, before the UI is restored on the UI thread.
            btnTest.Enabled = btnTeraz.Enabled = false;
            Cursor = Cursors.AppStarting;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { operacja(); }
                catch (Exception ex) { Log.Info("Błąd: " + ex.Message); }
                BeginInvoke(new Action(delegate
                {
                    btnTest.Enabled = btnTeraz.Enabled = true;
                    Cursor = Cursors.Default;
                    OdswiezStatus();
                }));
            });
        }

        private void TestKlik(object sender, EventArgs e)
        {
            Konfiguracja k = OdczytajZOkna();
            if (k == null) return;
            // The test uses the values currently in the form, even if they have not been saved.
            WTle(delegate { return Harmonogram.TestPolaczenia(k); });
        }

        private void TerazKlik(object sender, EventArgs e)
        {
            Konfiguracja k = OdczytajZOkna();
            if (k == null) return;
            // The duplicate check uses the saved `konf`, not the form's `k`; equality with
            // `DateTime.Today` holds only when the returned value has no time part.
            DateTime ostatni = Harmonogram.OstatniRaport(konf);
            if (ostatni == DateTime.Today)
            {
                DialogResult dr = MessageBox.Show(this,
                    "Raport dobowy za dziś (" + DateTime.Today.ToString("yyyy-MM-dd") + ") został już wykonany przez ten program.\n\n"
                    + "Czy na pewno chcesz wydrukować kolejny? (drukarka i tak odrzuci drugi raport, jeśli od poprzedniego nie było sprzedaży)",
                    "Raport już był", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (dr != DialogResult.Yes) return;
            }
            DialogResult zgoda = MessageBox.Show(this,
                "Wydrukować TERAZ fiskalny raport dobowy z datą " + DateTime.Today.ToString("yyyy-MM-dd") + "?\n\n"
                + "Raport dobowy zamyka sprzedaż z dzisiejszego dnia. Wykonuj go tylko po zakończeniu sprzedaży.",
                "Potwierdzenie", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (zgoda != DialogResult.Yes) return;
            // Printing uses the unsaved form values, like the test.
            WTle(delegate { return Harmonogram.DrukujRaport(k, DateTime.Today); });
        }

        private void OProgramieKlik(object sender, EventArgs e)
        {
            // The dialog receives a delegate rather than a snapshot, so form values are read (and
            // validated, possibly showing an error box) only when it calls it.
            using (OknoOProgramie o = new OknoOProgramie(menedzer, () => OdczytajZOkna(), konf.Katalog))
                o.ShowDialog(this);
            OdswiezStatus();
        }

        private void EmailKlik(object sender, EventArgs e)
        {
            // If the form is invalid, the error box is shown and the dialog falls back to the last
            // saved settings.
            Konfiguracja k = OdczytajZOkna() ?? konf;
            using (OknoEmail o = new OknoEmail(k))
            {
                if (o.ShowDialog(this) == DialogResult.OK && o.Wynik != null)
                {
                    // The dialog's result replaces `konf` and goes straight to the scheduler; this
                    // method does not call `Zapisz`.
                    konf = o.Wynik;
                    harmonogram.UstawKonfiguracje(konf);
                    Log.Info("Zapisano ustawienia e-mail (" + (konf.EmailWlaczony ? "powiadomienia włączone" : "powiadomienia wyłączone") + ").");
                }
            }
        }

        private void OdswiezStatus()
        {
            DateTime ostatni = Harmonogram.OstatniRaport(konf);
            string opis = "Ostatni raport: " + (ostatni == DateTime.MinValue ? "brak" : ostatni.ToString("yyyy-MM-dd"));
            if (!konf.AutomatyczneDrukowanie)
                opis += "     |     Automatyczne drukowanie wyłączone";
            else
            {
                DateTime nastepny = NastepnyRaport(ostatni);
                opis += "     |     Następny: " + (nastepny == DateTime.MinValue ? "nie wybrano dni" : nastepny.ToString("yyyy-MM-dd HH:mm"));
            }
            lblStatus.Text = opis;
            // `NotifyIcon` rejects tooltip text longer than its limit, so the text is cut at 63
            // characters.
            ikona.Text = opis.Length > 63 ? opis.Substring(0, 63) : opis;
            if (menedzer != null && lblLicencja != null)
            {
                // Licence state is recomputed on every refresh, including every 30 s timer tick.
                menedzer.Przelicz();
                switch (menedzer.Stan)
                {
                    case StanLicencji.Pelna:
                        lblLicencja.ForeColor = Color.Green;
                        lblLicencja.Text = "Licencja: pełna";
                        break;
                    case StanLicencji.Demo:
                        lblLicencja.ForeColor = Color.DarkGoldenrod;
                        lblLicencja.Text = "Wersja DEMO - pozostało dni: " + menedzer.DniDemoPozostalo;
                        break;
                    // Covers `DemoWygaslo` and any other non-full, non-demo state; both messages
                    // say automatic printing is off.
                    default:
                        lblLicencja.ForeColor = Color.Firebrick;
                        lblLicencja.Text = menedzer.Stan == StanLicencji.DemoWygaslo
                            ? "DEMO zakończone - automat wyłączony (kliknij \"O programie / Licencja\")"
                            : "Licencja nieaktywna - automat wyłączony";
                        break;
                }
            }
        }

        /// <summary>Najbliższy zaplanowany dzień raportu w ciągu 8 kolejnych dni (od dziś), pomijając dzień już wykonany.</summary>
        private DateTime NastepnyRaport(DateTime ostatni)
        {
            // Eight days rather than seven so that, when today is the only chosen weekday and
            // today's report is done, i = 7 still finds the same weekday next week.
            for (int i = 0; i < 8; i++)
            {
                DateTime dzien = DateTime.Today.AddDays(i);
                if (!konf.DniTygodnia.Contains(dzien.DayOfWeek)) continue;
                // Skips a day only when it equals the last report date exactly, which is today's
                // midnight in the usual case.
                if (dzien == ostatni) continue; // dziś, skoro już wykonany
                return dzien.Add(konf.GodzinaRaportu);
            }
            // Reached only when no weekday is selected, shown in the status as "no days chosen".
            return DateTime.MinValue;
        }

        private void DopiszDoLogu(string linia)
        {
            if (!IsHandleCreated) return;
            BeginInvoke(new Action(delegate
            {
                // Once the box exceeds 60000 characters, the first 30000 are dropped, which can
                // cut a line in half.
                if (txtLog.TextLength > 60000) txtLog.Text = txtLog.Text.Substring(30000);
                txtLog.AppendText(linia + Environment.NewLine);
                // Lines containing "UWAGA" also raise an error balloon; `Substring(21)` assumes
                // such lines are at least 21 characters long.
                if (linia.Contains("UWAGA"))
                    ikona.ShowBalloonTip(10000, "Strażnik Raportu Dobowego", linia.Substring(21), ToolTipIcon.Error);
            }));
        }

        private void Pokaz()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// The flag must be set before `Application.Exit`, or `OnFormClosing` would cancel the
        /// close and merely hide the window.
        /// </summary>
        private void Zakoncz()
        {
            DialogResult dr = MessageBox.Show(this, "Po zamknięciu programu raport dobowy nie będzie drukowany automatycznie. Zakończyć?",
                "Zakończ", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (dr != DialogResult.Yes) return;
            zamykanie = true;
            harmonogram.Stop();
            ikona.Visible = false;
            Application.Exit();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user-initiated close is turned into hiding; system shutdown and other reasons
            // close normally.
            if (!zamykanie && e.CloseReason == CloseReason.UserClosing)
            {
                // krzyżyk zamyka do zegara, żeby harmonogram działał dalej
                e.Cancel = true;
                Hide();
                if (!pokazanoDymek)
                {
                    ikona.ShowBalloonTip(5000, "Strażnik Raportu Dobowego", "Program działa dalej w tle. Aby go zamknąć, kliknij prawym przyciskiem ikonę przy zegarze.", ToolTipIcon.Info);
                    pokazanoDymek = true;
                }
                return;
            }
            // Unsubscribes from the static `Log` event so it no longer references the closed form.
            Log.NowyWpis -= DopiszDoLogu;
            ikona.Visible = false;
            base.OnFormClosing(e);
        }

        // -------- autostart (rejestr użytkownika, bez uprawnień administratora) --------
        private static bool CzyAutostart()
        {
            try
            {
                // Read-only open; a missing key or value means false, and any registry exception
                // also counts as false.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KluczAutostartu))
                    return k != null && k.GetValue(NazwaAutostartu) != null;
            }
            catch { return false; }
        }
        private static void UstawAutostart(bool wlacz)
        {
            // `CreateSubKey` opens or creates the key for writing; exceptions propagate to
            // `ZapiszKlik`, which reports them. Deleting happens only if the value exists, so
            // disabling twice is harmless.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KluczAutostartu))
            {
                if (wlacz)
                    k.SetValue(NazwaAutostartu, "\"" + Application.ExecutablePath + "\" --ukryty");
                else if (k.GetValue(NazwaAutostartu) != null)
                    k.DeleteValue(NazwaAutostartu);
            }
        }
    }
}
