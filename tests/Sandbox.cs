using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

/// <summary>
/// A temporary folder that is HOME and holds the Mono registry (HKCU under .mono/registry, HKLM
/// under hklm) of the programs it starts, so no test touches the machine's own registry.
/// </summary>
public sealed class Sandbox : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "sandbox-" + Guid.NewGuid().ToString("N"));
    public Sandbox() { Directory.CreateDirectory(Dir); }
    public static string Built(string name) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name); }

    /// <summary>Starts "mono exe args" as the callers do. Mono splits the command line like a shell, so each argument is single-quoted.</summary>
    public Process Start(string exe, params string[] args)
    {
        var info = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "'" + a.Replace("'", "'\\''") + "'")))
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        info.EnvironmentVariables["HOME"] = Dir;
        info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "hklm");
        return Process.Start(info);
    }

    public (int Code, string Output, string Error) Run(string exe, params string[] args)
    {
        using (var process = Start(exe, args))
        {
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output.Trim(), error.Result.Trim());
        }
    }

    public void Dispose() { Directory.Delete(Dir, true); }
}
