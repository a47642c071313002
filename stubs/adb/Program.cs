// STAND-IN for adb, the Android USB tool (the phone and the real adb are a device host that is not
// here). It answers only the adb commands that the setup's PhoneTools and the engine stand-in send,
// from the state folder named by the environment variable ADB_STUB_STATE:
//   device.txt    no file = no phone; lines key=value: serial, state (device or unauthorized) and
//                 the getprop properties, e.g. ro.product.model, ro.build.version.release/.sdk
//   packages.txt  installed packages, one a line ("install" adds the package that the file names)
//   granted.txt   granted permissions, "package permission" a line (edited as a person would grant
//                 them on the phone)
//   outbox.txt    each SMS the connector is asked to send, appended as "phone<TAB>text"
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

internal static class Program
{
    private static string state = "";

    private static int Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        state = Environment.GetEnvironmentVariable("ADB_STUB_STATE") ?? "";
        string devicePath = Path.Combine(state, "device.txt");
        Dictionary<string, string> device = state != "" && File.Exists(devicePath)
            ? File.ReadAllLines(devicePath).Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim())
            : null;
        if (args.Length > 0 && args[0] == "devices")
        {
            Console.WriteLine("List of devices attached");
            if (device != null) Console.WriteLine(device["serial"] + "\t" + device["state"]);
            Console.WriteLine();
            return 0;
        }
        if (args.Length < 3 || args[0] != "-s") return Fail("unknown command: " + string.Join(" ", args));
        if (device == null || device["serial"] != args[1]) return Fail("device '" + args[1] + "' not found");
        if (device["state"] != "device") return Fail("device unauthorized.");
        List<string> a = args.Skip(2).ToList();
        if (a[0] == "install")
        {
            // The placeholder package file names its package on a "package:" line.
            string package = File.ReadAllLines(a[a.Count - 1]).Where(l => l.StartsWith("package:")).Select(l => l.Substring(8).Trim()).FirstOrDefault();
            if (package == null) return Fail("Failure [INSTALL_FAILED_INVALID_APK]");
            if (!Lines("packages.txt").Contains(package)) File.AppendAllLines(Path.Combine(state, "packages.txt"), new[] { package });
            Console.WriteLine("Performing Streamed Install");
            Console.WriteLine("Success");
            return 0;
        }
        if (a[0] != "shell" || a.Count < 3) return Fail("unknown command: " + string.Join(" ", a));
        string command = a[1] + " " + a[2];
        string last = a[a.Count - 1];
        if (command == "getprop " + last) Console.WriteLine(device.ContainsKey(last) ? device[last] : "");
        else if (command == "pm list")
        {
            foreach (string package in Lines("packages.txt").Where(p => a.Count < 5 || p.Contains(last))) Console.WriteLine("package:" + package);
        }
        else if (command == "dumpsys package")
        {
            if (!Lines("packages.txt").Contains(last)) { Console.WriteLine("Unable to find package: " + last); return 0; }
            Console.WriteLine("Packages:\n  Package [" + last + "]\n    runtime permissions:");
            foreach (string line in Lines("granted.txt").Where(l => l.StartsWith(last + " "))) Console.WriteLine("      " + line.Substring(last.Length + 1).Trim() + ": granted=true");
        }
        else if (command == "am broadcast") return Broadcast(a);
        else return Fail("unknown shell command: " + string.Join(" ", a.Skip(1)));
        return 0;
    }

    /// <summary>
    /// The connector's send request: -n package/receiver, --es phone NUMBER, --es text_b64 TEXT.
    /// Result -1 means the connector sent the SMS.
    /// </summary>
    private static int Broadcast(List<string> a)
    {
        string package = a[a.IndexOf("-n") + 1].Split('/')[0];
        Dictionary<string, string> extras = new Dictionary<string, string>();
        for (int i = a.IndexOf("--es"); i >= 0 && i + 2 < a.Count; i = a.IndexOf("--es", i + 1)) extras[a[i + 1]] = a[i + 2];
        Console.WriteLine("Broadcasting: Intent { act=" + a[a.IndexOf("-a") + 1] + " cmp=" + a[a.IndexOf("-n") + 1] + " }");
        if (!Lines("packages.txt").Contains(package)) { Console.WriteLine("Broadcast completed: result=0"); return 0; }
        if (!Lines("granted.txt").Contains(package + " android.permission.SEND_SMS")) { Console.WriteLine("Broadcast completed: result=1, data=\"SEND_SMS permission denied\""); return 0; }
        string text = Encoding.UTF8.GetString(Convert.FromBase64String(extras["text_b64"]));
        File.AppendAllText(Path.Combine(state, "outbox.txt"), extras["phone"] + "\t" + text.Replace("\r", "").Replace("\n", "\\n") + "\n", new UTF8Encoding(false));
        Console.WriteLine("Broadcast completed: result=-1");
        return 0;
    }

    private static List<string> Lines(string name)
    {
        string path = Path.Combine(state, name);
        return File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l != "").ToList() : new List<string>();
    }

    private static int Fail(string message)
    {
        Console.Error.WriteLine("error: " + message);
        return 1;
    }
}
