/*
 * Runs the main window. It shows the licence or trial state, picks a sending account for the
 * chosen provider, and loads recipients from Excel through the external engine. It then sends
 * templated invitations over SMTP and opens the SMS window. The fields hold the state the handlers
 * share: license is replaced after activation; the grid is the recipient table, with the name in
 * column 0 and the address in column 1; and subject, body, html and includeLink are the template.
 * RunEngine runs the engine on a pool thread and records it in engine under engineLock, so
 * StopEngine, which is also passed to the SMS window, can kill it from the UI.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Configuration;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ObneVio {
    /// <summary>
    /// The main window: the licence or trial, e-mail invitations through the saved Google or Brevo
    /// accounts to a recipients table loaded from Excel, and the way into the SMS invitations. The
    /// engine runner it hands to the SMS window is the same one it uses itself.
    /// </summary>
    internal sealed class MainForm : Form {
        private static readonly Color Purple = Color.FromArgb(53, 52, 111), Paper = Color.FromArgb(248, 245, 247), Ink = Color.FromArgb(23, 22, 41);
        /// <summary>
        /// Replaced in two places: ActivateClick only when the stored licence validates, and
        /// SmsClick with whatever is stored.
        /// </summary>
        private LicenseInfo license;
        private readonly ComboBox providerBox = new ComboBox(), accountBox = new ComboBox();
        private readonly TextBox eventBox = new TextBox(), linkBox = new TextBox();
        private readonly DataGridView grid = new DataGridView();
        private readonly Label licenseLabel = new Label(), smtpLabel = new Label(), statusLabel = new Label();
        private readonly Button smsButton = new RoundedButton();
        /// <summary>
        /// The default template; Send replaces the placeholders for each recipient.
        /// </summary>
        private string subject = "Покана за {настан}", body = "Почитувани {име_презиме},\r\n\r\nВе покануваме на {настан}.\r\n\r\nОтворете ја анкетата:\r\n{линк}";
        private bool html, includeLink = true;
        /// <summary>Rows of the last send that were passed over for want of an e-mail address.</summary>
        private int skipped;
        /// <summary>
        /// Guards engine, which the pool thread in RunEngine sets and clears and which StopEngine
        /// reads.
        /// </summary>
        private readonly object engineLock = new object();
        private Process engine;

        public MainForm() : this(StartLicense()) {
        }

        public MainForm(LicenseInfo license) {
            this.license = license;
            BrandResources.Initialize();
            Text = "GalsaNix — Покани";
            Width = 1000; Height = 720; MinimumSize = new Size(1000, 720); StartPosition = FormStartPosition.CenterScreen;
            BackColor = Paper; ForeColor = Ink; Font = BrandResources.Font(9F);

            PictureBox logo = new PictureBox { Image = BrandResources.Logo, Left = 20, Top = 14, Width = 48, Height = 48, SizeMode = PictureBoxSizeMode.Zoom };
            Label title = new Label { Text = "ПОКАНИ ЗА НАСТАНИ", Left = 80, Top = 14, Width = 520, Height = 32, Font = BrandResources.Font(17F, FontStyle.Bold), ForeColor = Purple };
            licenseLabel.SetBounds(80, 48, 620, 40);
            Button activate = Styled("Купи / активирај лиценца", 730, 20, 230, Purple, Color.White);
            activate.Click += ActivateClick;

            Label providerLabel = Caption("Сервис:", 20, 100);
            providerBox.SetBounds(20, 122, 170, 28); providerBox.DropDownStyle = ComboBoxStyle.DropDownList;
            providerBox.Items.AddRange(new object[] { "Google (Gmail)", "Brevo" });
            // A change of provider reloads the account list with no preferred key, so the first
            // account of that provider is selected.
            providerBox.SelectedIndexChanged += delegate { RefreshAccounts(null); };
            Label accountLabel = Caption("Сметка за испраќање:", 205, 100);
            accountBox.SetBounds(205, 122, 340, 28); accountBox.DropDownStyle = ComboBoxStyle.DropDownList;
            Button accounts = Styled("Сметки…", 560, 119, 120, Paper, Purple);
            accounts.Click += AccountsClick;
            smtpLabel.SetBounds(20, 154, 660, 22); smtpLabel.UseMnemonic = false; smtpLabel.ForeColor = Color.FromArgb(82, 79, 105);

            Label eventLabel = Caption("Настан:", 20, 180);
            eventBox.SetBounds(20, 202, 330, 26);
            Label linkLabel = Caption("Линк до анкетата:", 365, 180);
            linkBox.SetBounds(365, 202, 315, 26);
            Button message = Styled("Порака…", 695, 198, 125, Paper, Purple);
            message.Click += MessageClick;
            Button excel = Styled("Примачи од Excel…", 830, 198, 140, Paper, Purple);
            excel.Click += ExcelClick;

            grid.SetBounds(20, 240, 950, 340); grid.AllowUserToAddRows = false; grid.ReadOnly = true; grid.BackgroundColor = Color.White;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.Columns.Add("name", "Име и презиме"); grid.Columns.Add("email", "E-mail");

            Button test = Styled("Тест e-mail", 20, 594, 140, Paper, Purple);
            test.Click += delegate { SendClick(true); };
            Button send = Styled("Испрати покани", 170, 594, 160, Purple, Color.White);
            send.Click += delegate { SendClick(false); };
            statusLabel.SetBounds(20, 636, 600, 40);
            smsButton.SetBounds(690, 594, 280, 34); smsButton.FlatStyle = FlatStyle.Flat; smsButton.Font = BrandResources.Font(9F, FontStyle.Bold);
            smsButton.Click += SmsClick;

            Controls.AddRange(new Control[] { logo, title, licenseLabel, activate, providerLabel, providerBox, accountLabel, accountBox, accounts, smtpLabel, eventLabel, eventBox, linkLabel, linkBox, message, excel, grid, test, send, statusLabel, smsButton });
            // Set after the controls are added; the change from -1 to 0 raises
            // SelectedIndexChanged, which fills the account list the first time.
            providerBox.SelectedIndex = 0;
            RefreshLicense();
        }

        /// <summary>A stored licence when it validates, else what the trial allows, read without starting it.</summary>
        private static LicenseInfo StartLicense() {
            LicenseInfo stored = LicenseManager.LoadStored();
            return stored.Valid ? stored : TrialManager.ToLicenseInfo(TrialManager.Current());
        }

        private static Label Caption(string text, int left, int top) {
            return new Label { Text = text, Left = left, Top = top, Width = 175, Height = 20, Font = BrandResources.Font(9F, FontStyle.Bold) };
        }

        private static Button Styled(string text, int left, int top, int width, Color back, Color fore) {
            Button button = new RoundedButton { Text = text, Left = left, Top = top, Width = width, Height = 34, BackColor = back, ForeColor = fore, FlatStyle = FlatStyle.Flat };
            button.FlatAppearance.BorderColor = Purple;
            return button;
        }

        private void RefreshLicense() {
            if (license.IsTrial) {
                TrialStatus trial = TrialManager.Current();
                // The trial counters are read fresh on every refresh, so the usage counts shown
                // after a send include that send.
                licenseLabel.Text = license.PlanDisplay + ": " + license.Reason + "\r\nE-mail " + trial.EmailSent + "/" + TrialManager.EmailLimit + " · тест " + trial.EmailTests + "/" + TrialManager.EmailTestLimit + " · SMS " + trial.SmsSegments + "/" + TrialManager.SmsLimit;
            } else if (license.Valid) {
                // Without an expiry the label says the licence does not expire; otherwise it shows
                // the date as day.month.year.
                licenseLabel.Text = "Лиценца: " + license.Customer + " · " + license.PlanDisplay + (license.HasExpiry ? " · важи до " + license.Expires.ToString("dd.MM.yyyy") : " · без истек");
            } else {
                licenseLabel.Text = license.Reason;
            }
            // The SMS button stays clickable when locked, and SmsClick then offers activation
            // instead of the SMS window.
            smsButton.Text = license.HasSms ? "SMS покани од Excel" : "SMS покани од Excel — заклучено";
            smsButton.BackColor = license.HasSms ? Purple : Color.FromArgb(214, 211, 222);
            smsButton.ForeColor = license.HasSms ? Color.White : Ink;
        }

        /// <summary>
        /// Any index other than 1, including -1, counts as Gmail.
        /// </summary>
        private string Provider() { return providerBox.SelectedIndex == 1 ? "brevo" : "gmail"; }

        /// <summary>
        /// Lists only the saved accounts of the current provider and selects the one whose Key
        /// equals selectKey. If none matches, the first one is selected; an empty list leaves
        /// nothing selected, which SendInvitations rejects.
        /// </summary>
        private void RefreshAccounts(string selectKey) {
            bool brevo = Provider() == "brevo";
            smtpLabel.Text = brevo ? "SMTP: smtp-relay.brevo.com:587 · login и SMTP key од Brevo > SMTP & API" : "SMTP: smtp.gmail.com:587 · Google App Password";
            accountBox.Items.Clear();
            foreach (EmailAccount account in CredentialStore.LoadAccounts()) {
                if (account.Provider != Provider()) continue;
                accountBox.Items.Add(account);
                if (account.Key == selectKey) accountBox.SelectedItem = account;
            }
            if (accountBox.SelectedIndex < 0 && accountBox.Items.Count > 0) accountBox.SelectedIndex = 0;
        }

        private void ActivateClick(object sender, EventArgs e) {
            using (ActivationForm form = new ActivationForm(license.Reason, false)) {
                if (form.ShowDialog(this) != DialogResult.OK) return;
            }
            LicenseInfo stored = LicenseManager.LoadStored();
            // An invalid stored licence leaves the current one in place, but the label is
            // refreshed either way.
            if (stored.Valid) license = stored;
            RefreshLicense();
        }

        private void AccountsClick(object sender, EventArgs e) {
            EmailAccount current = accountBox.SelectedItem as EmailAccount;
            using (EmailAccountsDialog dialog = new EmailAccountsDialog(Provider(), current == null ? "" : current.Email, current == null ? "" : current.Login, "")) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The key's "brevo|" prefix picks the provider. Changing the index may reload the
                // list first; the explicit call then selects the returned account.
                providerBox.SelectedIndex = dialog.SelectedKey.StartsWith("brevo|") ? 1 : 0;
                RefreshAccounts(dialog.SelectedKey);
            }
        }

        private void MessageClick(object sender, EventArgs e) {
            using (EmailMessageDialog dialog = new EmailMessageDialog(subject, body, html, linkBox.Text, includeLink)) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The dialog's link replaces the main window's link box, so both show one shared
                // link.
                subject = dialog.Subject; body = dialog.Body; html = dialog.Html; includeLink = dialog.IncludeLink; linkBox.Text = dialog.Link;
            }
        }

        private async void ExcelClick(object sender, EventArgs e) {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Excel (*.xlsx)|*.xlsx" }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try {
                    // The await leaves the UI responsive while the engine reads the workbook; the
                    // grid is filled after it returns, and any failure, including one from the
                    // engine, is shown in the warning box.
                    FillRecipients(await ImportRecipients(dialog.FileName));
                    statusLabel.Text = "Вчитани примачи: " + grid.Rows.Count;
                } catch (Exception error) {
                    MessageBox.Show(this, error.Message, "Excel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>The name and e-mail rows of the workbook's first sheet, read by the engine.</summary>
        private Task<Dictionary<string, object>> ImportRecipients(string path) {
            return RunEngine("email-import " + SmsInvitationForm.Quote(path) + " --sheet \"\"", null);
        }

        private void FillRecipients(Dictionary<string, object> result) {
            grid.Rows.Clear();
            // JavaScriptSerializer returns JSON arrays as ArrayList and objects as
            // Dictionary<string, object>. If "records" is missing, the lookup throws, and
            // ExcelClick shows that error.
            foreach (object item in (System.Collections.ArrayList)result["records"]) {
                Dictionary<string, object> record = (Dictionary<string, object>)item;
                grid.Rows.Add(Convert.ToString(record["name"]), Convert.ToString(record["email"]));
            }
        }

        public bool TableSelfTest(string path) {
            // Blocks until the import finishes.
            FillRecipients(ImportRecipients(path).GetAwaiter().GetResult());
            return grid.Rows.Count > 0;
        }

        private void SendClick(bool test) {
            Cursor = Cursors.WaitCursor;
            try {
                int sent = SendInvitations(test);
                // skipped is the count from the send that just finished.
                statusLabel.Text = test ? "Тест пораката е испратена." : "Испратени покани: " + sent + ", прескокнати редови без e-mail адреса: " + skipped;
            } catch (Exception error) {
                statusLabel.Text = error.Message;
                MessageBox.Show(this, error.Message, "E-mail", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            } finally {
                Cursor = Cursors.Default;
                // Runs after a failure too, so the trial counters include any messages that went
                // out before the error.
                RefreshLicense();
            }
        }

        /// <summary>
        /// Sends the test to the sender's own address, or the invitations to the table through the
        /// provider's accounts in order, starting with the chosen one, each up to its limit. A trial
        /// counts the test before it goes and the invitations after, within what it has left.
        /// </summary>
        internal int SendInvitations(bool test) {
            EmailAccount chosen = accountBox.SelectedItem as EmailAccount;
            if (chosen == null) throw new Exception("Додајте e-mail сметка преку „Сметки…“.");
            if (!license.Valid) throw new Exception(license.Reason);
            // A paid licence has no cap, so int.MaxValue means unlimited.
            int allowed = int.MaxValue;
            if (license.IsTrial) {
                TrialStatus trial = TrialManager.Current();
                if (!trial.Valid) throw new Exception(trial.Reason);
                // The test is counted before it is sent, so a failed test still uses one. For a
                // test, allowed stays at int.MaxValue and passes the check below.
                if (test) TrialManager.AddEmailTest();
                else allowed = TrialManager.EmailLimit - trial.EmailSent;
                if (allowed <= 0) throw new Exception("Пробниот лимит од " + TrialManager.EmailLimit + " e-mail пораки е искористен.");
            }
            if (test) {
                using (SmtpClient client = Client(chosen)) Send(client, chosen, chosen.Email, chosen.Email);
                return 1;
            }
            if (grid.Rows.Count == 0) throw new Exception("Вчитајте примачи од Excel.");
            List<EmailAccount> order = new List<EmailAccount> { chosen };
            // The chosen account goes first, then the others in list order. The list holds only
            // the current provider's accounts, so a send never mixes providers.
            foreach (EmailAccount account in accountBox.Items) if (account != chosen) order.Add(account);
            int sent = 0, row = 0;
            skipped = 0;
            try {
                foreach (EmailAccount account in order) {
                    // The next account is used only while rows remain and the trial allowance is
                    // not used up.
                    if (row >= grid.Rows.Count || sent >= allowed) break;
                    using (SmtpClient client = Client(account))
                        for (int used = 0; used < account.Limit && row < grid.Rows.Count && sent < allowed; row++) {
                            string address = Convert.ToString(grid.Rows[row].Cells[1].Value);
                            if (!Usable(address)) { skipped++; continue; }
                            Send(client, account, Convert.ToString(grid.Rows[row].Cells[0].Value), address);
                            used++; sent++;
                        }
                }
            } finally {
                // Records every message that went out even when an SMTP error throws partway, so
                // partial sends still count against the trial.
                if (license.IsTrial) TrialManager.AddEmailSent(sent);
            }
            return sent;
        }

        /// <summary>Whether the cell holds an e-mail address that a message can be sent to.</summary>
        private static bool Usable(string address) {
            // Convert.ToString turns an empty cell into "", and MailAddress rejects that with
            // ArgumentException; malformed text raises FormatException.
            try { return new MailAddress(address).Address.Length > 0; } catch (FormatException) { return false; } catch (ArgumentException) { return false; }
        }

        /// <summary>The provider's SMTP server with the account's login, one for all of its messages.</summary>
        private static SmtpClient Client(EmailAccount account) {
            // Port 587 with EnableSsl makes SmtpClient upgrade the connection with STARTTLS.
            SmtpClient client = new SmtpClient(account.Provider == "brevo" ? "smtp-relay.brevo.com" : "smtp.gmail.com", 587);
            client.EnableSsl = true;
            client.Credentials = new NetworkCredential(account.Login, account.Password);
            // The standard mailSettings of the program's .config may point delivery at a pickup
            // folder; Mono's SmtpClient does not read that section itself.
            SmtpSection settings = ConfigurationManager.GetSection("system.net/mailSettings/smtp") as SmtpSection;
            // With a pickup folder, messages are written there as files instead of going to the
            // server, so SSL is turned off.
            if (settings != null && settings.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory) {
                client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                client.PickupDirectoryLocation = settings.SpecifiedPickupDirectory.PickupDirectoryLocation;
                client.EnableSsl = false;
            }
            return client;
        }

        private void Send(SmtpClient client, EmailAccount account, string name, string address) {
            // When the link is not included, {линк} is replaced with empty text.
            string link = includeLink ? linkBox.Text.Trim() : "";
            // Each call fills in the event name, trimmed, the recipient's name from column 0, and
            // the link.
            Func<string, string> render = text => text.Replace("{настан}", eventBox.Text.Trim()).Replace("{име_презиме}", name).Replace("{линк}", link);
            // The sender is the account's own address; the recipient's name from the table becomes
            // the display name.
            using (MailMessage mail = new MailMessage(new MailAddress(account.Email), new MailAddress(address, name))) {
                mail.Subject = render(subject); mail.Body = render(body); mail.IsBodyHtml = html;
                // UTF-8 for subject and body keeps Cyrillic text intact.
                mail.SubjectEncoding = Encoding.UTF8; mail.BodyEncoding = Encoding.UTF8;
                client.Send(mail);
            }
        }

        private void SmsClick(object sender, EventArgs e) {
            if (!license.HasSms) {
                using (ActivationForm form = new ActivationForm(license.IsTrial ? license.Reason : "SMS поканите бараат пакет „Основна + SMS“.", true)) {
                    if (form.ShowDialog(this) != DialogResult.OK) return;
                }
                // Unlike ActivateClick, this takes the stored licence even if it does not
                // validate.
                license = LicenseManager.LoadStored();
                RefreshLicense();
                // The installed setup opens its phone guide for the new SMS add-on.
                string setup = Path.Combine(Application.StartupPath, "GalraVan.exe");
                // Starts the setup only if it sits in the program's folder, passing
                // "--sms-upgrade".
                if (File.Exists(setup)) Process.Start(setup, "--sms-upgrade");
                return;
            }
            // Passes RunEngine and StopEngine as delegates, so the SMS window uses the same engine
            // field and lock as this form.
            using (SmsInvitationForm form = new SmsInvitationForm(RunEngine, StopEngine, eventBox.Text.Trim(), license.IsTrial)) {
                form.ShowDialog(this);
            }
            // Refreshes after the SMS window closes, so the label shows the SMS usage.
            RefreshLicense();
        }

        public static JavaScriptSerializer CreateJsonSerializer() {
            // MaxJsonLength is raised so that large engine output deserialises without hitting the
            // serializer's default length limit.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        public static bool LargeJsonSelfTest() {
            JavaScriptSerializer serializer = CreateJsonSerializer();
            string text = new string('а', 3000000);
            string json = serializer.Serialize(new Dictionary<string, object> { { "text", text } });
            // Passes only if the JSON is longer than a default serializer allows and it
            // round-trips the text unchanged.
            return json.Length > new JavaScriptSerializer().MaxJsonLength && (string)serializer.Deserialize<Dictionary<string, object>>(json)["text"] == text;
        }

        public async Task<bool> SmsUsbSelfTest() {
            try {
                // Any failure of the engine's "sms-check" command, whether an error key, a
                // non-zero exit or unreadable output, results in false.
                await RunEngine("sms-check", null).ConfigureAwait(false);
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Runs the engine with the command text as its arguments in the program's folder, the
        /// password (when given) on its input, and reads the one JSON object it prints.
        /// </summary>
        private Task<Dictionary<string, object>> RunEngine(string command, string password) {
            return Task.Run(() => {
                // The executable is whatever path EmbeddedEngine.Ensure returns; the command text
                // is passed as the argument string as is.
                ProcessStartInfo info = new ProcessStartInfo(EmbeddedEngine.Ensure(), command) {
                    WorkingDirectory = Application.StartupPath, UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
                };
                using (Process process = Process.Start(info)) {
                    // Recorded so that StopEngine can kill this process while the pool thread
                    // waits on it.
                    lock (engineLock) engine = process;
                    try {
                        // The password is sent as the first input line. Input is closed in every
                        // case, so the engine sees the end of input and does not wait for more.
                        if (password != null) process.StandardInput.WriteLine(password);
                        process.StandardInput.Close();
                        // stderr is drained asynchronously while stdout is read to the end, so
                        // neither pipe can fill up and stall the engine.
                        Task<string> errors = process.StandardError.ReadToEndAsync();
                        string output = process.StandardOutput.ReadToEnd().Trim();
                        process.WaitForExit();
                        Dictionary<string, object> result = null;
                        // Output that cannot be parsed leaves result null and falls through to the
                        // exit-code error below.
                        try { result = CreateJsonSerializer().Deserialize<Dictionary<string, object>>(output); } catch { }
                        // An "error" key in the JSON takes precedence over the exit code.
                        if (result != null && result.ContainsKey("error")) throw new Exception(Convert.ToString(result["error"]));
                        if (process.ExitCode != 0 || result == null) {
                            string detail = (errors.Result + " " + output).Trim();
                            // For example, exit code 2 with empty stderr and output gives the
                            // message ending in "(2).".
                            throw new Exception("Механизмот заврши со грешка (" + process.ExitCode + ")" + (detail == "" ? "." : ": " + detail));
                        }
                        return result;
                    } finally {
                        // Cleared even when an exception is thrown, so StopEngine never kills a
                        // process that has already been disposed.
                        lock (engineLock) engine = null;
                    }
                }
            });
        }

        private void StopEngine() {
            lock (engineLock) {
                // Errors from Kill, such as the process exiting between the check and the call,
                // are ignored. Holding the lock keeps RunEngine from clearing engine during the
                // call.
                try { if (engine != null && !engine.HasExited) engine.Kill(); } catch { }
            }
        }
    }
}
