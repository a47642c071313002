/*
 * Either runs the setup wizard or, with specific command-line arguments, performs a headless check
 * and reports the outcome as the process exit code. A plain launch with no arguments is refused
 * with exit code 30 when Payload reports the trial as already used. Test modes return 0 on success
 * and separate nonzero codes for a failed check and for an exception, so a script can tell them
 * apart. Arguments that match no mode fall through to the normal wizard.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace GalraVan
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Visual styles must be enabled before any form is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length == 0 && Payload.TrialInstallBlocked())
            {
                MessageBox.Show("Пробната верзија на Galsavio Connect веќе била инсталирана на овој компјутер и не може да се инсталира повторно.\r\n\r\nАко сте купиле лиценца, отворете ја постојната програма и изберете „Купи / активирај лиценца“.",
                    "Пробната верзија е веќе искористена", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 30;
            }

            if (args.Length == 1 && args[0] == "--self-test")
            {
                // Exit 0 when the check passes, 2 when it fails, 3 when it throws.
                try { return Payload.EmbeddedSelfTest() ? 0 : 2; }
                catch { return 3; }
            }
            else if (args.Length == 1 && args[0] == "--registry-self-test")
            {
                // Exit 0 when the check passes, 9 when it fails, 10 when it throws.
                try { return Payload.RegistrationSelfTest() ? 0 : 9; }
                catch { return 10; }
            }
            else if (args.Length == 2 && args[0] == "--extract-test")
            {
                try
                {
                    // Extracts into the folder given as the second argument. Exit 0 only if the
                    // MainAppPath, AdbPath and ApkPath files all exist afterwards, 4 if any is
                    // missing, 5 on an exception.
                    Payload.Install(args[1], false);
                    return File.Exists(Payload.MainAppPath(args[1])) && File.Exists(Payload.AdbPath(args[1])) && File.Exists(Payload.ApkPath(args[1])) ? 0 : 4;
                }
                catch { return 5; }
            }
            else if (args.Length == 2 && args[0] == "--phone-probe")
            {
                try
                {
                    // The second argument goes straight to Detect as the tool path, in the same
                    // position where the wizard passes Payload.AdbPath; exit 0 if compatible, 6 if
                    // not, 7 on an exception.
                    PhoneInfo phone = PhoneTools.Detect(args[1]);
                    return phone.Compatible ? 0 : 6;
                }
                catch { return 7; }
            }
            else if (args.Length == 1 && args[0] == "--sms-upgrade")
            {
                // Without the installed main app the upgrade cannot proceed, so the full wizard
                // from step 0 runs instead; both branches exit 0 whatever the user did.
                if (!File.Exists(Payload.MainAppPath(Payload.DefaultInstallRoot())))
                {
                    MessageBox.Show("Прво инсталирајте ја Windows апликацијата.", "Galsavio Connect", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Application.Run(new SetupForm(0));
                }
                else Application.Run(new SetupForm(2, true, true));
                return 0;
            }
            else if (args.Length == 3 && (args[0] == "--snapshot" || args[0] == "--snapshot-basic" || args[0] == "--snapshot-upgrade"))
            {
                try
                {
                    // A non-numeric step leaves step at 0, and SetupForm clamps any other value to
                    // 0 to 4; args[2] is the image output path.
                    int step; int.TryParse(args[1], out step);
                    // --snapshot-basic forces the basic path, --snapshot-upgrade uses upgrade
                    // mode, and plain --snapshot lets the step decide, with 2 or above meaning the
                    // SMS path.
                    SetupForm form = args[0] == "--snapshot-basic" ? new SetupForm(step, false) : args[0] == "--snapshot-upgrade" ? new SetupForm(step, true, true) : new SetupForm(step);
                    // Off-screen rendering avoids saving a screenshot of neighboring
                    // windows captured by BitBlt/CopyFromScreen.
                    form.ShowInTaskbar = false;
                    form.StartPosition = FormStartPosition.Manual;
                    form.Location = new Point(-30000, -30000);
                    form.Show();
                    // Processes pending messages so the shown form is laid out before DrawToBitmap
                    // renders the whole window into a bitmap of its outer size; any exception in
                    // this mode exits 8.
                    Application.DoEvents();
                    using (Bitmap bitmap = new Bitmap(form.Width, form.Height))
                    {
                        form.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                        FormSnapshot.DrawChildren(form, bitmap);
                        bitmap.Save(args[2]);
                    }
                    form.Close();
                    return 0;
                }
                catch { return 8; }
            }
            // No recognized mode: run the normal wizard from the welcome page.
            Application.Run(new SetupForm(0));
            return 0;
        }
    }
}
