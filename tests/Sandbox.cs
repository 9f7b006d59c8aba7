using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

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
        info.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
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

    /// <summary>The file in which Mono keeps the values of a registry key.</summary>
    public string KeyFile(string hive, string key)
    {
        var root = hive == "HKLM" ? Path.Combine(Dir, "hklm", "LocalMachine") : Path.Combine(Dir, ".mono", "registry", "CurrentUser");
        return Path.Combine(root, key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
    }

    /// <summary>Replaces the values of a key, given in Mono's form, such as &lt;value name="D" type="int"&gt;7&lt;/value&gt;.</summary>
    public void SetKey(string hive, string key, string values)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(KeyFile(hive, key)));
        File.WriteAllText(KeyFile(hive, key), "<values>" + values + "</values>");
    }

    /// <summary>The values of a key, sorted, or null when the key is absent.</summary>
    public string[] Values(string hive, string key)
    {
        var file = KeyFile(hive, key);
        return File.Exists(file) ? XDocument.Load(file).Root.Elements().Select(value => value.ToString(SaveOptions.DisableFormatting)).OrderBy(value => value).ToArray() : null;
    }

    public void Dispose() { Directory.Delete(Dir, true); }
}
