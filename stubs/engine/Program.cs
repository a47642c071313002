// STAND-IN for the engine program certificate_engine.exe, which the main program carries as an
// embedded resource and which is not part of this project. It answers only the commands that the
// main program sends, each printing one JSON object; on failure {"error": "..."} and exit code 1:
//   sheets "FILE"                          the sheet names of an .xlsx
//   sms-import "FILE" --sheet "NAME"       SMS recipients (name, phone, city) of a sheet
//   email-import "FILE" --sheet "NAME"     e-mail recipients (name, e-mail) of a sheet
//   sms-check                              the phone, the connector and its SMS permission over adb
//   sms-send-file "JSON" --delay N         sends the messages of the file through adb and the connector
//   sms-usage                              this month's distinct numbers and SMS segments
// adb is looked for where the setup installs it: platform-tools\adb.exe under the working directory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml.Linq;

internal static class Program
{
    private const string Package = "com.galsavio.connect.sms";
    private const int MonthlyNumbers = 1000, MonthlySegments = 5000;
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    private static int Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        try { Console.WriteLine(Json.Serialize(Run(args))); return 0; }
        catch (Exception error) { Console.WriteLine(Json.Serialize(new Dictionary<string, object> { { "error", error.Message } })); return 1; }
    }

    private static Dictionary<string, object> Run(string[] a)
    {
        string command = a.Length > 0 ? a[0] : "";
        string option = a.Length > 3 ? a[3] : "";
        if (command == "sheets") return new Dictionary<string, object> { { "sheets", Workbook.SheetNames(a[1]) } };
        if (command == "sms-import" || command == "email-import") return Import(a[1], option, command == "sms-import");
        if (command == "sms-check") return new Dictionary<string, object> { { "ok", true }, { "serial", Device() } };
        if (command == "sms-send-file") return Send(a[1], option == "" ? 5 : int.Parse(option));
        if (command == "sms-usage") { Usage usage = new Usage(); return new Dictionary<string, object> { { "ok", true }, { "distinct_recipients", usage.Numbers.Count }, { "segments", usage.Segments } }; }
        throw new Exception("Непозната команда: " + command);
    }

    private static Dictionary<string, object> Import(string file, string sheet, bool sms)
    {
        List<KeyValuePair<int, Dictionary<int, string>>> rows = Workbook.Rows(file, ref sheet);
        if (rows.Count == 0) throw new Exception("Листот „" + sheet + "“ е празен.");
        Dictionary<int, string> header = rows[0].Value;
        int full = Column(header, false, "име и презиме", "име презиме", "ime i prezime", "full name", "name", "примач");
        int first = Column(header, false, "име", "ime", "first name");
        int last = Column(header, false, "презиме", "prezime", "last name", "surname");
        int phone = Column(header, true, "телефон", "мобилен", "phone", "mobile", "број");
        int city = Column(header, true, "град", "city", "grad", "место");
        int email = Column(header, true, "mail", "пошта");
        if (full < 0 && first < 0) throw new Exception("Во листот нема колона за име.");
        if ((sms ? phone : email) < 0) throw new Exception(sms ? "Во листот нема колона за телефон." : "Во листот нема колона за e-mail.");
        List<object> records = new List<object>();
        foreach (KeyValuePair<int, Dictionary<int, string>> row in rows.Skip(1))
        {
            string firstName = Cell(row.Value, first), lastName = Cell(row.Value, last), fullName = Cell(row.Value, full);
            if (fullName == "") fullName = (firstName + " " + lastName).Trim();
            string[] parts = fullName.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (first < 0 && parts.Length > 0) firstName = parts[0];
            if (last < 0 && parts.Length > 1) lastName = parts[1];
            string contact = Cell(row.Value, sms ? phone : email);
            if (fullName == "" && contact == "") continue;
            Dictionary<string, object> record = new Dictionary<string, object> { { "id", records.Count + 1 }, { "source_row", row.Key.ToString() } };
            if (sms)
            {
                record["first_name"] = firstName; record["last_name"] = lastName; record["full_name"] = fullName; record["raw_phone"] = contact;
                record["phone"] = NormalizePhone(contact); record["city"] = Cell(row.Value, city); record["status"] = ""; record["excluded"] = false;
            }
            else { record["name"] = fullName; record["email"] = contact; }
            records.Add(record);
        }
        return new Dictionary<string, object> { { "records", records }, { "sheet", sheet } };
    }

    /// <summary>The column whose header equals (or, with partial, contains) one of the names; -1 when none.</summary>
    private static int Column(Dictionary<int, string> header, bool partial, params string[] names)
    {
        foreach (string name in names)
            foreach (KeyValuePair<int, string> cell in header)
            {
                string text = cell.Value.Trim().TrimEnd(':').ToLowerInvariant();
                if (text == name || (partial && text.Contains(name))) return cell.Key;
            }
        return -1;
    }

    private static string Cell(Dictionary<int, string> row, int column)
    {
        string value;
        return column >= 0 && row.TryGetValue(column, out value) ? value.Trim() : "";
    }

    /// <summary>International form of the first number in the cell: 070 123 456 and 0038970123456 give +38970123456.</summary>
    private static string NormalizePhone(string raw)
    {
        string value = Regex.Split(raw, "[,;\\r\\n]")[0].Trim();
        string digits = Regex.Replace(value, "\\D", "");
        bool international = value.StartsWith("+") || digits.StartsWith("00");
        if (digits.StartsWith("00")) digits = digits.Substring(2);
        if (!international && !digits.StartsWith("389"))
        {
            if (digits.StartsWith("0")) digits = "389" + digits.Substring(1);
            else if (digits.Length == 8 && digits.StartsWith("7")) digits = "389" + digits;
        }
        return digits.Length >= 8 && digits.Length <= 15 ? "+" + digits : "";
    }

    private static string AdbPath() { return Path.Combine(Environment.CurrentDirectory, "platform-tools", "adb.exe"); }

    private static string Adb(params string[] arguments)
    {
        ProcessStartInfo info = new ProcessStartInfo(AdbPath(), string.Join(" ", arguments.Select(v => v.Contains(" ") || v == "" ? "\"" + v + "\"" : v)))
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using (Process process = Process.Start(info))
        {
            string output = process.StandardOutput.ReadToEnd(), error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new Exception("adb: " + (error + output).Trim());
            return output;
        }
    }

    /// <summary>The serial of the one authorised phone with the connector and its SMS permission; throws with what is missing.</summary>
    private static string Device()
    {
        if (!File.Exists(AdbPath())) throw new Exception("USB алатката (adb) не е пронајдена: " + AdbPath());
        List<string[]> devices = Adb("devices").Split('\n').Skip(1).Select(l => l.Trim().Split('\t')).Where(p => p.Length == 2).ToList();
        if (devices.Count == 0) throw new Exception("Телефонот не е поврзан преку USB или USB debugging не е вклучен.");
        if (devices.Count > 1) throw new Exception("Поврзани се повеќе уреди; оставете само еден телефон.");
        if (devices[0][1] != "device") throw new Exception("Отклучете го телефонот и одобрете „Allow USB debugging“.");
        string serial = devices[0][0];
        if (!Adb("-s", serial, "shell", "pm", "list", "packages", Package).Split('\n').Any(l => l.Trim() == "package:" + Package))
            throw new Exception("Android SMS конекторот не е инсталиран на телефонот.");
        if (!Adb("-s", serial, "shell", "dumpsys", "package", Package).Contains("android.permission.SEND_SMS: granted=true"))
            throw new Exception("SMS дозволата на конекторот не е одобрена на телефонот.");
        return serial;
    }

    private static Dictionary<string, object> Send(string file, int delay)
    {
        Dictionary<string, object> job = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file, Encoding.UTF8));
        string log = Convert.ToString(job["log_path"]);
        string serial = Device();
        Usage usage = new Usage();
        List<object> results = new List<object>();
        int attempted = 0;
        foreach (Dictionary<string, object> item in ((ArrayList)job["items"]).OfType<Dictionary<string, object>>())
        {
            string phone = Convert.ToString(item["phone"]), message = Convert.ToString(item["message"]);
            int segments = Segments(message);
            string status = "ИСПРАТЕНА", error = "";
            if ((!usage.Numbers.Contains(phone) && usage.Numbers.Count >= MonthlyNumbers) || usage.Segments + segments > MonthlySegments)
            {
                status = "ГРЕШКА"; error = "Достигнат е месечниот лимит од 1.000 различни броеви или 5.000 SMS.";
            }
            else
            {
                if (attempted++ > 0) Thread.Sleep(delay * 1000);
                string reply = Adb("-s", serial, "shell", "am", "broadcast", "-a", Package + ".SEND", "-n", Package + "/.SmsSendReceiver", "--es", "phone", phone, "--es", "text_b64", Convert.ToBase64String(Encoding.UTF8.GetBytes(message)));
                if (reply.Contains("result=-1")) usage.Add(phone, segments);
                else { status = "ГРЕШКА"; error = "Конекторот не ја испрати пораката: " + reply.Trim(); }
            }
            if (!File.Exists(log)) File.WriteAllText(log, "време;ред;име и презиме;телефон;град;статус;грешка\r\n", new UTF8Encoding(true));
            string[] fields = { DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Convert.ToString(item["source_row"]), Convert.ToString(item["full_name"]), phone, Convert.ToString(item["city"]), status, error };
            File.AppendAllText(log, string.Join(";", fields.Select(f => "\"" + f.Replace("\"", "\"\"") + "\"")) + "\r\n", new UTF8Encoding(false));
            results.Add(new Dictionary<string, object> { { "id", item["id"] }, { "status", status }, { "error", error } });
        }
        return new Dictionary<string, object> { { "results", results } };
    }

    /// <summary>SMS parts: 160 GSM units (extension characters count 2) or 70 UTF-16 characters in one, else 153 or 67 a part.</summary>
    private static int Segments(string text)
    {
        const string gsm = "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";
        if (text.Length == 0) return 0;
        if (text.Any(c => gsm.IndexOf(c) < 0 && "^{}\\[~]|€".IndexOf(c) < 0)) return text.Length <= 70 ? 1 : (text.Length + 66) / 67;
        int units = text.Sum(c => gsm.IndexOf(c) >= 0 ? 1 : 2);
        return units <= 160 ? 1 : (units + 152) / 153;
    }

    /// <summary>This month's record of sent SMS, a line "phone TAB segments" a message.</summary>
    private sealed class Usage
    {
        public readonly HashSet<string> Numbers = new HashSet<string>();
        public int Segments;
        private readonly string path;

        public Usage()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalsavioDesign Studio", "Certificate Studio");
            Directory.CreateDirectory(folder);
            path = Path.Combine(folder, "sms_usage_" + DateTime.Now.ToString("yyyy-MM") + ".txt");
            if (File.Exists(path)) foreach (string[] parts in File.ReadAllLines(path).Select(l => l.Split('\t')).Where(p => p.Length == 2)) Add(parts[0], int.Parse(parts[1]), false);
        }

        public void Add(string phone, int segments, bool save = true)
        {
            Numbers.Add(phone);
            Segments += segments;
            if (save) File.AppendAllText(path, phone + "\t" + segments + "\n");
        }
    }

    /// <summary>Reads .xlsx files with the framework alone: the workbook is a zip of XML parts.</summary>
    private static class Workbook
    {
        private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private static readonly XNamespace Relation = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private static readonly XNamespace PackageRelation = "http://schemas.openxmlformats.org/package/2006/relationships";

        private static XDocument Part(ZipArchive zip, string name)
        {
            ZipArchiveEntry entry = zip.GetEntry(name);
            if (entry == null) return null;
            using (Stream stream = entry.Open()) return XDocument.Load(stream);
        }

        /// <summary>Sheet names with the zip parts that hold them, in workbook order.</summary>
        private static List<KeyValuePair<string, string>> Sheets(ZipArchive zip)
        {
            Dictionary<string, string> targets = Part(zip, "xl/_rels/workbook.xml.rels").Root.Elements(PackageRelation + "Relationship")
                .ToDictionary(r => (string)r.Attribute("Id"), r => (string)r.Attribute("Target"));
            return Part(zip, "xl/workbook.xml").Descendants(Main + "sheet").Select(s =>
            {
                string target = targets[(string)s.Attribute(Relation + "id")];
                return new KeyValuePair<string, string>((string)s.Attribute("name"), target.StartsWith("/") ? target.Substring(1) : "xl/" + target);
            }).ToList();
        }

        private static ZipArchive Open(string file)
        {
            if (!File.Exists(file)) throw new Exception("Датотеката не постои: " + file);
            return new ZipArchive(File.OpenRead(file), ZipArchiveMode.Read);
        }

        public static List<string> SheetNames(string file)
        {
            using (ZipArchive zip = Open(file)) return Sheets(zip).Select(s => s.Key).ToList();
        }

        /// <summary>The rows of the named sheet (the first one for an empty name): Excel row number and cell texts by column.</summary>
        public static List<KeyValuePair<int, Dictionary<int, string>>> Rows(string file, ref string sheet)
        {
            using (ZipArchive zip = Open(file))
            {
                string name = sheet;
                List<KeyValuePair<string, string>> sheets = Sheets(zip);
                KeyValuePair<string, string> chosen = name == "" ? sheets.FirstOrDefault() : sheets.FirstOrDefault(s => s.Key == name);
                if (chosen.Key == null) throw new Exception("Листот „" + name + "“ не постои.");
                sheet = chosen.Key;
                XDocument strings = Part(zip, "xl/sharedStrings.xml");
                List<string> shared = strings == null ? new List<string>() : strings.Root.Elements(Main + "si").Select(si => string.Concat(si.Descendants(Main + "t").Select(t => t.Value))).ToList();
                List<KeyValuePair<int, Dictionary<int, string>>> rows = new List<KeyValuePair<int, Dictionary<int, string>>>();
                foreach (XElement row in Part(zip, chosen.Value).Descendants(Main + "row"))
                {
                    Dictionary<int, string> cells = new Dictionary<int, string>();
                    foreach (XElement cell in row.Elements(Main + "c"))
                    {
                        string type = (string)cell.Attribute("t"), value = (string)cell.Element(Main + "v") ?? "";
                        string text = type == "s" ? shared[int.Parse(value)] : type == "inlineStr" ? string.Concat(cell.Descendants(Main + "t").Select(t => t.Value)) : value;
                        int column = 0;
                        foreach (char letter in ((string)cell.Attribute("r")).TakeWhile(char.IsLetter)) column = column * 26 + (char.ToUpperInvariant(letter) - 'A' + 1);
                        cells[column - 1] = text;
                    }
                    if (cells.Values.Any(v => v.Trim() != "")) rows.Add(new KeyValuePair<int, Dictionary<int, string>>((int)row.Attribute("r"), cells));
                }
                return rows;
            }
        }
    }
}
