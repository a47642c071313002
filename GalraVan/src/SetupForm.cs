/*
 * Runs a fixed-size setup wizard whose page is rebuilt from scratch each time the current step
 * changes. A single integer step (0 welcome, 1 desktop install, 2 phone check, 3 connector, 4
 * finish) drives ShowStep, which clears the content panel and calls the matching page builder. The
 * Back and Next handlers move the step and re-render. Progress flags survive re-rendering, gate
 * Next, and are set by the action buttons, which call Payload and PhoneTools and then call
 * ShowStep again. The basic path skips steps 2 and 3, and upgrade mode starts at step 2 and never
 * goes back before it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace GalraVan
{
    internal sealed class SetupForm : Form
    {
        /// <summary>
        /// Palette shared by the shell, the page builders and StyleButton; Purple also colours
        /// every button border.
        /// </summary>
        private static readonly Color Purple = Color.FromArgb(53, 52, 111);
        private static readonly Color Dark = Color.FromArgb(28, 27, 70);
        private static readonly Color Pink = Color.FromArgb(242, 154, 178);
        private static readonly Color Paper = Color.FromArgb(248, 245, 247);
        private static readonly Color White = Color.FromArgb(255, 253, 252);
        private readonly Panel content = new Panel();
        private readonly Label stepLabel = new Label();
        private readonly Button backButton = new Button();
        private readonly Button nextButton = new Button();
        private readonly Button cancelButton = new Button();
        /// <summary>
        /// Resolved once per form; every install, probe and marker path below is derived from this
        /// root.
        /// </summary>
        private readonly string installRoot = Payload.DefaultInstallRoot();
        /// <summary>
        /// Current page index, 0 to 4; ShowStep maps it both to a page builder and to the visible
        /// step counter.
        /// </summary>
        private int step;
        /// <summary>
        /// These flags outlive the page controls, which are rebuilt on each step change, so a page
        /// shows its earlier state when revisited and NextClick can check them.
        /// </summary>
        private bool accepted;
        private bool desktopInstalled;
        private bool phoneDetected;
        private bool connectorInstalled;
        private bool permissionGranted;
        /// <summary>
        /// True selects the five-page path through the phone steps; false makes Next jump from step
        /// 1 straight to step 4.
        /// </summary>
        private bool installSmsConnector;
        /// <summary>
        /// Upgrade mode treats the desktop app as already present and limits the wizard to steps 2
        /// to 4.
        /// </summary>
        private readonly bool smsUpgradeMode;
        /// <summary>
        /// Result of the last phone check, null until CheckPhone runs; it is also the device handed
        /// to the connector install and the permission checks.
        /// </summary>
        private PhoneInfo phone;

        /// <summary>
        /// Starting at step 2 or later implies the SMS path, since only that path contains steps 2
        /// and 3.
        /// </summary>
        public SetupForm(int initialStep)
            : this(initialStep, initialStep >= 2)
        {
        }

        internal SetupForm(int initialStep, bool initialSms)
            : this(initialStep, initialSms, false)
        {
        }

        internal SetupForm(int initialStep, bool initialSms, bool upgradeMode)
        {
            smsUpgradeMode = upgradeMode;
            Text = smsUpgradeMode ? "Galsavio Connect — Поставување SMS" : "Galsavio Connect — 7-дневна пробна верзија";
            Width = 920;
            Height = 680;
            MinimumSize = new Size(920, 680);
            MaximumSize = new Size(920, 680);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Paper;
            ForeColor = Dark;
            Font = new Font("Segoe UI", 9F);
            // Uses the icon embedded in the running executable, falling back to the generic
            // application icon.
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;

            // Upgrade mode pre-satisfies the welcome gate, and desktopInstalled there reflects
            // whether the main executable already exists rather than an install done in this
            // session.
            accepted = smsUpgradeMode;
            desktopInstalled = smsUpgradeMode && File.Exists(Payload.MainAppPath(installRoot));
            installSmsConnector = initialSms || smsUpgradeMode;
            // The shell must exist before ShowStep, which fills content and writes stepLabel and
            // the footer buttons.
            BuildShell();
            // Out-of-range steps are clamped, so 7 becomes 4 and -1 becomes 0; upgrade mode
            // ignores initialStep and always starts at the phone step.
            step = smsUpgradeMode ? 2 : Math.Max(0, Math.Min(4, initialStep));
            ShowStep();
        }

        private void BuildShell()
        {
            Panel header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 105,
                BackColor = White,
                Padding = new Padding(24, 16, 24, 10)
            };
            PictureBox logo = new PictureBox { Left = 24, Top = 17, Width = 70, Height = 70, SizeMode = PictureBoxSizeMode.Zoom };
            // Image.FromStream needs its stream kept open for the image's lifetime, so the decoded
            // image is copied into a standalone Bitmap before the resource stream is disposed; a
            // missing resource just leaves the logo empty.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("galsavio_mark.png"))
            {
                if (s != null) using (Image img = Image.FromStream(s)) logo.Image = new Bitmap(img);
            }
            Label small = new Label { Text = "GALSAVIO CONNECT", Left = 110, Top = 18, Width = 520, Height = 24, ForeColor = Purple, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
            Label title = new Label { Text = smsUpgradeMode ? "Поставување на Android SMS конектор" : "7-дневна бесплатна проба", Left = 110, Top = 43, Width = 590, Height = 38, ForeColor = Dark, Font = new Font("Segoe UI", 20, FontStyle.Bold) };
            // stepLabel is a field because ShowStep and the welcome page's radio buttons both
            // rewrite its text.
            stepLabel.SetBounds(744, 25, 136, 52);
            stepLabel.TextAlign = ContentAlignment.MiddleCenter;
            stepLabel.BackColor = Pink;
            stepLabel.ForeColor = Dark;
            stepLabel.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            header.Controls.AddRange(new Control[] { logo, small, title, stepLabel });
            Controls.Add(header);

            content.Dock = DockStyle.None;
            // Content fills the gap between the 105-pixel header and the 72-pixel footer, hence
            // the 177 subtracted from the client height.
            content.SetBounds(0, 105, ClientSize.Width, ClientSize.Height - 177);
            content.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            content.Padding = new Padding(34, 24, 34, 18);
            content.BackColor = Paper;
            Controls.Add(content);

            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 72, BackColor = White };
            StyleButton(backButton, "Назад", 540, 18, 105, Paper, Purple);
            StyleButton(nextButton, "Следно", 655, 18, 105, Purple, White);
            StyleButton(cancelButton, "Откажи", 770, 18, 105, Dark, White);
            backButton.Click += BackClick;
            nextButton.Click += NextClick;
            // Cancel just closes the form, at any step.
            cancelButton.Click += delegate { Close(); };
            footer.Controls.AddRange(new Control[] { backButton, nextButton, cancelButton });
            Controls.Add(footer);
            // Bringing header and footer to the front keeps them above the content panel wherever
            // their bounds overlap.
            header.BringToFront();
            footer.BringToFront();
        }

        /// <summary>
        /// Gives every footer and page button the same flat look and fixed 36-pixel height.
        /// </summary>
        private static void StyleButton(Button button, string text, int left, int top, int width, Color background, Color foreground)
        {
            button.Text = text;
            button.SetBounds(left, top, width, 36);
            button.BackColor = background;
            button.ForeColor = foreground;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = Purple;
            button.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            button.UseVisualStyleBackColor = false;
        }

        private Label Heading(string text)
        {
            return new Label { Text = text, Left = 34, Top = 22, Width = 820, Height = 42, ForeColor = Dark, Font = new Font("Segoe UI", 18, FontStyle.Bold) };
        }

        private Label Paragraph(string text, int top, int height)
        {
            // AutoEllipsis truncates text that exceeds the given height instead of letting it
            // spill under controls below.
            return new Label { Text = text, Left = 36, Top = top, Width = 810, Height = height, ForeColor = Color.FromArgb(55, 54, 76), Font = new Font("Segoe UI", 10), AutoEllipsis = true };
        }

        /// <summary>
        /// Page action buttons sit at the left margin, 250 pixels wide; callers may recolour them
        /// afterwards, as the help and manual buttons do.
        /// </summary>
        private Button ActionButton(string text, int top, EventHandler handler)
        {
            Button button = new Button();
            StyleButton(button, text, 36, top, 250, Purple, White);
            button.Click += handler;
            return button;
        }

        private void ShowStep()
        {
            // Clearing first means each page builder starts from an empty panel; page controls are
            // never reused between renders, so they are disposed with the fonts they were given.
            for (int i = content.Controls.Count - 1; i >= 0; i--) { Control old = content.Controls[i]; Font font = old.Font; old.Dispose(); if (font != content.Font) font.Dispose(); }
            content.Controls.Clear();
            // The visible counter differs from step: the SMS path shows step+1 of 5, the basic
            // path shows 1, 2, then 3 for the finish page (step 4), and upgrade mode shows step-1
            // of 3, so steps 2 to 4 display as 1 to 3.
            int displayStep = smsUpgradeMode ? step - 1 : (installSmsConnector ? step + 1 : (step == 4 ? 3 : step + 1));
            int displayTotal = smsUpgradeMode ? 3 : (installSmsConnector ? 5 : 3);
            stepLabel.Text = "ЧЕКОР " + displayStep + " ОД " + displayTotal;
            // Back is disabled on the first reachable page: step 0 normally, step 2 in upgrade
            // mode.
            backButton.Enabled = smsUpgradeMode ? step > 2 : step > 0;
            nextButton.Text = step == 4 ? "Заврши" : "Следно";
            // Any step outside 0 to 3 renders the finish page.
            if (step == 0) WelcomeStep(); else if (step == 1) DesktopStep(); else if (step == 2) PhoneStep(); else if (step == 3) ConnectorStep(); else FinishStep();
        }

        private void WelcomeStep()
        {
            content.Controls.Add(Heading("Добредојдовте"));
            content.Controls.Add(Paragraph("Пробајте ги e-mail, PDF сертификатите и SMS поканите бесплатно 7 дена. Пробниот период дозволува до 100 испратени e-mail пораки и 100 SMS-сегменти и може да се активира само еднаш на овој компјутер. По купувањето само внесете го лиценцискиот клуч — повторна инсталација не е потребна.", 78, 58));
            Label choice = new Label { Text = "Изберете што поставувате сега:", Left = 38, Top = 150, Width = 790, Height = 26, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), ForeColor = Dark };
            RadioButton basic = new RadioButton { Text = "Основна верзија — без поставување телефон", Left = 40, Top = 181, Width = 520, Height = 28, Checked = !installSmsConnector };
            RadioButton sms = new RadioButton { Text = "Основна + SMS — постави го и Android конекторот", Left = 40, Top = 214, Width = 560, Height = 28, Checked = installSmsConnector };
            // Switching path rewrites only the counter text rather than calling ShowStep, leaving
            // this page's controls in place; the strings match what ShowStep writes for step 0 on
            // each path.
            basic.CheckedChanged += delegate { if (basic.Checked) { installSmsConnector = false; stepLabel.Text = "ЧЕКОР 1 ОД 3"; } };
            sms.CheckedChanged += delegate { if (sms.Checked) { installSmsConnector = true; stepLabel.Text = "ЧЕКОР 1 ОД 5"; } };
            content.Controls.AddRange(new Control[] { choice, basic, sms });
            // Seeded from accepted so the tick survives leaving and re-entering this page;
            // NextClick refuses to leave step 0 while it is false.
            CheckBox agreement = new CheckBox { Left = 38, Top = 270, Width = 790, Height = 52, Text = "Ги прифаќам условите за користење и ќе испраќам пораки само со соодветна дозвола или правна основа.", Checked = accepted };
            agreement.CheckedChanged += delegate { accepted = agreement.Checked; };
            content.Controls.Add(agreement);
            content.Controls.Add(Paragraph("SMS-проверката не испраќа порака. Пробниот период започнува автоматски при првото отворање — не е потребен лиценциски клуч.", 340, 50));
        }

        private void DesktopStep()
        {
            content.Controls.Add(Heading("Инсталирајте ја Windows апликацијата"));
            content.Controls.Add(Paragraph("Апликацијата ќе се инсталира во Вашата корисничка папка и ќе се создаде кратенка на Desktop.", 78, 50));
            Label path = new Label { Left = 38, Top = 145, Width = 785, Height = 30, Text = "Локална корисничка папка  ·  без администраторски права", BackColor = White, ForeColor = Dark, BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(8, 5, 8, 4) };
            content.Controls.Add(path);
            // Once installed, the button turns into a disabled confirmation and the paragraph
            // below switches to a hint that depends on the chosen path.
            Button install = ActionButton(desktopInstalled ? "Windows апликацијата е инсталирана ✓" : "Инсталирај Windows апликација", 195, InstallDesktop);
            install.Enabled = !desktopInstalled;
            content.Controls.Add(install);
            string next = installSmsConnector
                ? "Инсталацијата е успешна. Продолжете со поставување на телефонот."
                : "Инсталацијата е успешна. Продолжете до завршниот чекор.";
            content.Controls.Add(Paragraph(desktopInstalled ? next : "Овој чекор ги поставува апликацијата, деинсталаторот, USB алатките и упатството.", 255, 60));
        }

        /// <summary>
        /// On success the flag is set and the page rebuilt to show the disabled button. On failure
        /// the error is shown and desktopInstalled stays false, so Next remains blocked at step 1.
        /// The cursor is restored either way.
        /// </summary>
        private void InstallDesktop(object sender, EventArgs e)
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                Payload.Install(installRoot, true);
                desktopInstalled = true;
                ShowStep();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Инсталацијата не успеа", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        private void PhoneStep()
        {
            content.Controls.Add(Heading("Подгответе го Android телефонот"));
            content.Controls.Add(Paragraph("1. Samsung: Settings → About phone → Software information → Build number (7 пати).\r\n2. Xiaomi/Redmi/POCO: Settings → About phone → Detailed info and specs → OS/MIUI version (7 пати).\r\n3. Друг Android: Settings → About phone → Build number (7 пати).\r\n4. Потоа: Settings → System/Additional settings → Developer options → USB debugging.\r\n5. Поврзете USB, отклучете го телефонот и одобрете Allow USB debugging. Ако не ја наоѓате ставката, употребете Search во Settings.", 76, 185));
            Button detect = ActionButton("Провери телефон", 275, CheckPhone);
            content.Controls.Add(detect);
            // Opens the help page with the system's default handler for the link.
            Button help = ActionButton("Официјална Android помош ↗", 323, delegate { Process.Start("https://developer.android.com/studio/debug/dev-options"); });
            help.BackColor = Paper;
            help.ForeColor = Purple;
            content.Controls.Add(help);
            // Shows the summary from the last check, or the error text when the probe threw; bold
            // marks only a compatible phone.
            Label result = Paragraph(phone == null ? "Телефонот сè уште не е проверен." : phone.Summary(), 380, 105);
            result.Name = "phoneResult";
            result.Font = new Font("Segoe UI", 9.5F, phoneDetected ? FontStyle.Bold : FontStyle.Regular);
            content.Controls.Add(result);
        }

        private void CheckPhone(object sender, EventArgs e)
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                phone = PhoneTools.Detect(Payload.AdbPath(installRoot));
                phoneDetected = phone.Compatible;
                // Each check runs only if the previous one passed. Connector presence needs a
                // compatible phone, and permission needs the connector, so an earlier failure
                // leaves the later flags false.
                connectorInstalled = phoneDetected && PhoneTools.ConnectorInstalled(Payload.AdbPath(installRoot), phone);
                permissionGranted = connectorInstalled && PhoneTools.HasSmsPermission(Payload.AdbPath(installRoot), phone);
                // A granted permission also writes a marker file holding the local time in the
                // sortable "s" format; InstallConnector and CheckPermission write the same marker.
                if (permissionGranted) File.WriteAllText(Payload.SmsSetupMarkerPath(installRoot), DateTime.Now.ToString("s"), Encoding.UTF8);
                ShowStep();
            }
            catch (Exception ex)
            {
                phoneDetected = false;
                // On any exception the phone is replaced by an info object carrying only the error
                // text, so PhoneStep's summary shows why the check failed, and Next stays blocked.
                phone = new PhoneInfo { Message = ex.Message };
                ShowStep();
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        private void ConnectorStep()
        {
            content.Controls.Add(Heading("Инсталирајте го Android SMS конекторот"));
            content.Controls.Add(Paragraph("Притиснете го копчето за автоматска инсталација. Потоа на телефонот ќе се отвори Galsavio Connect SMS. Притиснете „Дозволи SMS испраќање“ и одобрете ја Android дозволата.", 78, 78));
            Button install = ActionButton(connectorInstalled ? "SMS конекторот е инсталиран ✓" : "Инсталирај SMS конектор", 180, InstallConnector);
            install.Enabled = !connectorInstalled;
            content.Controls.Add(install);
            Button check = ActionButton("Провери SMS дозвола", 230, CheckPermission);
            content.Controls.Add(check);
            // Three states: not installed, installed but waiting for permission, and fully ready;
            // NextClick at step 3 needs both flags.
            string status = !connectorInstalled
                ? "Конекторот сè уште не е инсталиран."
                : permissionGranted
                    ? "SMS дозволата е одобрена. Поставувањето е успешно ✓"
                    : "Конекторот е инсталиран. Одобрете ја SMS дозволата на телефонот, па проверете повторно.";
            content.Controls.Add(Paragraph(status, 295, 95));
            content.Controls.Add(Paragraph("Важно: проверката не испраќа SMS.", 410, 35));
        }

        private void InstallConnector(object sender, EventArgs e)
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                // Reuses the phone from the last check; connectorInstalled is set only after this
                // call returns without throwing.
                PhoneTools.InstallConnector(Payload.AdbPath(installRoot), phone, Payload.ApkPath(installRoot));
                connectorInstalled = true;
                // Permission is checked immediately, since it may already be granted; otherwise
                // the user approves on the phone and then uses the check button.
                permissionGranted = PhoneTools.HasSmsPermission(Payload.AdbPath(installRoot), phone);
                if (permissionGranted) File.WriteAllText(Payload.SmsSetupMarkerPath(installRoot), DateTime.Now.ToString("s"), Encoding.UTF8);
                ShowStep();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Android инсталација", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Unlike the other actions, this one sets no wait cursor.
        /// </summary>
        private void CheckPermission(object sender, EventArgs e)
        {
            try
            {
                permissionGranted = PhoneTools.HasSmsPermission(Payload.AdbPath(installRoot), phone);
                if (permissionGranted) File.WriteAllText(Payload.SmsSetupMarkerPath(installRoot), DateTime.Now.ToString("s"), Encoding.UTF8);
                // The page is rebuilt before the hint box appears, so the updated status is
                // already visible behind it.
                ShowStep();
                if (!permissionGranted) MessageBox.Show(this, "На телефонот отворете Galsavio Connect SMS и одобрете „Дозволи SMS испраќање“.", "Потребна е дозвола", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Проверка на дозвола", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void FinishStep()
        {
            content.Controls.Add(Heading("Инсталацијата е завршена"));
            content.Controls.Add(Paragraph(smsUpgradeMode
                ? "SMS лиценцата е активирана, Android телефонот е проверен и SMS конекторот е подготвен. Затворете го овој прозорец и отворете „SMS покани од Excel“ во Galsavio Connect."
                : (installSmsConnector
                    ? "Galsavio Connect е инсталиран, Android телефонот е проверен и SMS конекторот е подготвен. При првото стартување внесете го активацискиот клуч „Основна + SMS“."
                    : "Основниот Galsavio Connect е инсталиран. SMS додатокот ќе биде видлив, но заклучен. По купување SMS лиценца, внесете го новиот клуч преку заклученото SMS копче; водичот за телефонот ќе се отвори автоматски."), 82, 82));
            // In upgrade mode the button only closes the wizard; otherwise it launches the
            // installed main executable and leaves the wizard open.
            Button open = ActionButton(smsUpgradeMode ? "Врати се во Galsavio Connect" : "Отвори Galsavio Connect", 190, delegate
            {
                if (smsUpgradeMode) { Close(); return; }
                Process.Start(Payload.MainAppPath(installRoot));
            });
            content.Controls.Add(open);
            // Prefers the PDF guide when present and otherwise points at the text version without
            // checking that it exists.
            string guide = File.Exists(Path.Combine(installRoot, "УПАТСТВО_ИНСТАЛАЦИЈА.pdf"))
                ? Path.Combine(installRoot, "УПАТСТВО_ИНСТАЛАЦИЈА.pdf")
                : Path.Combine(installRoot, "УПАТСТВО_ИНСТАЛАЦИЈА.txt");
            Button manual = ActionButton("Отвори го упатството", 240, delegate { Process.Start(guide); });
            manual.BackColor = Paper;
            manual.ForeColor = Purple;
            content.Controls.Add(manual);
            content.Controls.Add(Paragraph("Апликацијата е регистрирана во Windows Installed apps и може безбедно да се деинсталира. Поддршка: helpdesk.example", 320, 55));
        }

        private void BackClick(object sender, EventArgs e)
        {
            if (smsUpgradeMode)
            {
                // Upgrade mode never goes below the phone step.
                if (step > 2) step--;
                ShowStep();
                return;
            }
            // The basic path skipped steps 2 and 3 on the way forward, so Back from the finish
            // page returns to step 1.
            if (step == 4 && !installSmsConnector) step = 1;
            else if (step > 0) step--;
            ShowStep();
        }

        private void NextClick(object sender, EventArgs e)
        {
            // Each gate checks the flag owned by the current page and returns before any step
            // change, so a rejected Next leaves the page untouched.
            if (step == 0 && !accepted) { MessageBox.Show(this, "За продолжување означете дека ги прифаќате условите.", "Потврда", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (step == 1 && !desktopInstalled) { MessageBox.Show(this, "Прво инсталирајте ја Windows апликацијата.", "Инсталација", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (step == 2 && !phoneDetected) { MessageBox.Show(this, "Прво поврзете и успешно проверете компатибилен Android телефон.", "Телефон", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (step == 3 && (!connectorInstalled || !permissionGranted)) { MessageBox.Show(this, "Инсталирајте го конекторот и одобрете ја SMS дозволата.", "Android конектор", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // On the finish page the Next button carries the finish label and closes the wizard.
            if (step == 4) { Close(); return; }
            // The basic path jumps from the desktop page straight to finish, mirroring BackClick.
            if (step == 1 && !installSmsConnector) { step = 4; ShowStep(); return; }
            step++;
            ShowStep();
        }
    }
}
