/*
 * Backs up an installation folder and two registry keys before an update and can put them back if
 * the update is abandoned. Main takes an action (prepare, restore or commit), the folder, a hive
 * name and two registry key paths. Prepare hashes every file, copies the folder into a sibling
 * ".update-recovery" state folder and snapshots both keys, recording everything in a JSON journal.
 * Restore checks the saved hashes, rewrites the keys and swaps the saved copy back in, while
 * commit marks the journal and deletes the state folder. The journal's Phase lets an interrupted
 * restore run again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Web.Script.Serialization;

/// <summary>
/// Stored as journal.json. Files maps paths relative to Root to base64 SHA-256 hashes, and Load
/// requires Keys to hold two entries: the install key, then the uninstall key.
/// </summary>
public sealed class RecoveryJournal
{
    public string Root { get; set; }
    public string Hive { get; set; }
    public string Phase { get; set; }
    public Dictionary<string, string> Files { get; set; }
    public List<RecoveryKey> Keys { get; set; }
}

public sealed class RecoveryKey
{
    public string Path { get; set; }
    /// <summary>
    /// False when the key did not exist at snapshot time, which makes RestoreKeys delete it instead
    /// of rewriting it.
    /// </summary>
    public bool Present { get; set; }
    public List<RecoveryValue> Values { get; set; }
}

public sealed class RecoveryValue
{
    public string Name { get; set; }
    /// <summary>
    /// Kind is a RegistryValueKind stored as int. Data is the string array for MultiString, one
    /// base64 string for Binary, and one invariant-culture string otherwise.
    /// </summary>
    public int Kind { get; set; }
    public string[] Data { get; set; }
}

public static class UpdateRecovery
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };

    /// <summary>
    /// Trimming the trailing separator makes "C:\App\" and "C:\App" compare equal, and lets
    /// Inventory's Substring skip exactly one separator.
    /// </summary>
    static string Full(string path) => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);

    static void CheckPath(string path)
    {
        var item = Full(path);
        // After trimming, drive roots such as "C:" are shorter than 4 characters, so they are
        // rejected along with UNC paths and the Windows folder, wherever the system reports one.
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (item.Length < 4 || item.StartsWith(@"\\") || (windows != "" && item.Equals(Full(windows), StringComparison.OrdinalIgnoreCase)))
            throw new IOException("Unsafe installation path");
        // Walks from the path up through every ancestor until GetDirectoryName returns null. Any
        // existing item marked as a reparse point throws, so no junction or symlink above the path
        // can redirect later copies, moves or deletes.
        while (item != null)
        {
            if (Directory.Exists(item) || File.Exists(item))
                if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Reparse point in installation path");
            item = Path.GetDirectoryName(item);
        }
    }

    static string Hash(string path)
    {
        using (var file = File.OpenRead(path))
        using (var sha = SHA256.Create())
            return Convert.ToBase64String(sha.ComputeHash(file));
    }

    /// <summary>
    /// Breadth-first walk that runs CheckPath on every directory and file, which is why it is also
    /// called just before each Directory.Delete. More than 100000 files throws.
    /// </summary>
    static Dictionary<string, string> Inventory(string root)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var queue = new Queue<string>();
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            var directory = queue.Dequeue();
            CheckPath(directory);
            foreach (var child in Directory.GetDirectories(directory)) queue.Enqueue(child);
            foreach (var file in Directory.GetFiles(directory))
            {
                CheckPath(file);
                // For root "C:\App" and file "C:\App\resources\app.asar", skipping eight
                // characters yields the key "resources\app.asar".
                var relative = file.Substring(root.Length + 1);
                result.Add(relative, Hash(file));
                if (result.Count > 100000) throw new IOException("Installation contains too many files");
            }
        }
        return result;
    }

    static void Copy(string source, string destination, Dictionary<string, string> files)
    {
        Directory.CreateDirectory(destination);
        foreach (var item in files)
        {
            var target = Full(Path.Combine(destination, item.Key));
            // The prefix includes the separator, so an entry such as "..\x" that resolves outside
            // destination, or into a sibling like "previousX", is refused.
            if (!target.StartsWith(destination + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Unsafe recovery entry");
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // Overwrite is false, so an existing target throws, and re-hashing the copy confirms
            // it matches the inventoried source.
            File.Copy(Path.Combine(source, item.Key), target, false);
            if (Hash(target) != item.Value) throw new IOException("Recovery copy verification failed");
        }
    }

    static RegistryKey Base(string hive)
    {
        if (hive != "HKCU" && hive != "HKLM") throw new IOException("Invalid registry hive");
        // The 64-bit view is always used, so the same keys are read and written whatever the
        // process bitness.
        return RegistryKey.OpenBaseKey(hive == "HKLM" ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64);
    }

    static RecoveryKey Snapshot(RegistryKey hive, string path)
    {
        if (!path.StartsWith(@"Software\", StringComparison.OrdinalIgnoreCase)) throw new IOException("Invalid registry key");
        var item = new RecoveryKey { Path = path, Present = false, Values = new List<RecoveryValue>() };
        using (var key = hive.OpenSubKey(path))
        {
            if (key == null) return item;
            // Only this key's own values are recorded, and RestoreKeys could not bring subkeys
            // back, so such a key is refused.
            if (key.SubKeyCount != 0) throw new IOException("Unexpected registry subkeys");
            item.Present = true;
            foreach (var name in key.GetValueNames())
            {
                var kind = key.GetValueKind(name);
                // Keeps ExpandString data such as "%ProgramFiles%\App" unexpanded, so it is
                // written back exactly as stored.
                var value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                // A DWord of 5 becomes {"5"}, and a MultiString keeps its array.
                var data = kind == RegistryValueKind.MultiString ? (string[])value :
                    kind == RegistryValueKind.Binary ? new[] { Convert.ToBase64String((byte[])value) } :
                    new[] { Convert.ToString(value, CultureInfo.InvariantCulture) };
                item.Values.Add(new RecoveryValue { Name = name, Kind = (int)kind, Data = data });
            }
        }
        return item;
    }

    static void RestoreKeys(RecoveryJournal journal)
    {
        using (var hive = Base(journal.Hive))
        {
            foreach (var item in journal.Keys)
            {
                if (!item.Present)
                {
                    hive.DeleteSubKeyTree(item.Path, false);
                    continue;
                }
                using (var key = hive.CreateSubKey(item.Path))
                {
                    // Deleting values missing from the snapshot leaves the key holding exactly the
                    // recorded values.
                    foreach (var name in key.GetValueNames())
                        if (!item.Values.Any(value => value.Name == name)) key.DeleteValue(name, false);
                    foreach (var value in item.Values)
                    {
                        var kind = (RegistryValueKind)value.Kind;
                        // The first string is used as-is for String and ExpandString, and the
                        // other kinds convert it back, so "5" for a DWord becomes the int 5.
                        object data = value.Data.Length > 0 ? value.Data[0] : "";
                        if (kind == RegistryValueKind.Binary) data = Convert.FromBase64String(value.Data[0]);
                        else if (kind == RegistryValueKind.MultiString) data = value.Data;
                        else if (kind == RegistryValueKind.DWord) data = int.Parse(value.Data[0], CultureInfo.InvariantCulture);
                        else if (kind == RegistryValueKind.QWord) data = long.Parse(value.Data[0], CultureInfo.InvariantCulture);
                        key.SetValue(value.Name, data, kind);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Writing journal.json.next first and then replacing or moving it means a crash mid-write
    /// leaves the earlier journal whole rather than truncated.
    /// </summary>
    static void Save(string state, RecoveryJournal journal)
    {
        var path = Path.Combine(state, "journal.json");
        var next = path + ".next";
        File.WriteAllText(next, Json.Serialize(journal));
        if (File.Exists(path)) File.Replace(next, path, null);
        else File.Move(next, path);
    }

    static RecoveryJournal Load(string state, string root, string hive, string installKey, string uninstallKey)
    {
        CheckPath(state);
        var journal = Json.Deserialize<RecoveryJournal>(File.ReadAllText(Path.Combine(state, "journal.json")));
        // A journal whose root, hive or key paths differ from the arguments is rejected, so it
        // cannot be applied to another installation.
        if (journal.Root != root || journal.Hive != hive || journal.Keys.Count != 2 || journal.Keys[0].Path != installKey || journal.Keys[1].Path != uninstallKey)
            throw new IOException("Recovery journal does not match this installation");
        return journal;
    }

    static void Verify(string payload, Dictionary<string, string> files)
    {
        var actual = Inventory(payload);
        // Fails on any extra, missing or re-hashed file, not only on changed contents.
        if (actual.Count != files.Count || files.Any(pair => !actual.ContainsKey(pair.Key) || actual[pair.Key] != pair.Value)) throw new IOException("Recovery files changed");
    }

    /// <summary>
    /// Phase "restoring" is saved before the keys or folders change. If a run stops after
    /// "previous" has been moved into Root, the next run takes the else branch, checks Root against
    /// the hashes and rewrites the keys again.
    /// </summary>
    static void Restore(string state, RecoveryJournal journal)
    {
        if (journal.Phase == "restored" || journal.Phase == "committed") return;
        if (journal.Phase != "prepared" && journal.Phase != "restoring") throw new IOException("Invalid recovery state");
        var previous = Path.Combine(state, "previous");
        if (Directory.Exists(previous))
        {
            Verify(previous, journal.Files);
            journal.Phase = "restoring";
            Save(state, journal);
            RestoreKeys(journal);
            if (Directory.Exists(journal.Root))
            {
                CheckPath(journal.Root);
                // The current folder is moved inside the state folder rather than deleted, so it
                // goes away later with the state folder.
                Directory.Move(journal.Root, Path.Combine(state, "failed-" + Guid.NewGuid().ToString("N")));
            }
            Directory.Move(previous, journal.Root);
        }
        else
        {
            Verify(journal.Root, journal.Files);
            RestoreKeys(journal);
        }
        journal.Phase = "restored";
        Save(state, journal);
    }

    public static int Main(string[] args)
    {
        try
        {
            if (args.Length != 5) throw new ArgumentException("Expected action, installation, hive and registry keys");
            if (args[0] != "prepare" && args[0] != "restore" && args[0] != "commit") throw new ArgumentException("Unknown recovery action");
            var action = args[0];
            var root = Full(args[1]);
            var state = root + ".update-recovery";
            CheckPath(root); CheckPath(state);
            if (action == "prepare")
            {
                // Reads InstallLocation under the install key in both hives. A folder that still
                // exists but is registered in another hive or at another path aborts prepare.
                foreach (var scope in new[] { "HKCU", "HKLM" })
                    using (var hive = Base(scope))
                    using (var key = hive.OpenSubKey(args[3]))
                    {
                        var value = key == null ? null : key.GetValue("InstallLocation") as string;
                        if (!string.IsNullOrEmpty(value) && Directory.Exists(value) && (scope != args[2] || !Full(value).Equals(root, StringComparison.OrdinalIgnoreCase)))
                            throw new IOException("Safe update requires the existing installation folder and installation mode");
                    }
                if (Directory.Exists(state))
                {
                    // State left from an earlier run is restored first, then re-checked for
                    // reparse points and deleted before a new backup starts.
                    var existing = Load(state, root, args[2], args[3], args[4]);
                    Restore(state, existing);
                    Inventory(state);
                    Directory.Delete(state, true);
                }
                // A missing or empty folder has nothing to protect, so no state is written.
                if (!Directory.Exists(root) || !Directory.EnumerateFileSystemEntries(root).Any()) return 0;
                if (!File.Exists(Path.Combine(root, "TabGecko.exe")) || !File.Exists(Path.Combine(root, "resources", "app.asar")))
                    throw new IOException("Target is not a TabGecko installation");
                var files = Inventory(root);
                // The backup is built in a temporary sibling and moved to the state path only once
                // its journal is saved. If any step fails, the finally block removes the partial
                // copy.
                var temporary = state + "." + Guid.NewGuid().ToString("N");
                try
                {
                    Copy(root, Path.Combine(temporary, "previous"), files);
                    // Re-hashing the root after copying catches files that changed during the
                    // copy.
                    Verify(root, files);
                    List<RecoveryKey> keys;
                    using (var hive = Base(args[2]))
                    {
                        keys = new List<RecoveryKey> { Snapshot(hive, args[3]), Snapshot(hive, args[4]) };
                    }
                    Save(temporary, new RecoveryJournal { Root = root, Hive = args[2], Phase = "prepared", Files = files, Keys = keys });
                    Directory.Move(temporary, state);
                }
                finally { if (Directory.Exists(temporary)) { Inventory(temporary); Directory.Delete(temporary, true); } }
                return 0;
            }
            // Restore and commit with no state folder do nothing and still return 0.
            if (Directory.Exists(state))
            {
                var journal = Load(state, root, args[2], args[3], args[4]);
                if (action == "restore") Restore(state, journal);
                else if (action == "commit") { journal.Phase = "committed"; Save(state, journal); Inventory(state); Directory.Delete(state, true); }
            }
            return 0;
        }
        catch (Exception error)
        {
            // Every failure prints only its message and gives exit code 1.
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }
}
