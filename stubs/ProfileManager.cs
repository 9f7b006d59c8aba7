// Stand-in for the product's main app, the running profile manager, on its side of AlsaRio.exe's
// link hand-over, for running under Mono. It announces itself in runtime.json and takes links over
// the named pipe as the real manager does, but prints each link it receives instead of opening it
// in a profile. Started with the path of AlsaRio.exe; it serves until it is ended.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

internal static class ProfileManager
{
    private static int Main(string[] args)
    {
        var json = new JavaScriptSerializer();
        string router = Path.GetFullPath(args[0]), started;
        int pid = Process.GetCurrentProcess().Id;
        // "started" must be the value that AlsaRio.exe itself reads for this process.
        using (Process identity = Process.Start(new ProcessStartInfo("mono", "\"" + router + "\" --identity " + pid) { UseShellExecute = false, RedirectStandardOutput = true }))
        { started = identity.StandardOutput.ReadToEnd().Trim(); identity.WaitForExit(); }
        var secret = new byte[32];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(secret);
        string token = Convert.ToBase64String(secret), pipe = "ProfileManager-" + Guid.NewGuid().ToString("N");
        var server = new NamedPipeServerStream(pipe, PipeDirection.InOut, 1);
        // The file lives in AlsaRio.exe's home, the parent of its folder, and is swapped in whole.
        string target = Path.Combine(Directory.GetParent(Path.GetDirectoryName(router)).FullName, "runtime.json"), temp = target + ".tmp";
        long expires = (DateTime.UtcNow.AddDays(1).Ticks - 621355968000000000L) / TimeSpan.TicksPerMillisecond;
        File.WriteAllText(temp, json.Serialize(new Dictionary<string, object> { { "pid", pid }, { "started", started }, { "expires", expires }, { "pipe", pipe }, { "token", token } }));
        if (File.Exists(target)) File.Replace(temp, target, null);
        else File.Move(temp, target);
        for (; ; server = new NamedPipeServerStream(pipe, PipeDirection.InOut, 1))
            using (server)
            {
                server.WaitForConnection();
                try
                {
                    var reader = new StreamReader(server, new UTF8Encoding(false), false, 1024, true);
                    var writer = new StreamWriter(server, new UTF8Encoding(false), 1024, true) { AutoFlush = true };
                    var request = json.Deserialize<Dictionary<string, object>>(reader.ReadLine());
                    // A caller without the token from runtime.json is dropped unanswered.
                    if (Convert.ToString(request["token"]) != token) continue;
                    writer.WriteLine("ready " + pid);
                    if (reader.ReadLine() != "go") continue;
                    Console.WriteLine(request["url"]);
                    writer.WriteLine("done");
                }
                catch (Exception) { }
            }
    }
}
