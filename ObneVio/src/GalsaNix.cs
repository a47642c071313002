/*
 * Manages the sender e-mail accounts used for sending and extracts an embedded executable.
 * EmailAccountsDialog loads the stored list once when it is built, writes it back after every add,
 * remove and save, and exposes SelectedKey to the caller once it closes with OK. Each grid row
 * carries its EmailAccount in Tag, and selecting a row fills the edit fields through LoadSelected.
 * CredentialStore encrypts both its files with Windows DPAPI for the current user, and also keeps
 * an older single-sender file with its own Save, Load and Forget. EmbeddedEngine copies an
 * embedded executable to a temp folder, but only when the copy there differs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Text;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace ObneVio {
    internal sealed class EmailAccountsDialog : Form {
        /// <summary>
        /// The list is read from disk when the dialog is built. Edits change it in memory, and each
        /// change is written straight back to disk.
        /// </summary>
        private readonly List<EmailAccount> accounts = CredentialStore.LoadAccounts();
        private readonly DataGridView grid = new DataGridView();
        private readonly ComboBox providerBox = new ComboBox();
        private readonly TextBox emailBox = new TextBox(), loginBox = new TextBox(), passwordBox = new TextBox();
        private readonly NumericUpDown limitBox = new NumericUpDown();
        private readonly Label loginLabel = new Label(), passwordLabel = new Label();
        /// <summary>
        /// This is the Key of the account last loaded, added or defaulted. Callers should read it
        /// after the dialog returns OK.
        /// </summary>
        public string SelectedKey { get; private set; }
        public EmailAccountsDialog(string initialProvider, string initialEmail, string initialLogin, string initialPassword) {
            // When nothing is stored, the values passed in become a first account, provided both
            // the e-mail and the password are given. For "gmail" the login is forced to the
            // lowercased e-mail, spaces are stripped from the password, and the default limit is
            // 150 instead of 300. This account is only in memory until Add, Remove or Save writes
            // the list.
            if (accounts.Count == 0 && initialEmail.Trim() != "" && initialPassword.Trim() != "") {
                bool brevo = initialProvider == "brevo";
                accounts.Add(new EmailAccount { Provider = brevo ? "brevo" : "gmail", Email = initialEmail.Trim().ToLowerInvariant(), Login = brevo ? initialLogin.Trim() : initialEmail.Trim().ToLowerInvariant(), Password = brevo ? initialPassword.Trim() : initialPassword.Replace(" ", "").Trim(), Limit = brevo ? 300 : 150 });
            }
            Text = "E-mail сметки за испраќање";
            Width = 860; Height = 570; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; BackColor = Color.FromArgb(248, 245, 247); ForeColor = Color.FromArgb(23, 22, 41); Font = BrandResources.Font(9F, FontStyle.Regular);

            Label help = new Label { Text = "Зачувајте Google и/или Brevo сметки. Се користат по редослед, со посебен максимум за секоја сметка.", Left = 18, Top = 16, Width = 805, Height = 42, ForeColor = Color.FromArgb(53, 52, 111), Font = BrandResources.Font(9F, FontStyle.Bold) };
            grid.SetBounds(18, 62, 805, 225); grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false; grid.ReadOnly = true; grid.MultiSelect = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; grid.BackgroundColor = Color.White;
            grid.Columns.Add("provider", "Сервис"); grid.Columns.Add("email", "E-mail испраќач"); grid.Columns.Add("login", "SMTP login"); grid.Columns.Add("limit", "Максимум"); grid.Columns.Add("password", "Таен клуч");
            grid.Columns[0].FillWeight = 40; grid.Columns[2].FillWeight = 75; grid.Columns[3].FillWeight = 40; grid.Columns[4].FillWeight = 42;
            grid.SelectionChanged += delegate { LoadSelected(); };

            Label providerLabel = new Label { Text = "Сервис:", Left = 18, Top = 302, Width = 165, Height = 22, Font = BrandResources.Font(9F, FontStyle.Bold) };
            providerBox.SetBounds(18, 325, 165, 28); providerBox.DropDownStyle = ComboBoxStyle.DropDownList; providerBox.Items.AddRange(new object[] { "Google / Gmail", "Brevo" });
            providerBox.SelectedIndexChanged += delegate { UpdateProviderFields(); };
            Label senderLabel = new Label { Text = "E-mail испраќач:", Left = 200, Top = 302, Width = 260, Height = 22, Font = BrandResources.Font(9F, FontStyle.Bold) };
            emailBox.SetBounds(200, 325, 350, 28);
            Label limitLabel = new Label { Text = "Максимум пораки:", Left = 570, Top = 302, Width = 180, Height = 22, Font = BrandResources.Font(9F, FontStyle.Bold) };
            limitBox.SetBounds(570, 325, 120, 28); limitBox.Minimum = 1; limitBox.Maximum = 100000; limitBox.Value = 150;
            loginLabel.Text = "Brevo SMTP login:"; loginLabel.SetBounds(18, 368, 300, 22); loginLabel.Font = BrandResources.Font(9F, FontStyle.Bold);
            loginBox.SetBounds(18, 391, 385, 28);
            passwordLabel.Text = "Google App Password:"; passwordLabel.SetBounds(420, 368, 300, 22); passwordLabel.Font = BrandResources.Font(9F, FontStyle.Bold);
            passwordBox.SetBounds(420, 391, 403, 28); passwordBox.UseSystemPasswordChar = true;

            Button add = new RoundedButton { Text = "Додај / ажурирај", Left = 18, Top = 440, Width = 165, Height = 34, BackColor = Color.FromArgb(53, 52, 111), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            add.FlatAppearance.BorderSize = 0; add.Click += AddOrUpdate;
            Button remove = new RoundedButton { Text = "Отстрани избрана", Left = 195, Top = 440, Width = 165, Height = 34, BackColor = Color.FromArgb(248, 245, 247), ForeColor = Color.FromArgb(53, 52, 111), FlatStyle = FlatStyle.Flat };
            remove.Click += RemoveSelected;
            Button save = new RoundedButton { Text = "Зачувај", Left = 635, Top = 478, Width = 90, Height = 34, BackColor = Color.FromArgb(53, 52, 111), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            save.FlatAppearance.BorderSize = 0; save.Click += SaveAndClose;
            Button cancel = new RoundedButton { Text = "Откажи", Left = 735, Top = 478, Width = 88, Height = 34, DialogResult = DialogResult.Cancel, BackColor = Color.FromArgb(248, 245, 247), ForeColor = Color.FromArgb(53, 52, 111), FlatStyle = FlatStyle.Flat };
            Controls.AddRange(new Control[] { help, grid, providerLabel, providerBox, senderLabel, emailBox, limitLabel, limitBox, loginLabel, loginBox, passwordLabel, passwordBox, add, remove, save, cancel });
            CancelButton = cancel;
            // Setting the index here raises SelectedIndexChanged, so UpdateProviderFields runs
            // once before the grid is filled.
            providerBox.SelectedIndex = initialProvider == "brevo" ? 1 : 0;
            RefreshGrid();
        }

        private string SelectedProvider() { return providerBox.SelectedIndex == 1 ? "brevo" : "gmail"; }

        private void UpdateProviderFields() {
            bool brevo = SelectedProvider() == "brevo";
            // Only "brevo" accounts have their own login. For "gmail" the login box is hidden and
            // mirrors the e-mail, which matches what AddOrUpdate and SaveAccounts store.
            loginLabel.Visible = brevo; loginBox.Visible = brevo; passwordLabel.Text = brevo ? "Brevo SMTP key:" : "Google App Password:";
            if (!brevo) loginBox.Text = emailBox.Text.Trim().ToLowerInvariant();
            // The limit is reset to the provider default only while the form is empty, so
            // switching provider does not overwrite a value the user is editing.
            if (emailBox.Text.Trim() == "" && passwordBox.Text.Trim() == "") limitBox.Value = brevo ? 300 : 150;
        }

        private void RefreshGrid() {
            // Clearing and adding rows raises SelectionChanged, and LoadSelected then overwrites
            // SelectedKey. For that reason the key has to be captured before the grid is touched.
            string keep = SelectedKey;
            grid.Rows.Clear();
            foreach (EmailAccount account in accounts) {
                // The real password is never put in the grid. A fixed placeholder is shown
                // instead, and the limit is clamped to 1..100000 for display.
                int row = grid.Rows.Add(account.ProviderName, account.Email, account.Provider == "brevo" ? account.Login : "—", Math.Min(100000, Math.Max(1, account.Limit)), "Зачуван");
                grid.Rows[row].Tag = account;
            }
            // Refilling selects the first row; the account being edited is selected again, so the
            // grid, the fields and SelectedKey stay on it.
            foreach (DataGridViewRow row in grid.Rows) if (((EmailAccount)row.Tag).Key == keep) grid.CurrentCell = row.Cells[0];
        }

        private void LoadSelected() {
            // This guard skips the empty and partial selections that occur while the grid is being
            // rebuilt.
            if (grid.SelectedRows.Count != 1) return;
            EmailAccount account = grid.SelectedRows[0].Tag as EmailAccount;
            if (account == null) return;
            SelectedKey = account.Key;
            // This line raises UpdateProviderFields, which for "gmail" copies the old e-mail text
            // into loginBox. The next line then replaces both boxes with the stored values.
            providerBox.SelectedIndex = account.Provider == "brevo" ? 1 : 0;
            // The password box is cleared instead of being filled. If it is left empty,
            // AddOrUpdate keeps the stored password.
            emailBox.Text = account.Email; loginBox.Text = account.Login; passwordBox.Clear(); limitBox.Value = Math.Min(100000, Math.Max(1, account.Limit));
        }

        private void AddOrUpdate(object sender, EventArgs e) {
            string email = emailBox.Text.Trim().ToLowerInvariant();
            if (!email.Contains("@") || !email.Contains(".")) { MessageBox.Show(this, "Внесете валидна e-mail адреса.", "E-mail сметка", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            string provider = SelectedProvider(), login = provider == "brevo" ? loginBox.Text.Trim() : email;
            if (provider == "brevo" && login == "") { MessageBox.Show(this, "Внесете го SMTP login од Brevo > SMTP & API > SMTP.", "Brevo SMTP login", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // An existing entry matches on provider plus e-mail. The same address under "gmail"
            // and under "brevo" is therefore kept as two separate accounts.
            EmailAccount account = accounts.Find(item => item.Provider == provider && string.Equals(item.Email, email, StringComparison.OrdinalIgnoreCase));
            string pass = provider == "brevo" ? passwordBox.Text.Trim() : passwordBox.Text.Replace(" ", "").Trim();
            // A new account needs a password of at least 12 characters after trimming, and for
            // "gmail" after spaces are removed. An existing account may be updated with an empty
            // password box.
            if (account == null && pass.Length < 12) { MessageBox.Show(this, provider == "brevo" ? "Внесете го целиот Brevo SMTP key (не API key)." : "Внесете ја целата Google App Password за новата сметка.", "Таен клуч", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (account == null) { account = new EmailAccount(); accounts.Add(account); }
            account.Provider = provider; account.Email = email; account.Login = login; SelectedKey = account.Key;
            // An empty password leaves the stored one in place, so the limit or login can be
            // changed without re-entering the secret.
            if (pass != "") account.Password = pass;
            // Only an upper clamp is applied because limitBox already enforces a minimum of 1. The
            // list is saved before RefreshGrid, so disk and grid stay in step.
            account.Limit = Math.Min(100000, (int)limitBox.Value); passwordBox.Clear(); CredentialStore.SaveAccounts(accounts); RefreshGrid();
        }

        private void RemoveSelected(object sender, EventArgs e) {
            if (grid.SelectedRows.Count != 1) return;
            EmailAccount account = grid.SelectedRows[0].Tag as EmailAccount;
            if (account != null) accounts.Remove(account);
            // This saves even when nothing was selected or removed; the list is simply rewritten
            // unchanged.
            CredentialStore.SaveAccounts(accounts); RefreshGrid();
        }

        private void SaveAndClose(object sender, EventArgs e) {
            if (accounts.Count == 0) { MessageBox.Show(this, "Додајте најмалку една e-mail сметка.", "E-mail сметки", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // If no row was ever loaded or added, the first account becomes the selection returned
            // to the caller.
            if (SelectedKey == null || SelectedKey == "") SelectedKey = accounts[0].Key;
            CredentialStore.SaveAccounts(accounts); DialogResult = DialogResult.OK; Close();
        }
    }

    internal static class CredentialStore {
        /// <summary>
        /// This is extra entropy passed to DPAPI with both Protect and Unprotect. Changing it makes
        /// every existing file unreadable, and the loaders then return empty results.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GalsavioDesign.CertificateStudio.v1");
        /// <summary>
        /// This path belongs to the older single-sender file used by Save, Load and Forget. It is
        /// separate from the accounts list.
        /// </summary>
        private static string FilePath() {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalsavioDesign Studio", "Certificate Studio");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "gmail.credential");
        }

        private static string AccountsFilePath() {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalsavioDesign Studio", "Certificate Studio");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "gmail.accounts");
        }

        /// <summary>
        /// Each line is written as "v2", provider, then base64 of the e-mail, login and password,
        /// then the clamped limit, all separated by tabs. Base64 keeps tabs or newlines inside the
        /// values from breaking the format.
        /// </summary>
        public static void SaveAccounts(List<EmailAccount> accounts) {
            StringBuilder builder = new StringBuilder();
            foreach (EmailAccount account in accounts) {
                string provider = account.Provider == "brevo" ? "brevo" : "gmail";
                string email = (account.Email ?? "").Trim().ToLowerInvariant();
                string login = provider == "brevo" ? (account.Login ?? "").Trim() : email;
                string pass = provider == "brevo" ? (account.Password ?? "").Trim() : (account.Password ?? "").Replace(" ", "").Trim();
                // Incomplete entries are dropped silently. An account with no password, or a
                // "brevo" account with no login, never reaches disk and is gone on the next load.
                if (email == "" || pass == "" || (provider == "brevo" && login == "")) continue;
                builder.Append("v2").Append('\t').Append(provider).Append('\t').Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(email))).Append('\t').Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(login))).Append('\t').Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(pass))).Append('\t').Append(Math.Min(100000, Math.Max(1, account.Limit))).Append('\n');
            }
            byte[] raw = Encoding.UTF8.GetBytes(builder.ToString());
            // With CurrentUser scope, only the same Windows user can decrypt the file. Another
            // user, or a copy on another machine, fails in LoadAccounts and yields an empty list.
            byte[] protectedBytes = ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(AccountsFilePath(), protectedBytes);
        }

        public static List<EmailAccount> LoadAccounts() {
            List<EmailAccount> result = new List<EmailAccount>();
            // Any failure, such as decryption, bad base64 or I/O, discards all accounts, including
            // lines already parsed, and returns an empty list.
            try {
                string path = AccountsFilePath();
                if (!File.Exists(path)) return result;
                byte[] raw = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
                foreach (string line in Encoding.UTF8.GetString(raw).Split(new [] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
                    string[] parts = line.Split('\t');
                    int max;
                    // Three fields is the older layout: base64 sender, base64 password and limit,
                    // always read as "gmail" with the login equal to the sender. Lines matching
                    // neither layout are skipped.
                    if (parts.Length == 3 && int.TryParse(parts[2], out max)) {
                        string sender = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0]));
                        result.Add(new EmailAccount { Provider = "gmail", Email = sender, Login = sender, Password = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1])), Limit = Math.Min(100000, Math.Max(1, max)) });
                    } else if (parts.Length == 6 && parts[0] == "v2" && int.TryParse(parts[5], out max)) {
                        // Any provider text other than "brevo" is read as "gmail".
                        string provider = parts[1] == "brevo" ? "brevo" : "gmail";
                        string email = Encoding.UTF8.GetString(Convert.FromBase64String(parts[2]));
                        result.Add(new EmailAccount { Provider = provider, Email = email, Login = Encoding.UTF8.GetString(Convert.FromBase64String(parts[3])), Password = Encoding.UTF8.GetString(Convert.FromBase64String(parts[4])), Limit = Math.Min(100000, Math.Max(1, max)) });
                    }
                }
            } catch { return new List<EmailAccount>(); }
            return result;
        }

        /// <summary>
        /// An account with the same Key, compared case-insensitively, is removed and the new one is
        /// inserted at index 0. This puts the account first in list order, and the list order is
        /// the file order.
        /// </summary>
        public static void UpsertAccount(EmailAccount account) {
            List<EmailAccount> accounts = LoadAccounts();
            EmailAccount old = accounts.Find(item => string.Equals(item.Key, account.Key, StringComparison.OrdinalIgnoreCase));
            if (old != null) accounts.Remove(old);
            accounts.Insert(0, account);
            SaveAccounts(accounts);
        }

        public static void ForgetAccount(string provider, string sender) {
            // The key is built as provider, a pipe, and the trimmed lowercased sender. It is
            // matched against each stored Key without regard to case, and every match is removed.
            string key = (provider == "brevo" ? "brevo" : "gmail") + "|" + (sender ?? "").Trim().ToLowerInvariant();
            List<EmailAccount> accounts = LoadAccounts();
            accounts.RemoveAll(item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));
            SaveAccounts(accounts);
        }

        public static void Save(string sender, string password) {
            // The sender is lowercased, followed by a newline, then the password with its spaces
            // removed. Load splits on the first newline to recover the two parts.
            string raw = (sender ?? "").Trim().ToLowerInvariant() + "\n" + (password ?? "").Replace(" ", "").Trim();
            byte[] bytes = Encoding.UTF8.GetBytes(raw);
            byte[] protectedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(FilePath(), protectedBytes);
        }

        public static string Load(string sender) {
            try {
                string path = FilePath();
                if (!File.Exists(path)) return "";
                byte[] bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
                string[] parts = Encoding.UTF8.GetString(bytes).Split(new[] { '\n' }, 2);
                // A stored sender that differs, ignoring case and surrounding spaces, returns an
                // empty string. So does any read or decryption failure.
                if (parts.Length != 2 || !string.Equals(parts[0], (sender ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return "";
                return parts[1];
            } catch { return ""; }
        }

        public static void Forget() {
            string path = FilePath();
            if (File.Exists(path)) File.Delete(path);
        }

        /// <summary>
        /// This round-trips a known string through DPAPI with the same entropy and scope. It
        /// returns true only when the text comes back unchanged. Any failure raises an exception
        /// rather than returning false.
        /// </summary>
        public static bool SelfTest() {
            byte[] data = Encoding.UTF8.GetBytes("GalsavioDesign credential test");
            byte[] encrypted = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
            byte[] decrypted = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(decrypted) == "GalsavioDesign credential test";
        }
    }

    internal static class EmbeddedEngine {
        private static bool SameContent(Stream embedded, string file) {
            // A size mismatch returns early, before the stream is read. The hash comparison runs
            // only when the lengths are equal.
            if (!File.Exists(file) || new FileInfo(file).Length != embedded.Length) return false;
            using (SHA256 sha = SHA256.Create()) {
                embedded.Position = 0;
                byte[] first = sha.ComputeHash(embedded);
                // ComputeHash reads the stream to its end, so the position is rewound for the
                // caller.
                embedded.Position = 0;
                using (FileStream input = File.OpenRead(file)) {
                    byte[] second = sha.ComputeHash(input);
                    if (first.Length != second.Length) return false;
                    for (int i = 0; i < first.Length; i++) if (first[i] != second[i]) return false;
                    return true;
                }
            }
        }

        public static string Ensure() {
            // The folder name is fixed, so every run of this build reuses the same extracted file.
            string folder = Path.Combine(Path.GetTempPath(), "GalsavioDesign_CertificateStudio_1_2_0");
            string file = Path.Combine(folder, "certificate_engine.exe");
            Directory.CreateDirectory(folder);
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream source = assembly.GetManifestResourceStream("certificate_engine.exe")) {
                if (source == null) throw new Exception("Во апликацијата недостасува вградениот механизам.");
                // The copy in place is reused when its SHA-256 matches the resource, which avoids
                // rewriting it on every call.
                if (SameContent(source, file)) return file;
                source.Position = 0;
                // The resource is written to a ".new" file first and then moved over the target.
                // This way the final path never holds a half-written copy. File.Delete fails if
                // the existing file is in use.
                string temp = file + ".new";
                using (FileStream output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) source.CopyTo(output);
                if (File.Exists(file)) File.Delete(file);
                File.Move(temp, file);
            }
            return file;
        }
    }
}
