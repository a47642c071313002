/*
 * Checks and stores offline activation keys and shows the dialog for entering them. A key has the
 * form DCS1.payload.signature, with both parts base64url; Validate checks the RSA SHA-256
 * signature against the embedded public key, then parses the pipe-separated payload for version,
 * installation ID, expiry, customer and plan. The installation ID is a hash of the machine's
 * identity, so a key only validates on the machine it names. Activate writes the compacted key to
 * license.key only after it validates, LoadStored re-validates that file on each call, and
 * ActivationForm drives Activate from its key box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace ObneVio {
 /// <summary>Digitally signed local activation. Activation mode only verifies an offline RSA signature.</summary>
 internal sealed class LicenseInfo {
  /// <summary>
  /// Stays false unless Validate passes every check; the remaining fields are filled only on
  /// success, while Reason explains the outcome either way.
  /// </summary>
  public bool Valid;
  public bool IsTrial;
  public string Reason = "Лиценцата не е активирана.";
  public string Customer = "";
  public string InstallationId = "";
  public bool HasExpiry;
  public DateTime Expires;
  public string Plan = "BASE";
  public string PlanDisplay = "Основна";
  public bool HasSms;
  public string RawKey = "";
 }

 internal static class LicenseManager {
  // Public key only.
  private const string PublicKeyXml = "<RSAKeyValue><Modulus>scqcR8H21PgG3i/q2tuBbXXXm6dk+Uf5GQGDQAHuj5z/P1RD8Nhjsa2I7NIbdMzONpkGaenXSWTyjuPx95IfrRNUZlOlNUZtt6KmxMq0t7uvO2C5fQkYDjH7t7koSbEcdkZjVhxqwmAh/Eu3luCmrCwX8EzUsvoU5asGf+hIoetAXiPnx6ILQR2MnIRVCLO5PEh7hMNPXNW1EikWq8bGT4hTqxrQZwUIjhQuSOh+/8a6oGX3aRl5VXrKttwtTr98n3bI+PdEXEOwv8H2A5coFrbrctdVq/Ga93MH19KwpIo+geqgHiZEO6KF8YNzFT+6/D4vE4723huRs4843gwHWQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

  /// <summary>
  /// Creates the folder on every call so callers can write into it without checking;
  /// Directory.CreateDirectory does nothing if it already exists.
  /// </summary>
  private static string DirectoryPath() {
   string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalsavioDesign Studio", "Certificate Studio");
   Directory.CreateDirectory(dir);
   return dir;
  }
  private static string LicensePath() { return Path.Combine(DirectoryPath(), "license.key"); }

  /// <summary>
  /// Uses the registry MachineGuid, or machine name plus domain if that is blank or unreadable,
  /// trimmed and upper-cased behind a fixed purpose string, and hashes it with SHA-256. The first
  /// ten hash bytes become hex pairs with a dash before every second byte, giving DCS plus five
  /// dash-led groups of four hex digits, 28 characters in all.
  /// </summary>
  public static string CurrentInstallationId() {
   string machine = "";
   try {
    object value = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", "");
    if (value != null) machine = Convert.ToString(value, CultureInfo.InvariantCulture);
   } catch { }
   // This fallback depends on the machine and domain names, so renaming either changes the ID and
   // stops keys issued for the old ID from validating.
   if (String.IsNullOrWhiteSpace(machine)) machine = Environment.MachineName + "|" + Environment.UserDomainName;
   const string purpose = "GalsavioDesign.CertificateStudio.1.3";
   byte[] hash;
   using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes(purpose + "|" + machine.Trim().ToUpperInvariant()));
   StringBuilder sb = new StringBuilder("DCS");
   for (int i = 0; i < 10; i++) {
    if (i % 2 == 0) sb.Append('-');
    sb.Append(hash[i].ToString("X2", CultureInfo.InvariantCulture));
   }
   return sb.ToString();
  }

  /// <summary>
  /// Applied to both sides of the installation ID comparison, so case and spaces in a typed or
  /// issued ID don't matter.
  /// </summary>
  private static string NormalizeId(string value) {
   return (value ?? "").Trim().ToUpperInvariant().Replace(" ", "");
  }

  /// <summary>
  /// Strips all whitespace, including line breaks from a key pasted over several lines in the
  /// multi-line box; null gives an empty string.
  /// </summary>
  private static string CompactKey(string value) {
   StringBuilder sb = new StringBuilder();
   foreach (char ch in value ?? "") if (!Char.IsWhiteSpace(ch)) sb.Append(ch);
   return sb.ToString();
  }

  /// <summary>
  /// Turns base64url into standard base64 and pads to a multiple of four, e.g. a 10-character
  /// segment gets two '=' signs. Invalid input throws, and Validate's catch reports that as a
  /// damaged key.
  /// </summary>
  private static byte[] Base64UrlDecode(string value) {
   string v = value.Replace('-', '+').Replace('_', '/');
   while (v.Length % 4 != 0) v += "=";
   return Convert.FromBase64String(v);
  }

  /// <summary>
  /// Checks run in order: format, signature, payload version, installation ID, expiry date, plan;
  /// the first failure returns with Valid false and its own Reason. An empty key returns the
  /// default not-activated info, and any exception, such as bad base64 or a missing field, becomes
  /// the damaged-or-incomplete reason.
  /// </summary>
  public static LicenseInfo Validate(string key, string expectedInstallationId) {
   LicenseInfo info = new LicenseInfo();
   try {
    string compact = CompactKey(key);
    if (compact == "") return info;
    string[] parts = compact.Split(new char[] { '.' });
    // Splitting on dots must give exactly three parts, the first being the literal DCS1 prefix.
    if (parts.Length != 3 || parts[0] != "DCS1") {
     info.Reason = "Активацискиот клуч нема правилен формат.";
     return info;
    }
    byte[] payload = Base64UrlDecode(parts[1]);
    byte[] signature = Base64UrlDecode(parts[2]);
    // The signature is checked over the raw payload bytes before any field in them is parsed.
    using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
     // Keeps the imported public key out of the persistent key container.
     rsa.PersistKeyInCsp = false;
     rsa.FromXmlString(PublicKeyXml);
     if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) {
      info.Reason = "Активацискиот клуч не е издаден од GalsaNix.";
      return info;
     }
    }
    string[] fields = Encoding.UTF8.GetString(payload).Split(new char[] { '|' });
    // v1 keys always carry the SMS package; v2 keys name the plan in field 4.
    bool v1 = fields.Length == 4 && fields[0] == "1";
    bool v2 = fields.Length == 5 && fields[0] == "2";
    // Field count and version tag must agree: a 5-field payload tagged 1 is rejected, as is a
    // 4-field one tagged 2.
    if (!v1 && !v2) {
     info.Reason = "Верзијата на лиценцата не е поддржана.";
     return info;
    }
    string installationId = NormalizeId(fields[1]);
    if (installationId != NormalizeId(expectedInstallationId)) {
     info.Reason = "Клучот е издаден за друг компјутер.";
     return info;
    }
    DateTime expires = DateTime.MinValue;
    // The literal NEVER turns expiry off; any other value must be an exact yyyyMMdd date.
    bool hasExpiry = fields[2] != "NEVER";
    if (hasExpiry && !DateTime.TryParseExact(fields[2], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out expires)) {
     info.Reason = "Датумот во лиценцата не е важечки.";
     return info;
    }
    // Compares local calendar dates, so a key stays valid through its whole expiry day and fails
    // from the next day.
    if (hasExpiry && DateTime.Today > expires.Date) {
     info.Reason = "Лиценцата е истечена на " + expires.ToString("dd.MM.yyyy") + ".";
     return info;
    }
    // Field 3 holds the customer name as base64url UTF-8, so it can contain pipes or dots without
    // breaking the split; a blank name gets a generic label below.
    string customer = Encoding.UTF8.GetString(Base64UrlDecode(fields[3])).Trim();
    // v1 keys are forced to SMS; a v2 plan is trimmed and upper-cased, so "sms " is accepted as
    // SMS.
    string plan = v1 ? "SMS" : fields[4].Trim().ToUpperInvariant();
    if (plan != "BASE" && plan != "SMS") {
     info.Reason = "Пакетот во лиценцата не е поддржан.";
     return info;
    }
    info.Valid = true;
    info.Reason = "Лиценцата е активна.";
    info.Customer = customer == "" ? "Лиценциран корисник" : customer;
    info.InstallationId = installationId;
    info.HasExpiry = hasExpiry;
    info.Expires = expires;
    info.Plan = plan;
    info.HasSms = plan == "SMS";
    info.PlanDisplay = info.HasSms ? "Основна + SMS" : "Основна";
    // RawKey holds the whitespace-free form, which is what Activate writes to disk.
    info.RawKey = compact;
    return info;
   } catch {
    info.Reason = "Активацискиот клуч е оштетен или нецелосен.";
    return info;
   }
  }

  /// <summary>
  /// Returns the default not-activated info when no license.key exists and a read-error reason if
  /// the path or read throws; otherwise the stored key is fully re-validated against the current
  /// installation ID, so expiry and machine changes take effect on each load.
  /// </summary>
  public static LicenseInfo LoadStored() {
   try {
    string push = LicensePath();
    if (File.Exists(push)) return Validate(File.ReadAllText(push, Encoding.UTF8), CurrentInstallationId());
   } catch {
    return new LicenseInfo { Reason = "Зачуваната лиценца не може да се прочита." };
   }
   return new LicenseInfo();
  }

  /// <summary>
  /// Validates against this machine's ID and writes license.key only when the key passes, so an
  /// invalid, expired or foreign key leaves the stored key untouched. With requireSms, a valid BASE
  /// key is turned into a failure before the write, so it cannot replace a stored key either.
  /// </summary>
  public static LicenseInfo Activate(string key, bool requireSms) {
   LicenseInfo info = Validate(key, CurrentInstallationId());
   if (info.Valid) {
    if (requireSms && !info.HasSms) {
     info.Valid = false;
     info.Reason = "Овој клуч е за Основната верзија и не го активира SMS додатокот.";
     return info;
    }
   }
   if (info.Valid) {
    // Overwrites any earlier key, storing the compact form so LoadStored reads back exactly what
    // was validated.
    File.WriteAllText(LicensePath(), info.RawKey, Encoding.UTF8);
   }
   return info;
  }

  /// <summary>
  /// Plain activation accepts either plan.
  /// </summary>
  public static LicenseInfo Activate(string key) {
   return Activate(key, false);
  }
 }

 /// <summary>
 /// Modal dialog showing the installation ID to copy and taking a new key; it closes with
 /// DialogResult.OK only after a successful Activate, while Close or Escape gives Cancel.
 /// </summary>
 internal sealed class ActivationForm : Form {
  private readonly bool requireSms;
  private readonly TextBox keyBox = new TextBox();
  private readonly Label message = new Label();

  /// <summary>
  /// reason is shown in the message label at start; requireSms changes the title and intro text and
  /// is passed on to Activate.
  /// </summary>
  public ActivationForm(string reason, bool requireSms = false) {
   this.requireSms = requireSms;
   BrandResources.Initialize();
   Text = "GalsaNix — Активација";
   Width = 690; Height = 570; MinimumSize = new Size(690, 570); MaximumSize = new Size(690, 570);
   StartPosition = FormStartPosition.CenterScreen;
   FormBorderStyle = FormBorderStyle.FixedDialog;
   MaximizeBox = false; MinimizeBox = false;
   BackColor = Color.FromArgb(248, 245, 247); ForeColor = Color.FromArgb(23, 22, 41);
   Font = BrandResources.Font(9F, FontStyle.Regular);
   // Uses the executable's own icon, falling back to the generic application icon.
   Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath) ?? System.Drawing.SystemIcons.Application;

   Label title = new Label { Text = requireSms ? "АКТИВАЦИЈА НА SMS ДОДАТОК" : "АКТИВАЦИЈА НА ЛИЦЕНЦА", Left = 28, Top = 24, Width = 610, Height = 34, Font = BrandResources.Font(18F, FontStyle.Bold), ForeColor = Color.FromArgb(53, 52, 111) };
   Label intro = new Label { Text = requireSms ? "Внесете го клучот за пакетот „Основна + SMS“. Основниот клуч нема да биде заменет ако внесете погрешен пакет." : "За прва активација, продолжување или надградба внесете го новиот клуч. Неважечки клуч нема да ја замени тековната лиценца.", Left = 30, Top = 67, Width = 620, Height = 42 };

   Label idLabel = new Label { Text = "Инсталациски ID:", Left = 30, Top = 120, Width = 170, Height = 24, Font = BrandResources.Font(9F, FontStyle.Bold) };
   TextBox idBox = new TextBox { Left = 30, Top = 145, Width = 475, Height = 30, ReadOnly = true, Text = LicenseManager.CurrentInstallationId(), BackColor = Color.White };
   Button copy = StyledButton("Копирај ID", 515, 143, 125, Color.FromArgb(248, 245, 247), Color.FromArgb(53, 52, 111));
   // Clipboard errors are ignored, leaving the message label unchanged.
   copy.Click += (s, e) => { try { Clipboard.SetText(idBox.Text); message.Text = "Инсталацискиот ID е копиран."; } catch { } };

   Label keyLabel = new Label { Text = "Активациски клуч:", Left = 30, Top = 195, Width = 190, Height = 24, Font = BrandResources.Font(9F, FontStyle.Bold) };
   keyBox.Left = 30; keyBox.Top = 220; keyBox.Width = 610; keyBox.Height = 105; keyBox.Multiline = true; keyBox.ScrollBars = ScrollBars.Vertical; keyBox.BackColor = Color.White;
   keyBox.Font = new Font("Consolas", 8.5F);
   // The same label later shows the reason for a failed activation.
   message.Text = reason ?? "Лиценцата не е активирана."; message.Left = 30; message.Top = 335; message.Width = 610; message.Height = 105; message.ForeColor = Color.FromArgb(53, 52, 111);

   Button help = StyledButton("Помош", 30, 458, 120, Color.FromArgb(248, 245, 247), Color.FromArgb(53, 52, 111));
   help.Click += ShowActivationHelp;
   Button activate = StyledButton("Зачувај нов клуч", 350, 458, 160, Color.FromArgb(53, 52, 111), Color.White);
   // The button's DialogResult closes the dialog with Cancel without a handler, and CancelButton
   // below maps Escape to it too.
   Button cancel = StyledButton("Затвори", 520, 458, 120, Color.FromArgb(28, 27, 70), Color.White); cancel.DialogResult = DialogResult.Cancel;
   activate.Click += ActivateClick;
   CancelButton = cancel;
   Controls.AddRange(new Control[] { title, intro, idLabel, idBox, copy, keyLabel, keyBox, message, help, activate, cancel });
  }

  private void ShowActivationHelp(object sender, EventArgs e) {
   MessageBox.Show(this,
    "КАКО СЕ ПРОДОЛЖУВА ЛИЦЕНЦАТА\r\n\r\n" +
    "1. Притиснете „Копирај ID“ и испратете го ID-то до продавачот.\r\n" +
    "2. Продавачот издава нов клуч за договорениот период и пакет.\r\n" +
    "3. Залепете го целиот нов клуч во полето „Активациски клуч“.\r\n" +
    "4. Притиснете „Зачувај нов клуч“.\r\n\r\n" +
    "Проектите, логовите, испратените пораки, кликовите и e-mail сметките не се бришат. Тековниот клуч останува зачуван ако новиот клуч е погрешен, оштетен или е за друг компјутер.",
    "Помош за лиценца и реактивација", MessageBoxButtons.OK, MessageBoxIcon.Information);
  }

  /// <summary>
  /// All buttons share height 34, flat style and one border colour; only text, position, width and
  /// colours vary.
  /// </summary>
  private static Button StyledButton(string text, int left, int top, int width, Color back, Color fore) {
   Button b = new RoundedButton { Text = text, Left = left, Top = top, Width = width, Height = 34, BackColor = back, ForeColor = fore, FlatStyle = FlatStyle.Flat };
   b.FlatAppearance.BorderColor = Color.FromArgb(53, 52, 111); b.Font = BrandResources.Font(8.8F, FontStyle.Bold);
   return b;
  }

  /// <summary>
  /// On failure the reason appears in the label and a warning box and the dialog stays open for
  /// another try; on success it closes with OK.
  /// </summary>
  private void ActivateClick(object sender, EventArgs e) {
   LicenseInfo info = LicenseManager.Activate(keyBox.Text, requireSms);
   if (!info.Valid) {
    message.Text = info.Reason;
    MessageBox.Show(this, info.Reason, "Активацијата не успеа", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    return;
   }
   MessageBox.Show(this, "Лиценцата за „" + info.Customer + "“ е успешно активирана.", "Успешна активација", MessageBoxButtons.OK, MessageBoxIcon.Information);
   DialogResult = DialogResult.OK; Close();
  }
 }
}
