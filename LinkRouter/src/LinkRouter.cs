/*
 * Routes an http or https link given on the command line, and also registers itself as the handler
 * for those schemes. A link is first offered over a named pipe to a running manager process
 * described in runtime.json. If that manager is missing, stale or refuses, the link goes to the
 * browser recorded in fallback.json. Register fills fallback.json by following the current
 * default, including earlier installations of the router, until it reaches a real browser. Then it
 * writes the router's ProgId, command and capabilities under HKCU. Both JSON files live in Home,
 * the parent of the executable's folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Web.Script.Serialization;

internal class LinkRouter
{
    /// <summary>
    /// The 65536 limit on JSON text matches the size limits on fallback.json in BrowserFallback and
    /// on pipe lines in Line.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 65536 };
    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(uint processId);
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct ExecuteInfo { public int size; public uint mask; public IntPtr hwnd; [MarshalAs(UnmanagedType.LPWStr)] public string verb; [MarshalAs(UnmanagedType.LPWStr)] public string file; [MarshalAs(UnmanagedType.LPWStr)] public string parameters; [MarshalAs(UnmanagedType.LPWStr)] public string directory; public int show; public IntPtr instance; public IntPtr idList; [MarshalAs(UnmanagedType.LPWStr)] public string className; public IntPtr classKey; public uint hotKey; public IntPtr icon; public IntPtr process; }
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool ShellExecuteEx(ref ExecuteInfo info);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int MessageBox(IntPtr owner, string text, string title, uint type);

    /// <summary>
    /// Trimming the trailing separator makes GetParent go up one folder: a base directory of
    /// C:\X\bin\ gives C:\X.
    /// </summary>
    private static string Home { get { return Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).FullName; } }
    private static Dictionary<string, object> Read(string file) { return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Home, file))); }
    /// <summary>
    /// A missing key yields "", so callers can compare or test for emptiness without null checks.
    /// </summary>
    private static string Text(Dictionary<string, object> data, string key) { object value; return data.TryGetValue(key, out value) ? Convert.ToString(value) : ""; }
    /// <summary>
    /// Reads the user's chosen ProgId for the scheme. A missing key or empty value throws, which
    /// aborts both Inspect and Register.
    /// </summary>
    private static string Default(string scheme)
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\" + scheme + "\\UserChoice"))
        { string id = key == null ? null : key.GetValue("ProgId") as string; if (!string.IsNullOrEmpty(id)) return id; }
        throw new InvalidOperationException("Der bisherige Standardbrowser konnte nicht ermittelt werden.");
    }
    /// <summary>
    /// Any read or parse failure gives an empty dictionary. Fallback then throws its no-browser
    /// message, and Register relies on the current default alone.
    /// </summary>
    private static Dictionary<string, object> Config() { try { return Read("fallback.json"); } catch { return new Dictionary<string, object>(); } }
    private static string BrowserFallback(string id, string scheme, HashSet<string> visited)
    {
        if (string.IsNullOrWhiteSpace(id)) return "";
        // Any ProgId outside the ZenmeNex.Link family is a real browser and is returned as is.
        // Only the two known ZenmeNex ids are followed further, and each at most once per lookup,
        // so a cycle between installations ends with "".
        if (!id.StartsWith("ZenmeNex.Link", StringComparison.OrdinalIgnoreCase)) return id;
        if (!(id.Equals("ZenmeNex.Link", StringComparison.OrdinalIgnoreCase) || id.Equals("ZenmeNex.Link.Development", StringComparison.OrdinalIgnoreCase)) || !visited.Add(id)) return "";
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Classes\\" + id + "\\shell\\open\\command"))
            {
                string command = key == null ? null : key.GetValue("") as string;
                if (command == null) return "";
                // Only the exact form Register writes is accepted: a quoted path, whitespace, then
                // a quoted %1.
                Match match = Regex.Match(command, "^\\s*\"([^\"]+)\"\\s+\"%1\"\\s*$", RegexOptions.CultureInvariant);
                if (!match.Success) return "";
                string executable = match.Groups[1].Value;
                if (!Path.IsPathRooted(executable) || !Path.GetFileName(executable).Equals("AlsaRio.exe", StringComparison.OrdinalIgnoreCase)) return "";
                // Mirrors Home for the other installation: C:\Y\bin\AlsaRio.exe leads to
                // C:\Y\fallback.json.
                DirectoryInfo directory = Directory.GetParent(Path.GetDirectoryName(executable));
                if (directory == null) return "";
                string metadataPath = Path.Combine(directory.FullName, "fallback.json");
                // A missing file throws here, and the catch below turns that into "".
                if (new FileInfo(metadataPath).Length > 65536) return "";
                var metadata = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(metadataPath));
                // The file is used only if it was written for this ProgId. It then names the
                // previous browser for the scheme, and that name is resolved again in case it is
                // itself a ZenmeNex id.
                if (!Text(metadata, "progId").Equals(id, StringComparison.OrdinalIgnoreCase)) return "";
                return BrowserFallback(Text(metadata, scheme), scheme, visited);
            }
        }
        catch { return ""; }
    }
    /// <summary>
    /// Each top-level lookup starts with a fresh, case-insensitive visited set.
    /// </summary>
    private static string BrowserFallback(string id, string scheme) { return BrowserFallback(id, scheme, new HashSet<string>(StringComparer.OrdinalIgnoreCase)); }
    /// <summary>
    /// Waits up to timeout milliseconds for one line. End of stream or a line over 65536 characters
    /// also throws IOException, so callers treat them like a timeout.
    /// </summary>
    private static string Line(StreamReader reader, int timeout) { var task = reader.ReadLineAsync(); if (!task.Wait(timeout) || task.Result == null || task.Result.Length > 65536) throw new IOException("timeout"); return task.Result; }
    private static bool ManagerAlive(Dictionary<string, object> state)
    {
        // The start time, as UTC ticks, is compared with the "started" value so that a reused pid
        // belonging to another process is not taken for the manager. "--identity" prints the same
        // value for a given pid on Windows; Mono estimates it anew in each process from a coarse
        // boot clock, so there the two may be some milliseconds apart.
        long skew = Type.GetType("Mono.Runtime") == null ? 0 : 10 * TimeSpan.TicksPerMillisecond;
        // A missing pid, an unknown process or an exited process all give false. On Windows skew
        // is 0, so the start ticks must match exactly.
        try { using (Process p = Process.GetProcessById(Convert.ToInt32(state["pid"]))) return !p.HasExited && Math.Abs(p.StartTime.ToUniversalTime().Ticks - Convert.ToInt64(Text(state, "started"))) <= skew; }
        catch { return false; }
    }

    private static bool Forward(string url)
    {
        bool delivered = false;
        try
        {
            // A missing or unreadable runtime.json throws while delivered is still false, so the
            // link goes to Fallback.
            var state = Read("runtime.json");
            // The expiry is compared in Unix epoch milliseconds: 621355968000000000 ticks is
            // 1970-01-01. The manager process must also still match its recorded pid and start
            // time.
            if (!ManagerAlive(state) || Convert.ToInt64(state["expires"]) < (DateTime.UtcNow.Ticks - 621355968000000000L) / TimeSpan.TicksPerMillisecond) return false;
            using (NamedPipeClientStream stream = new NamedPipeClientStream(".", Text(state, "pipe"), PipeDirection.InOut, PipeOptions.Asynchronous))
            {
                // Waits at most 600 ms for the manager's pipe.
                stream.Connect(600);
                // leaveOpen keeps the pipe alive when reader and writer are disposed; the outer
                // using closes it. Omitting the BOM keeps the first JSON line parseable.
                using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false), false, 1024, true))
                using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, true) { AutoFlush = true })
                {
                    // The handshake runs in order: one JSON line with token and url, the reply
                    // "ready <pid>", then "go", then "done" within 12 seconds.
                    writer.WriteLine(Json.Serialize(new Dictionary<string, string> { { "token", Text(state, "token") }, { "url", url } }));
                    string ready = Line(reader, 2500);
                    uint foregroundPid;
                    // For "ready 4312", Substring(6) gives "4312". A pid of 0 or a non-number
                    // rejects the manager before anything is confirmed.
                    if (!ready.StartsWith("ready ") || !uint.TryParse(ready.Substring(6), out foregroundPid) || foregroundPid == 0) return false;
                    // Lets the manager's process bring its window to the front when it opens the
                    // link.
                    AllowSetForegroundWindow(foregroundPid);
                    // Set before "go", because from here the manager may already have acted on the
                    // link. Later failures must not also open it in another browser.
                    delivered = true;
                    writer.WriteLine("go");
                    if (Line(reader, 12000) != "done") throw new IOException("delivery");
                    return true;
                }
            }
        }
        catch
        {
            // Failures before the handoff return false, so Main falls back to the stored browser.
            if (!delivered) return false;
            MessageBox(IntPtr.Zero, "Der Link konnte nicht sicher an das Profil übergeben werden. Bitte erneut öffnen. Er wurde nicht automatisch an einen anderen Browser weitergegeben.", "ZenmeNex – Link öffnen", 0x10);
            // Returning true keeps Main from calling Fallback after a handoff that may have
            // happened.
            return true;
        }
    }
    private static void Fallback(string url, Uri uri)
    {
        var config = Config();
        // Keys are the scheme names "http" and "https", as Register stores them.
        string prog = Text(config, uri.Scheme);
        // A ZenmeNex ProgId is refused here, so that the link is never handed back to this program
        // again.
        if (string.IsNullOrEmpty(prog) || prog.StartsWith("ZenmeNex.Link", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Kein normaler Browser hinterlegt. Bitte den Standardbrowser in den Windows-Einstellungen auswählen.");
        // The stored ProgId is passed as the class name, so the link is opened through that
        // browser's registration and not through the current default, which may be this router.
        ExecuteInfo info = new ExecuteInfo { size = Marshal.SizeOf(typeof(ExecuteInfo)), mask = 0x501, verb = "open", file = url, className = prog, show = 1 };
        if (!ShellExecuteEx(ref info)) throw new InvalidOperationException("Der hinterlegte Browser konnte nicht geöffnet werden. Bitte den Standardbrowser in Windows prüfen.");
    }

    /// <summary>
    /// Writing to a uniquely named temp file and then replacing or moving it means readers see
    /// either the old or the complete new file.
    /// </summary>
    private static void Save(string name, object data)
    {
        Directory.CreateDirectory(Home);
        string target = Path.Combine(Home, name);
        string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, Json.Serialize(data), new UTF8Encoding(false));
        if (File.Exists(target)) File.Replace(temp, target, null);
        else File.Move(temp, target);
    }
    /// <summary>
    /// Default throws when no user choice exists, so --inspect and --register fail with that
    /// message.
    /// </summary>
    private static object Inspect() { var config = Config(); return new { http = Default("http"), https = Default("https"), fallbackHttp = Text(config, "http"), fallbackHttps = Text(config, "https"), current = Text(config, "progId") }; }
    private static void Register(string suffix)
    {
        // Only these two suffixes are allowed. They produce exactly the two ids BrowserFallback
        // will follow.
        if (suffix != "" && suffix != ".Development") throw new InvalidOperationException();
        string id = "ZenmeNex.Link" + suffix;
        string name = "ZenmeNex Links" + (suffix == "" ? "" : " Entwicklung");
        var config = Config();
        foreach (string protocol in new[] { "http", "https" })
        {
            // The current default is resolved first. If it points to a ZenmeNex id whose
            // installation cannot be followed, the fallback stored earlier is used. Both failing
            // aborts registration before anything is written to the registry.
            string existing = BrowserFallback(Default(protocol), protocol);
            if (string.IsNullOrEmpty(existing)) existing = BrowserFallback(Text(config, protocol), protocol);
            if (string.IsNullOrEmpty(existing)) throw new InvalidOperationException("Der bisherige Standardbrowser ist nicht hinterlegt. Bitte zuerst in Windows einen normalen Browser für HTTP und HTTPS auswählen und die Einrichtung erneut starten.");
            // Changes stay in memory until both protocols have resolved, so a failure on https
            // leaves fallback.json untouched.
            config[protocol] = existing;
        }
        // Records which ProgId this file belongs to; BrowserFallback ignores the file if another
        // id looks it up.
        config["progId"] = id;
        Save("fallback.json", config);
        string exe = Process.GetCurrentProcess().MainModule.FileName;
        using (RegistryKey classKey = Registry.CurrentUser.CreateSubKey("Software\\Classes\\" + id))
        {
            classKey.SetValue("", name);
            classKey.SetValue("URL Protocol", "");
            // This is the exact command shape that the regex in BrowserFallback parses back.
            using (RegistryKey command = classKey.CreateSubKey("shell\\open\\command")) command.SetValue("", "\"" + exe + "\" \"%1\"");
            string capabilities = "Software\\ZenmeNex\\LinkRouter" + suffix + "\\Capabilities";
            using (RegistryKey cap = Registry.CurrentUser.CreateSubKey(capabilities))
            {
                cap.SetValue("ApplicationName", name);
                cap.SetValue("ApplicationDescription", "Weblinks vorübergehend in einem laufenden Profil öffnen.");
                using (RegistryKey assoc = cap.CreateSubKey("URLAssociations")) { assoc.SetValue("http", id); assoc.SetValue("https", id); }
            }
            // The RegisteredApplications entry points to the Capabilities key, where both schemes
            // map to id.
            using (RegistryKey apps = Registry.CurrentUser.CreateSubKey("Software\\RegisteredApplications")) apps.SetValue(name, capabilities);
        }
    }
    private static int Main(string[] args)
    {
        try
        {
            // Prints the start time in UTC ticks, computed the same way as in ManagerAlive, for
            // the given pid.
            if (args.Length == 2 && args[0] == "--identity") { using (Process p = Process.GetProcessById(int.Parse(args[1]))) Console.WriteLine(p.StartTime.ToUniversalTime().Ticks); return 0; }
            if (args.Length == 1 && args[0] == "--inspect") { Console.WriteLine(Json.Serialize(Inspect())); return 0; }
            if (args.Length == 2 && args[0] == "--register") { Register(args[1]); Console.WriteLine(Json.Serialize(Inspect())); return 0; }
            Uri uri;
            if (args.Length != 1) throw new InvalidOperationException("Ungültiger Aufruf.");
            string url = args[0];
            // A link must be at most 8192 characters, contain no CR, LF or NUL, be an absolute
            // http or https URI, and carry no user info.
            if (url.Length > 8192 || url.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0 || !Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != "http" && uri.Scheme != "https") || uri.UserInfo.Length > 0) throw new InvalidOperationException("Ungültiger Weblink.");
            // Also rejects spaces, every other control character and DEL anywhere in the raw
            // argument.
            foreach (char c in url) if (c <= ' ' || c == '\u007f') throw new InvalidOperationException("Ungültiger Weblink.");
            // Uses the parsed, normalized form, with any remaining double quote replaced by %22,
            // so no quote character reaches the pipe or ShellExecuteEx.
            url = uri.AbsoluteUri.Replace("\"", "%22");
            // Fallback throws on failure, and the catch below reports the error.
            if (!Forward(url)) Fallback(url, uri);
            return 0;
        }
        catch (Exception ex)
        {
            // Calls with a "--" option report to standard error. Plain link opens show an error
            // box instead, and both exit with 1.
            if (args.Length > 0 && args[0].StartsWith("--")) Console.Error.WriteLine(ex.Message);
            else MessageBox(IntPtr.Zero, ex.Message, "ZenmeNex – Link öffnen", 0x10);
            return 1;
        }
    }
}
