/*
 * Finds the single phone attached over adb, reads its model, Android version and SDK level, and
 * then checks for, installs and inspects the connector app on it. Every call goes through Run,
 * which starts adb with its output redirected and throws when adb exits with a non-zero code.
 * Shell adds "-s" with the detected serial, so device commands reach that one phone even if others
 * are attached later. Detect has to come first, because the other public methods need the
 * PhoneInfo it returns, with Serial filled in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace GalraVan
{
    /// <summary>What the phone check found; Message says why the phone can't be used.</summary>
    internal sealed class PhoneInfo
    {
        /// <summary>
        /// Set to true only when Detect found exactly one authorised device whose SDK level is at
        /// least MinimumSdk; otherwise Message holds the reason.
        /// </summary>
        public bool Compatible;
        public string Message = "";
        public string Serial = "";
        public string Model = "";
        public string AndroidVersion = "";

        public string Summary()
        {
            // Model is still empty when Detect stopped before reading properties (no phone,
            // several phones, or an unauthorised one), so only the reason is shown.
            if (Model == "") return Message;
            string text = "Модел: " + Model + "\r\nAndroid: " + AndroidVersion;
            return Compatible ? text + "\r\nТелефонот е компатибилен ✓" : text + "\r\nНе е компатибилен: " + Message;
        }
    }

    /// <summary>Talks to the phone through the adb program given, reading its output.</summary>
    internal static class PhoneTools
    {
        private const string ConnectorPackage = "com.galsavio.connect.sms";
        /// <summary>Android 8.0.</summary>
        private const int MinimumSdk = 26;

        public static PhoneInfo Detect(string adbPath)
        {
            // "adb devices" prints a header line and then one "serial<TAB>state" line per device.
            // Skip(1) drops the header, and keeping only the two-part splits drops blank lines;
            // "ABC123\tdevice" becomes ["ABC123", "device"].
            List<string[]> devices = Run(adbPath, "devices").Split('\n').Skip(1).Select(l => l.Trim().Split('\t')).Where(p => p.Length == 2).ToList();
            if (devices.Count == 0) return new PhoneInfo { Message = "Не е пронајден телефон. Поврзете USB кабел и вклучете USB debugging." };
            if (devices.Count > 1) return new PhoneInfo { Message = "Поврзани се повеќе уреди. Оставете поврзан само еден телефон." };
            // Any state other than "device", such as an unauthorised phone, would make the shell
            // commands below fail.
            if (devices[0][1] != "device") return new PhoneInfo { Message = "Отклучете го телефонот и одобрете „Allow USB debugging“, па проверете повторно." };
            PhoneInfo phone = new PhoneInfo { Serial = devices[0][0] };
            phone.Model = Shell(adbPath, phone, "getprop ro.product.model").Trim();
            phone.AndroidVersion = Shell(adbPath, phone, "getprop ro.build.version.release").Trim();
            int sdk;
            // If the output is not a number, TryParse leaves sdk at 0, so the phone is reported as
            // incompatible rather than throwing. An output of "25" gives 25 < 26, which is also
            // too old.
            int.TryParse(Shell(adbPath, phone, "getprop ro.build.version.sdk").Trim(), out sdk);
            if (sdk < MinimumSdk) phone.Message = "потребен е Android 8.0 или понов.";
            else phone.Compatible = true;
            return phone;
        }

        public static bool ConnectorInstalled(string adbPath, PhoneInfo phone)
        {
            // The name after "pm list packages" acts as a filter that can also list packages whose
            // names only contain it, so one line must equal "package:" plus the name exactly.
            return Shell(adbPath, phone, "pm list packages " + ConnectorPackage).Split('\n').Any(l => l.Trim() == "package:" + ConnectorPackage);
        }

        public static void InstallConnector(string adbPath, PhoneInfo phone, string apkPath)
        {
            // "-r" replaces an existing install. The output must contain "Success"; otherwise
            // adb's text becomes the exception message.
            string output = Run(adbPath, "-s " + phone.Serial + " install -r \"" + apkPath + "\"");
            if (!output.Contains("Success")) throw new Exception(output.Trim());
        }

        public static bool HasSmsPermission(string adbPath, PhoneInfo phone)
        {
            // Returns false when the app is missing or the permission is not granted, because the
            // dumpsys text then lacks this exact entry.
            return Shell(adbPath, phone, "dumpsys package " + ConnectorPackage).Contains("android.permission.SEND_SMS: granted=true");
        }

        private static string Shell(string adbPath, PhoneInfo phone, string command)
        {
            return Run(adbPath, "-s " + phone.Serial + " shell " + command);
        }

        /// <summary>Runs adb and returns its output; a failing call throws with adb's message.</summary>
        private static string Run(string adbPath, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(adbPath, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd(), error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // stderr comes before stdout in the message, and both are trimmed together.
                if (process.ExitCode != 0) throw new Exception((error + output).Trim());
                return output;
            }
        }
    }
}
