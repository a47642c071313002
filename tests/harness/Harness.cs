// Test helper: runs the main program's trial rules, accounts dialog, e-mail sending and engine
// runner, which no switch of the program reaches alone. Exit 0 when the case holds, 1 when not, 2
// when it throws.
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ObneVio {
    /// <summary>
    /// Each case, named by the first argument, drives the program's own classes and returns whether
    /// the expected outcome held.
    /// </summary>
    internal static class Harness {
        /// <summary>
        /// Lets GetMethod and GetField reach private static and instance members by name. A renamed
        /// member gives null, and the following Invoke or GetValue then throws, so the case ends
        /// with exit 2.
        /// </summary>
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>
        /// Windows Forms expects a single-threaded apartment for the forms and dialogs the cases
        /// create.
        /// </summary>
        [STAThread]
        private static int Main(string[] args) {
            // A call with no arguments also ends here: a[0] throws, and the exception is printed.
            try { return Run(args) ? 0 : 1; } catch (Exception error) { Console.WriteLine(error); return 2; }
        }

        /// <summary>
        /// Exceptions from the invoked method arrive wrapped in TargetInvocationException. Throws
        /// still counts them, and Main prints the wrapper.
        /// </summary>
        private static object Call(Type type, object target, string name, params object[] args) {
            return type.GetMethod(name, Hidden).Invoke(target, args);
        }

        private static TrialState State() { return (TrialState)Call(typeof(TrialManager), null, "LoadState"); }

        private static void Save(TrialState state) { Call(typeof(TrialManager), null, "SaveState", state); }

        /// <summary>
        /// Any exception counts as the expected refusal, whatever its type.
        /// </summary>
        private static bool Throws(Action action) {
            try { action(); return false; } catch { return true; }
        }

        private static void Set(MainForm form, string field, string text) { ((TextBox)typeof(MainForm).GetField(field, Hidden).GetValue(form)).Text = text; }

        /// <summary>
        /// The second argument to RunEngine is passed as null. GetResult blocks until the task ends
        /// and rethrows its exception unwrapped.
        /// </summary>
        private static Dictionary<string, object> Engine(MainForm form, string command) {
            return ((Task<Dictionary<string, object>>)Call(typeof(MainForm), form, "RunEngine", command, null)).GetAwaiter().GetResult();
        }

        /// <summary>A started trial moved back by the given days, its last use moved by the given hours.</summary>
        private static void Shift(int days, int hours) {
            // Makes sure a trial exists before its stored state is loaded and shifted.
            TrialManager.StartOrLoad();
            TrialState state = State();
            // With days = -8 the start moves eight days back, beyond the seven days the
            // trial-start case expects right after starting.
            state.StartedUtc = state.StartedUtc.AddDays(days);
            // A positive number of hours puts the last use in the future. The clock-back case
            // expects this to be judged as a clock turned back.
            state.LastSeenUtc = DateTime.UtcNow.AddHours(hours);
            Save(state);
        }

        private static MainForm MailForm(string xlsx) {
            CredentialStore.SaveAccounts(new List<EmailAccount> {
                new EmailAccount { Email = "first@example.org", Password = "abcd efgh ijkl mnop", Limit = 1 },
                new EmailAccount { Email = "second@example.org", Password = "qrst uvwx yzab cdef", Limit = 5 }
            });
            MainForm form = new MainForm(TrialManager.ToLicenseInfo(TrialManager.StartOrLoad()));
            form.TableSelfTest(xlsx);
            Set(form, "eventBox", "Годишна конференција");
            Set(form, "linkBox", "https://events.example/s/1");
            return form;
        }

        private static bool Run(string[] a) {
            switch (a[0]) {
                case "trial-start": {
                    TrialStatus first = TrialManager.StartOrLoad(), again = TrialManager.StartOrLoad();
                    // The second StartOrLoad must keep the first start time, so a started trial is
                    // expected to be loaded, not restarted.
                    return first.Valid && first.DaysRemaining == 7 && again.Valid && again.StartedUtc == first.StartedUtc;
                }
                case "trial-expired": {
                    Shift(-8, 0);
                    TrialStatus status = TrialManager.StartOrLoad();
                    return !status.Valid && status.Reason.Contains("истечен") && Throws(TrialManager.AddEmailTest);
                }
                case "trial-clock-back": {
                    Shift(0, 7);
                    TrialStatus status = TrialManager.StartOrLoad();
                    return !status.Valid && status.Reason.Contains("вратен");
                }
                case "trial-email-limits": {
                    TrialManager.StartOrLoad();
                    // 98 + 5 = 103, yet the case expects 100, so the sent count is expected to be
                    // capped rather than the second call refused.
                    TrialManager.AddEmailSent(98); TrialManager.AddEmailSent(5);
                    for (int i = 0; i < TrialManager.EmailTestLimit; i++) TrialManager.AddEmailTest();
                    // This holds only when EmailTestLimit is 5 and the refused extra test leaves
                    // the count unchanged.
                    return TrialManager.Current().EmailSent == 100 && Throws(TrialManager.AddEmailTest) && TrialManager.Current().EmailTests == 5;
                }
                case "trial-sms-cap": {
                    TrialManager.StartOrLoad();
                    TrialManager.AddSmsSegments(95);
                    // This holds when 95 + 6 exceeds the SMS limit and the refused call leaves 95
                    // stored. With a limit of 100, SmsRemaining is then 100 − 95 = 5.
                    return Throws(() => TrialManager.AddSmsSegments(6)) && TrialManager.Current().SmsRemaining == 5;
                }
                case "email": {
                    MainForm form = MailForm(a[1]);
                    // The && runs the test send first, expecting one mail, then the real send,
                    // expecting three. The counters must end at three sent and one test.
                    bool sent = form.SendInvitations(true) == 1 && form.SendInvitations(false) == 3;
                    return sent && TrialManager.Current().EmailSent == 3 && TrialManager.Current().EmailTests == 1;
                }
                case "email-expired": {
                    Shift(-8, 0);
                    MainForm form = MailForm(a[1]);
                    // Shift runs before MailForm, so the form sees an expired trial. Both sends
                    // must throw, and nothing may be counted as sent.
                    return Throws(() => form.SendInvitations(true)) && Throws(() => form.SendInvitations(false)) && TrialManager.Current().EmailSent == 0;
                }
                case "accounts-update": {
                    CredentialStore.SaveAccounts(new List<EmailAccount> {
                        new EmailAccount { Email = "first@example.org", Password = "abcd efgh ijkl mnop" },
                        new EmailAccount { Email = "second@example.org", Password = "qrst uvwx yzab cdef" }
                    });
                    EmailAccountsDialog dialog = new EmailAccountsDialog("gmail", "", "", "");
                    // Shows the dialog and processes pending messages so it is created before the
                    // grid's rows and fields are touched.
                    dialog.Show(); Application.DoEvents();
                    DataGridView grid = (DataGridView)typeof(EmailAccountsDialog).GetField("grid", Hidden).GetValue(dialog);
                    // Selects the second saved account, so the click should update it rather than
                    // add a new one.
                    grid.CurrentCell = grid.Rows[1].Cells[0];
                    ((NumericUpDown)typeof(EmailAccountsDialog).GetField("limitBox", Hidden).GetValue(dialog)).Value = 7;
                    dialog.Controls.OfType<Button>().First(b => b.Text == "Додај / ажурирај").PerformClick();
                    // Expects the selection key to join the provider and the e-mail with "|", the
                    // selected row to still be that account, and the stored second account to hold
                    // the new limit of 7.
                    return dialog.SelectedKey == "gmail|second@example.org" && ((EmailAccount)grid.SelectedRows[0].Tag).Key == dialog.SelectedKey
                        && CredentialStore.LoadAccounts()[1].Limit == 7;
                }
                case "engine": {
                    MainForm form = new MainForm();
                    // ADB_STUB_STATE must be set; the job file and the send log are written into
                    // that folder.
                    string state = Environment.GetEnvironmentVariable("ADB_STUB_STATE"), job = Path.Combine(state, "job.json"), log = Path.Combine(state, "log.csv");
                    bool sheets = ((ArrayList)Engine(form, "sheets \"" + a[1] + "\"")["sheets"]).Contains("Гости");
                    ArrayList records = (ArrayList)Engine(form, "sms-import \"" + a[1] + "\" --sheet \"Гости\"")["records"];
                    List<object> items = new List<object>();
                    foreach (Dictionary<string, object> record in records)
                        items.Add(new Dictionary<string, object> { { "id", record["id"] }, { "source_row", record["source_row"] }, { "full_name", record["full_name"] }, { "phone", record["phone"] }, { "city", record["city"] }, { "message", "Покана за " + record["full_name"] } });
                    // Builds the send job from the imported records, one message per recipient,
                    // plus the log path the engine appends to.
                    File.WriteAllText(job, MainForm.CreateJsonSerializer().Serialize(new Dictionary<string, object> { { "items", items }, { "log_path", log } }), Encoding.UTF8);
                    ArrayList results = (ArrayList)Engine(form, "sms-send-file \"" + job + "\" --delay 5")["results"];
                    Dictionary<string, object> usage = Engine(form, "sms-usage");
                    bool allSent = results.Count == 2 && results.ToArray().All(r => (string)((Dictionary<string, object>)r)["status"] == "ИСПРАТЕНА");
                    // Expects the first phone in international form, two lines in the outbox, and
                    // a log of a header plus two rows. Usage must count two numbers and two
                    // segments.
                    return sheets && records.Count == 2 && (string)((Dictionary<string, object>)records[0])["phone"] == "+38970123456" && allSent
                        && File.ReadAllLines(Path.Combine(state, "outbox.txt")).Length == 2 && File.ReadAllLines(log).Length == 3
                        && (int)usage["distinct_recipients"] == 2 && (int)usage["segments"] == 2;
                }
                case "register": {
                    // Creates the product's key under the current user and sets only DisplayName;
                    // "registered" then checks just that the key exists.
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(TorriLia.ProductPaths.RegistryKey)) key.SetValue("DisplayName", "Galsavio Connect");
                    return true;
                }
                case "registered":
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(TorriLia.ProductPaths.RegistryKey)) return key != null;
            }
            // An unknown case name returns false, so the harness exits with 1.
            return false;
        }
    }
}
