/*
 * Dispatches the process on its command-line arguments. A recognised switch either runs a headless
 * self-test and turns its outcome into an exit code, renders one form off-screen into a PNG file,
 * or reads and checks license data without showing a window. Each branch matches both the switch
 * and the exact argument count, so a switch given with the wrong number of arguments falls through
 * to normal startup. Normal startup uses a valid stored license if there is one. Otherwise it
 * starts or loads a trial, may offer activation, and then runs the main form with the license or
 * the trial's license info.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace ObneVio
{
    internal static class Program
    {
        /// <summary>
        /// WinForms needs a single-threaded apartment on the UI thread. Main returns an int so each
        /// branch can report success or its own failure code to whatever launched the process.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Visual styles and text rendering must be set before any form is created, which is
            // why these two calls run ahead of every branch, including the self-tests that build
            // forms.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length == 1 && args[0] == "--smoke-test")
            {
                try
                {
                    // Returns 0 only when EmbeddedEngine.Ensure returns a path that exists on
                    // disk, 2 when the path has no file, and 3 when Ensure throws.
                    return File.Exists(EmbeddedEngine.Ensure()) ? 0 : 2;
                }
                catch
                {
                    return 3;
                }
            }
            if (args.Length == 1 && args[0] == "--credential-crypto-test")
            {
                // Returns 0 for a passing credential self-test, 4 for a failing one and 5 if it
                // throws.
                try { return CredentialStore.SelfTest() ? 0 : 4; } catch { return 5; }
            }
            if (args.Length == 1 && args[0] == "--large-json-self-test")
            {
                // LargeJsonSelfTest is static, so no form instance is built here; 14 and 15
                // separate a false result from an exception.
                try { return MainForm.LargeJsonSelfTest() ? 0 : 14; }
                catch { return 15; }
            }
            if (args.Length == 1 && args[0] == "--sms-multiselect-self-test")
            {
                try
                {
                    // The stub engine answers every call with only "ok" set to true, so the form
                    // can be built without any real account or network.
                    Func<string, string, Task<Dictionary<string, object>>> stubEngine = (command, password) => Task.FromResult(new Dictionary<string, object>{{"ok", true}});
                    // The form is built but never shown, and the using block still disposes its
                    // handle; 10 means the multi-select check returned false, 11 that it threw.
                    using (var form = new SmsInvitationForm(stubEngine, () => { }, "Тест", false))
                        return form.MultiSelectSelfTest() ? 0 : 10;
                }
                catch { return 11; }
            }
            if (args.Length == 1 && args[0] == "--sms-search-sort-self-test")
            {
                try
                {
                    // This is the same stub as the multi-select test, built again so this branch
                    // stands alone; the exit codes here are 12 and 13.
                    Func<string, string, Task<Dictionary<string, object>>> stubEngine = (command, password) => Task.FromResult(new Dictionary<string, object>{{"ok", true}});
                    using (var form = new SmsInvitationForm(stubEngine, () => { }, "Тест", false))
                        return form.SearchSortSelectAllSelfTest() ? 0 : 12;
                }
                catch { return 13; }
            }
            if (args.Length == 1 && args[0] == "--sms-usb-self-test")
            {
                try
                {
                    using (var form = new MainForm())
                        return form.SmsUsbSelfTest().GetAwaiter().GetResult() ? 0 : 8;
                }
                catch
                {
                    return 9;
                }
            }
            if (args.Length == 2 && args[0] == "--table-self-test")
            {
                try
                {
                    using (var form = new MainForm())
                        return form.TableSelfTest(args[1]) ? 0 : 6;
                }
                catch
                {
                    return 7;
                }
            }
            if (args.Length == 2 && args[0] == "--snapshot")
            {
                var form = new MainForm();
                form.ShowInTaskbar = false;
                // A manual start position is needed for the Location below to take effect.
                form.StartPosition = FormStartPosition.Manual;
                // Placing the form at (-30000, -30000) keeps it out of sight while it still
                // creates its handles and lays out, which DrawToBitmap needs.
                form.Location = new Point(-30000, -30000);
                form.Show();
                // DoEvents lets pending layout and paint messages run once, so the controls have
                // their final sizes before the capture.
                Application.DoEvents();
                using (var bmp = new Bitmap(form.Width, form.Height))
                {
                    form.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                    // DrawChildren runs after DrawToBitmap on the same bitmap, so whatever it
                    // draws lands on top of the form's own rendering.
                    FormSnapshot.DrawChildren(form, bmp);
                    bmp.Save(args[1], ImageFormat.Png);
                }
                // A form shown modelessly is disposed by Close, so no using block is needed here.
                form.Close();
                return 0;
            }
            if (args.Length == 2 && args[0] == "--brevo-snapshot")
            {
                var form = new MainForm();
                // providerBox is a private instance field, read through reflection. If the field
                // is missing or is not a ComboBox, the branch returns 16 instead of throwing.
                FieldInfo providerField = typeof(MainForm).GetField("providerBox", BindingFlags.Instance | BindingFlags.NonPublic);
                ComboBox providerBox = providerField == null ? null : providerField.GetValue(form) as ComboBox;
                if (providerBox == null) return 16;
                // Index 1 selects the second provider entry before Show, so the form is laid out
                // and captured with that selection in place.
                providerBox.SelectedIndex = 1;
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-30000, -30000);
                form.Show();
                Application.DoEvents();
                using (var bmp = new Bitmap(form.Width, form.Height))
                {
                    form.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                    FormSnapshot.DrawChildren(form, bmp);
                    bmp.Save(args[1], ImageFormat.Png);
                }
                form.Close();
                return 0;
            }
            if (args.Length == 2 && args[0] == "--sms-snapshot")
            {
                // Unlike the test stub, this reader also sets distinct_recipients and segments,
                // both to zero, when the command is sms-usage; every other command gets only "ok".
                Func<string, string, Task<Dictionary<string, object>>> usageReader = (command, password) =>
                {
                    var value = new Dictionary<string, object>{{"ok", true}};
                    if (command == "sms-usage")
                    {
                        value["distinct_recipients"] = 0;
                        value["segments"] = 0;
                    }
                    return Task.FromResult(value);
                };
                var form = new SmsInvitationForm(usageReader, () => { }, "Стручен настан", false);
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-30000, -30000);
                form.Show();
                Application.DoEvents();
                using (var bmp = new Bitmap(form.Width, form.Height))
                {
                    form.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                    FormSnapshot.DrawChildren(form, bmp);
                    bmp.Save(args[1], ImageFormat.Png);
                }
                form.Close();
                return 0;
            }
            if (args.Length == 2 && args[0] == "--email-snapshot")
            {
                // The subject and body are fixed sample templates containing brace placeholders,
                // so the capture shows a filled editor instead of empty fields.
                var form = new EmailMessageDialog("Покана за {настан}", "Почитувани {име_презиме},\r\n\r\nВе покануваме на {настан}.\r\n\r\nОтворете ја анкетата:\r\n{линк}", false, "https://events.example/survey/", true);
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-30000, -30000);
                form.Show();
                Application.DoEvents();
                using (var bmp = new Bitmap(form.Width, form.Height))
                {
                    form.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                    FormSnapshot.DrawChildren(form, bmp);
                    bmp.Save(args[1], ImageFormat.Png);
                }
                form.Close();
                return 0;
            }
            if (args.Length == 2 && args[0] == "--activation-snapshot")
            {
                // Builds the activation form with a sample reason and the same false flag that
                // normal startup passes.
                var form = new ActivationForm("Лиценцата не е активирана.", false);
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-30000, -30000);
                form.Show();
                Application.DoEvents();
                using (var bmp = new Bitmap(form.Width, form.Height))
                {
                    form.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                    FormSnapshot.DrawChildren(form, bmp);
                    bmp.Save(args[1], ImageFormat.Png);
                }
                form.Close();
                return 0;
            }
            if (args.Length == 2 && args[0] == "--trial-snapshot")
            {
                // A seven-day trial with nonzero usage counters. The dates come from the clock, so
                // DaysRemaining is set directly to 7 and is not derived from them here.
                var trial = new TrialStatus { Valid = true, WasStarted = true, Reason = "Пробната верзија е активна уште 7 дена.", StartedUtc = DateTime.UtcNow, ExpiresUtc = DateTime.UtcNow.AddDays(7), DaysRemaining = 7, EmailSent = 12, EmailTests = 1, SmsSegments = 8 };
                // This runs before MainForm is constructed, so the preview is already registered
                // when the form's constructor runs.
                TrialManager.SetPreviewForCurrentProcess(trial);
                // ToLicenseInfo is the same conversion that normal startup uses when no license is
                // valid.
                var form = new MainForm(TrialManager.ToLicenseInfo(trial));
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-30000, -30000);
                form.Show();
                Application.DoEvents();
                using (var bmp = new Bitmap(form.Width, form.Height))
                {
                    form.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                    FormSnapshot.DrawChildren(form, bmp);
                    bmp.Save(args[1], ImageFormat.Png);
                }
                form.Close();
                return 0;
            }
            if (args.Length == 2 && args[0] == "--machine-id-file")
            {
                // Encoding.UTF8 writes a byte-order mark ahead of the ID. The branch returns 0 on
                // success and 8 on any exception.
                try { File.WriteAllText(args[1], LicenseManager.CurrentInstallationId(), Encoding.UTF8); return 0; }
                catch { return 8; }
            }
            if (args.Length == 3 && args[0] == "--license-validate")
            {
                try
                {
                    // ReadAllText strips a leading byte-order mark, but a trailing newline stays
                    // in the token passed to Validate.
                    string token = File.ReadAllText(args[1], Encoding.UTF8);
                    var info = LicenseManager.Validate(token, args[2]);
                    // Returns 0 for a valid result, 9 for an invalid one, and 10 if reading or
                    // validation throws.
                    return info.Valid ? 0 : 9;
                }
                catch { return 10; }
            }
            if (args.Length == 4 && args[0] == "--license-feature-validate")
            {
                try
                {
                    string token = File.ReadAllText(args[1], Encoding.UTF8);
                    var info = LicenseManager.Validate(token, args[2]);
                    // The expected plan is trimmed and upper-cased, so " sms" matches SMS, and any
                    // value other than SMS or BASE can never succeed. For example, a valid license
                    // with HasSms true gives 0 for SMS and 14 for BASE.
                    string expected = args[3].Trim().ToUpperInvariant();
                    bool ok = info.Valid && ((expected == "SMS" && info.HasSms) || (expected == "BASE" && !info.HasSms));
                    return ok ? 0 : 14;
                }
                catch { return 15; }
            }
            if (args.Length == 3 && args[0] == "--plan-snapshot")
            {
                // The plan is normalised the same way here, and any text other than SMS gives a
                // base-plan display with HasSms false.
                string plan = args[1].Trim().ToUpperInvariant();
                var info = new LicenseInfo { Valid = true, Customer = "Пример купувач", InstallationId = "DCS-1111-2222-3333-4444-5555", Plan = plan, HasSms = plan == "SMS", PlanDisplay = plan == "SMS" ? "Основна + SMS" : "Основна" };
                var form = new MainForm(info);
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-30000, -30000);
                form.Show();
                Application.DoEvents();
                using (var bmp = new Bitmap(form.Width, form.Height))
                {
                    form.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                    FormSnapshot.DrawChildren(form, bmp);
                    // The output path is the third argument here, since the second one names the
                    // plan.
                    bmp.Save(args[2], ImageFormat.Png);
                }
                form.Close();
                return 0;
            }
            var license = LicenseManager.LoadStored();
            // A valid stored license goes straight to the main form, and no trial is started or
            // loaded.
            if (license.Valid)
                Application.Run(new MainForm(license));
            else
            {
                var trial = TrialManager.StartOrLoad();
                if (!trial.Valid)
                {
                    // The activation dialog appears only when the trial is also invalid. Its
                    // message is the trial's reason followed by fixed guidance text.
                    using (var activation = new ActivationForm(trial.Reason + "\r\n\r\nВнесете купена лиценца или продолжете само со преглед на зачуваните податоци.", false))
                    {
                        // Only an OK result rereads the stored license, so a license activated in
                        // the dialog is picked up. Any other result leaves the license invalid.
                        if (activation.ShowDialog() == DialogResult.OK)
                            license = LicenseManager.LoadStored();
                    }
                }
                // When the license is still invalid, the trial's info is passed instead, so the
                // main form opens even when both the license and the trial are invalid.
                Application.Run(new MainForm(license.Valid ? license : TrialManager.ToLicenseInfo(trial)));
            }
            // Normal startup returns 0 once the main form closes, whatever the license state.
            return 0;
        }
    }
}
