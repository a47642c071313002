using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using TorriLia;

namespace GalraVan
{
    /// <summary>
    /// The files that the setup carries as embedded resources and where they go under the install
    /// root, the uninstall registration, the shortcuts and the one-time trial check.
    /// </summary>
    internal static class Payload
    {
        private const string Guide = "УПАТСТВО_ИНСТАЛАЦИЈА.txt";
        private static readonly string[] Resources = { "GalsaNix.exe", "TelvaNo.exe", "adb.exe", "GalsavioConnectSMS.apk", Guide };

        public static string DefaultInstallRoot() { return ProductPaths.InstallRoot(); }
        public static string MainAppPath(string root) { return Path.Combine(root, "GalsaNix.exe"); }
        public static string AdbPath(string root) { return Path.Combine(root, "platform-tools", "adb.exe"); }
        public static string ApkPath(string root) { return Path.Combine(root, "android", "GalsavioConnectSMS.apk"); }
        public static string SmsSetupMarkerPath(string root) { return Path.Combine(root, "sms_ready.txt"); }

        private static string TargetPath(string root, string resource)
        {
            return resource == "adb.exe" ? AdbPath(root) : resource.EndsWith(".apk") ? ApkPath(root) : Path.Combine(root, resource);
        }

        /// <summary>
        /// Writes the payload and a copy of this setup into root; with register, also the uninstall
        /// entry and the desktop and start-menu shortcuts that the uninstaller removes.
        /// </summary>
        public static void Install(string root, bool register)
        {
            foreach (string name in Resources)
            {
                string target = TargetPath(root, name);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                using (FileStream output = File.Create(target)) source.CopyTo(output);
            }
            // The installed setup opens the phone guide when the main program gets an SMS licence.
            string setup = Assembly.GetExecutingAssembly().Location;
            File.Copy(setup, Path.Combine(root, Path.GetFileName(setup)), true);
            if (!register) return;
            Register(ProductPaths.RegistryKey, root);
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            Directory.CreateDirectory(desktop);
            WriteShortcut(Path.Combine(desktop, "Galsavio Connect.lnk"), MainAppPath(root));
            // Mono has no start menu and reports its folder as empty.
            string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            if (programs == "") return;
            string menu = Path.Combine(programs, "Galsavio Connect");
            Directory.CreateDirectory(menu);
            WriteShortcut(Path.Combine(menu, "Galsavio Connect.lnk"), MainAppPath(root));
            WriteShortcut(Path.Combine(menu, "Деинсталирај Galsavio Connect.lnk"), Path.Combine(root, "TelvaNo.exe"));
        }

        private static Dictionary<string, string> Registration(string root)
        {
            return new Dictionary<string, string> { { "DisplayName", "Galsavio Connect" }, { "InstallLocation", root }, { "UninstallString", "\"" + Path.Combine(root, "TelvaNo.exe") + "\"" } };
        }

        private static void Register(string keyPath, string root)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
                foreach (KeyValuePair<string, string> value in Registration(root)) key.SetValue(value.Key, value.Value);
        }

        /// <summary>
        /// A minimal shell link, written byte by byte since there is no COM under Mono: the header,
        /// then LinkInfo with the target's local path, then the terminal block.
        /// </summary>
        private static void WriteShortcut(string path, string target)
        {
            byte[] local = Encoding.Default.GetBytes(target + "\0");
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                w.Write(0x4C); w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray()); w.Write(2); w.Write(new byte[36]); w.Write(1); w.Write(new byte[12]);
                w.Write(0x1C + 0x11 + local.Length + 1); w.Write(0x1C); w.Write(1); w.Write(0x1C); w.Write(0x1C + 0x11); w.Write(0); w.Write(0x1C + 0x11 + local.Length);
                w.Write(0x11); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0);
                w.Write(local); w.Write((byte)0); w.Write(0);
            }
        }

        public static bool EmbeddedSelfTest()
        {
            foreach (string name in Resources)
                using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                    if (source == null || source.Length == 0) return false;
            return true;
        }

        /// <summary>Writes the registration under a scratch key, reads it back and deletes the key again.</summary>
        public static bool RegistrationSelfTest()
        {
            string scratch = ProductPaths.RegistryKey + "_SelfTest";
            string root = DefaultInstallRoot();
            try
            {
                Register(scratch, root);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(scratch))
                {
                    if (key == null) return false;
                    foreach (KeyValuePair<string, string> value in Registration(root))
                        if (!value.Value.Equals(key.GetValue(value.Key))) return false;
                    return true;
                }
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(scratch, false); }
        }

        /// <summary>
        /// True when the main program's trial already ran on this computer (its registry key or
        /// either trial.used marker) and no licence is stored.
        /// </summary>
        public static bool TrialInstallBlocked()
        {
            string data = ProductPaths.DataRoot();
            if (File.Exists(Path.Combine(data, "license.key"))) return false;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\GalsavioDesign\GalsaNix\Trial"))
                if (key != null && Convert.ToInt32(key.GetValue("Started", 0)) == 1) return true;
            string common = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalsavioDesign Studio", "GalsaNix");
            return File.Exists(Path.Combine(data, "trial.used")) || File.Exists(Path.Combine(common, "trial.used"));
        }
    }
}
