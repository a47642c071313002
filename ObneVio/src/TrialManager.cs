/*
 * Runs a one-time seven-day trial per machine and user, counting e-mails sent, test e-mails and
 * SMS segments. The state is a pipe-separated record encrypted with Windows DPAPI for the current
 * user and written to three places, the current-user registry key, a local application-data file
 * and a common application-data file, each with its own started marker. LoadState takes the first
 * copy that decrypts and matches the installation ID, and BuildStatus turns it into a TrialStatus
 * after checking clock rollback and expiry. StartOrLoad creates state only when no copy and no
 * marker exists, and the Add methods refuse to count unless the trial is active.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ObneVio {
 /// <summary>
 /// Seven-day trial period with capped e-mail, test e-mail and SMS use.
 /// </summary>
 internal static class TrialManager {
  public const int TrialDays = 7;
  public const int EmailLimit = 100;
  public const int EmailTestLimit = 5;
  public const int SmsLimit = 100;

  /// <summary>
  /// Extra DPAPI entropy; a token protected with different entropy or by another Windows user fails
  /// to decrypt and is treated as absent.
  /// </summary>
  private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GalsaNix.Trial.1.9.11");
  private const string RegistryPath = @"Software\GalsavioDesign\GalsaNix\Trial";
  /// <summary>
  /// When set, Current returns this status instead of reading storage; it lives only in memory for
  /// this process.
  /// </summary>
  private static TrialStatus previewOverride;

  private static string LocalDirectory() {
   string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalsavioDesign Studio", "Certificate Studio");
   Directory.CreateDirectory(d);
   return d;
  }

  /// <summary>
  /// Unlike LocalDirectory this does not create the folder; SaveState creates it just before
  /// writing, and readers treat a missing file as empty.
  /// </summary>
  private static string CommonDirectory() {
   return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalsavioDesign Studio", "GalsaNix");
  }

  private static string LocalStatePath() { return Path.Combine(LocalDirectory(), "trial.dat"); }
  private static string LocalMarkerPath() { return Path.Combine(LocalDirectory(), "trial.used"); }
  private static string CommonStatePath() { return Path.Combine(CommonDirectory(), "trial.dat"); }
  private static string CommonMarkerPath() { return Path.Combine(CommonDirectory(), "trial.used"); }

  /// <summary>
  /// Field order must match the indexes TryDecode reads: version 1, installation ID, start and
  /// last-seen ticks, then the three counters.
  /// </summary>
  private static string Encode(TrialState state) {
   string plain = string.Join("|", new string[] {
    "1",
    state.InstallationId,
    state.StartedUtc.Ticks.ToString(CultureInfo.InvariantCulture),
    state.LastSeenUtc.Ticks.ToString(CultureInfo.InvariantCulture),
    state.EmailSent.ToString(CultureInfo.InvariantCulture),
    state.EmailTests.ToString(CultureInfo.InvariantCulture),
    state.SmsSegments.ToString(CultureInfo.InvariantCulture)
   });
   byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser);
   return Convert.ToBase64String(protectedBytes);
  }

  /// <summary>
  /// Returns false rather than throwing for anything that is not a well-formed version-1 record for
  /// this machine with non-negative counters: bad base64, failed decryption, wrong field count,
  /// unparsable numbers or another installation ID.
  /// </summary>
  private static bool TryDecode(string token, out TrialState state) {
   state = null;
   try {
    if (string.IsNullOrWhiteSpace(token)) return false;
    byte[] encrypted = Convert.FromBase64String(token.Trim());
    byte[] clear = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
    string plain = Encoding.UTF8.GetString(clear);
    string[] parts = plain.Split(new char[] { '|' });
    if (parts.Length != 7 || parts[0] != "1") return false;
    long started;
    if (!long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out started)) return false;
    long lastSeen;
    if (!long.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out lastSeen)) return false;
    int mails;
    if (!int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out mails)) return false;
    int tests;
    if (!int.TryParse(parts[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out tests)) return false;
    int sms;
    if (!int.TryParse(parts[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out sms)) return false;
    if (!string.Equals(parts[1], LicenseManager.CurrentInstallationId(), StringComparison.OrdinalIgnoreCase)) return false;
    if (mails < 0 || tests < 0 || sms < 0) return false;
    state = new TrialState { InstallationId = parts[1], StartedUtc = new DateTime(started, DateTimeKind.Utc), LastSeenUtc = new DateTime(lastSeen, DateTimeKind.Utc), EmailSent = mails, EmailTests = tests, SmsSegments = sms };
    return true;
   }
   catch {
    return false;
   }
  }

  /// <summary>
  /// A missing key or any registry error reads as an empty token, which TryDecode rejects.
  /// </summary>
  private static string ReadRegistryState() {
   try {
    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath, false)) {
     if (key == null) return "";
     return Convert.ToString(key.GetValue("State", ""), CultureInfo.InvariantCulture);
    }
   } catch { return ""; }
  }

  private static string ReadFile(string path) {
   try { return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : ""; }
   catch { return ""; }
  }

  /// <summary>
  /// Tries registry, then local file, then common file; the first valid copy wins even if a later
  /// copy holds higher counters.
  /// </summary>
  private static TrialState LoadState() {
   TrialState state;
   if (TryDecode(ReadRegistryState(), out state)) return state;
   if (TryDecode(ReadFile(LocalStatePath()), out state)) return state;
   if (TryDecode(ReadFile(CommonStatePath()), out state)) return state;
   return null;
  }

  /// <summary>
  /// Lets a trial whose state is lost or unreadable still count as used, so StartOrLoad does not
  /// begin a new one.
  /// </summary>
  private static bool AnyStartedMarker() {
   try {
    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath, false)) {
     if (key != null && Convert.ToInt32(key.GetValue("Started", 0), CultureInfo.InvariantCulture) == 1) return true;
    }
   } catch { }
   try { if (File.Exists(LocalMarkerPath())) return true; } catch { }
   try { if (File.Exists(CommonMarkerPath())) return true; } catch { }
   return false;
  }

  /// <summary>
  /// Registry and local file write failures throw to the caller; failures writing the common-folder
  /// copy are ignored.
  /// </summary>
  private static void SaveState(TrialState state) {
   string token = Encode(state);
   using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath)) {
    if (key == null) throw new Exception("Windows не дозволи зачувување на пробната лиценца.");
    key.SetValue("Started", 1, RegistryValueKind.DWord);
    key.SetValue("State", token, RegistryValueKind.String);
    key.SetValue("InstallationId", state.InstallationId, RegistryValueKind.String);
   }
   File.WriteAllText(LocalStatePath(), token, new UTF8Encoding(false));
   File.WriteAllText(LocalMarkerPath(), state.InstallationId, new UTF8Encoding(false));
   try {
    Directory.CreateDirectory(CommonDirectory());
    File.WriteAllText(CommonStatePath(), token, new UTF8Encoding(false));
    File.WriteAllText(CommonMarkerPath(), state.InstallationId, new UTF8Encoding(false));
   } catch { }
  }

  /// <summary>
  /// Checks run in order: no state, clock rollback, expiry; Valid is set only when all pass. With
  /// touch, LastSeenUtc moves to now and is saved, advancing the rollback reference.
  /// </summary>
  private static TrialStatus BuildStatus(TrialState state, bool touch) {
   TrialStatus status = new TrialStatus();
   if (state == null) {
    status.WasStarted = AnyStartedMarker();
    status.Reason = status.WasStarted ? "Пробниот период веќе бил активиран на овој компјутер и не може да се започне повторно. Внесете купена лиценца." : "Пробниот период не е започнат.";
    return status;
   }
   status.WasStarted = true;
   DateTime nowUtc = DateTime.UtcNow;
   status.StartedUtc = state.StartedUtc;
   status.ExpiresUtc = state.StartedUtc.AddDays(TrialDays);
   status.EmailSent = state.EmailSent;
   status.EmailTests = state.EmailTests;
   status.SmsSegments = state.SmsSegments;
   // Allows six hours of clock drift: a stored last-seen time more than six hours ahead of now
   // counts as the clock being set back and locks the trial even before expiry.
   if (nowUtc.AddHours(6) < state.LastSeenUtc) {
    status.Reason = "Датумот на компјутерот е вратен наназад. Пробниот период е заклучен; внесете купена лиценца.";
    return status;
   }
   if (nowUtc >= status.ExpiresUtc) {
    status.Reason = "Пробниот период од " + TrialDays + " дена е истечен. Податоците остануваат достапни, а за ново испраќање внесете купена лиценца.";
    return status;
   }
   status.Valid = true;
   // Rounds remaining time up and never shows fewer than 1, e.g. 2.1 days left shows 3 and ten
   // minutes left shows 1.
   status.DaysRemaining = Math.Max(1, (int) Math.Ceiling((status.ExpiresUtc - nowUtc).TotalDays));
   status.Reason = "Пробната верзија е активна уште " + status.DaysRemaining + " дена.";
   if (touch) {
    state.LastSeenUtc = nowUtc;
    SaveState(state);
   }
   return status;
  }

  /// <summary>
  /// A new state starts with zero counters and this machine's ID; touch is true, so each valid call
  /// also refreshes the last-seen time in every copy.
  /// </summary>
  public static TrialStatus StartOrLoad() {
   TrialState state = LoadState();
   if (state == null && !AnyStartedMarker()) {
    DateTime now = DateTime.UtcNow;
    state = new TrialState { InstallationId = LicenseManager.CurrentInstallationId(), StartedUtc = now, LastSeenUtc = now };
    SaveState(state);
   }
   return BuildStatus(state, true);
  }

  /// <summary>Read-only status. Never starts or consumes the one-time trial.</summary>
  public static TrialStatus Current() {
   if (previewOverride != null) return previewOverride;
   return BuildStatus(LoadState(), false);
  }

  public static void SetPreviewForCurrentProcess(TrialStatus status) {
   previewOverride = status;
  }

  /// <summary>
  /// Reloads from storage each time and ignores previewOverride, so counters are checked against
  /// persisted state; throws with the status reason when the trial isn't active.
  /// </summary>
  private static TrialState RequireActiveState() {
   TrialState state = LoadState();
   TrialStatus status = BuildStatus(state, false);
   if (!status.Valid) throw new Exception(status.Reason);
   return state;
  }

  /// <summary>
  /// Caps the stored count at EmailLimit instead of rejecting: 95 sent plus 10 stores 100.
  /// Non-positive counts return before the trial is even checked.
  /// </summary>
  public static void AddEmailSent(int count) {
   if (count <= 0) return;
   TrialState state = RequireActiveState();
   state.EmailSent = Math.Min(EmailLimit, state.EmailSent + count);
   state.LastSeenUtc = DateTime.UtcNow;
   SaveState(state);
  }

  /// <summary>
  /// With a limit of 5, a stored count of 5 throws before incrementing, so the sixth test is
  /// refused.
  /// </summary>
  public static void AddEmailTest() {
   TrialState state = RequireActiveState();
   if (state.EmailTests >= EmailTestLimit) throw new Exception("Дозволени се најмногу " + EmailTestLimit + " тест e-mail пораки во пробниот период.");
   state.EmailTests++;
   state.LastSeenUtc = DateTime.UtcNow;
   SaveState(state);
  }

  /// <summary>
  /// Unlike e-mails, a batch that would pass the limit is rejected whole: 95 used plus 6 throws,
  /// while 95 plus 5 stores 100.
  /// </summary>
  public static void AddSmsSegments(int count) {
   if (count <= 0) return;
   TrialState state = RequireActiveState();
   if (state.SmsSegments + count > SmsLimit) throw new Exception("Со ова испраќање ќе се надмине пробниот лимит од " + SmsLimit + " SMS-сегменти.");
   state.SmsSegments += count;
   state.LastSeenUtc = DateTime.UtcNow;
   SaveState(state);
  }

  /// <summary>
  /// SMS is available whenever the trial is valid, and Expires is the local calendar date of the
  /// UTC end time.
  /// </summary>
  public static LicenseInfo ToLicenseInfo(TrialStatus status) {
   return new LicenseInfo {
    Valid = status.Valid,
    IsTrial = true,
    Reason = status.Reason,
    Customer = "Пробен корисник",
    InstallationId = LicenseManager.CurrentInstallationId(),
    HasExpiry = true,
    Expires = status.ExpiresUtc.ToLocalTime().Date,
    Plan = "TRIAL",
    PlanDisplay = "Пробна верзија",
    HasSms = status.Valid
   };
  }
 }
}
