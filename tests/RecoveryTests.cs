/*
 * Runs the recovery executable under Mono with an action, an installation folder, a hive and the
 * install and uninstall keys, then checks the folder, the sandbox registry and the state folder
 * <app>.update-recovery. prepare copies the folder into previous and records both keys in
 * journal.json. restore puts the folder and keys back and leaves the journal finished, and commit
 * deletes the state. The other tests cover refusals: an install key of the other hive or naming
 * another folder, a foreign folder, a journal of other keys, a changed backup, a symbolic link and
 * bad arguments.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class RecoveryTests
{
    const string InstallKey = @"Software\TabGecko", UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TabGecko";
    static readonly string Exe = Sandbox.Built("TabGeckoRecovery.exe");

    /// <summary>An installation whose install key holds values of several kinds and whose uninstall key is absent.</summary>
    static string Install(Sandbox box)
    {
        // The executable and resources/app.asar are what the refusal tests treat as an
        // installation; a folder holding only other.exe is rejected.
        var app = Path.Combine(box.Dir, "app");
        Directory.CreateDirectory(Path.Combine(app, "resources"));
        File.WriteAllText(Path.Combine(app, "TabGecko.exe"), "exe");
        File.WriteAllText(Path.Combine(app, "resources", "app.asar"), "asar");
        // InstallLocation points back at the folder, and the other values cover the expand, int,
        // string-array and bytearray kinds, so an exact restore must keep each kind.
        box.SetKey("HKCU", InstallKey, "<value name=\"InstallLocation\" type=\"string\">" + app + "</value><value name=\"Icon\" type=\"expand\">%TEMP%\\x</value>" +
            "<value name=\"D\" type=\"int\">7</value><value name=\"M\" type=\"string-array\"><string>a</string><string>b</string></value><value name=\"B\" type=\"bytearray\">AQL/</value>");
        return app;
    }

    static (int Code, string Output, string Error) Recover(Sandbox box, string action, string app, string hive = "HKCU", string uninstall = UninstallKey)
    {
        // The install key is fixed, while the hive and uninstall key can be varied to test
        // mismatches.
        return box.Run(Exe, action, app, hive, InstallKey, uninstall);
    }

    static string[] Files(string folder)
    {
        // Lists relative path and content pairs, sorted, so two trees compare equal only with the
        // same files and contents; empty folders are not compared.
        return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(file => file.Substring(folder.Length) + "=" + File.ReadAllText(file)).OrderBy(file => file).ToArray();
    }

    [Fact]
    public void PrepareBacksUpTheFolderAndBothKeys()
    {
        using (var box = new Sandbox())
        {
            var app = Install(box);
            Assert.Equal(0, Recover(box, "prepare", app).Code);
            // The backup mirrors the installation file for file.
            Assert.Equal(Files(app), Files(Path.Combine(app + ".update-recovery", "previous")));
            var journal = File.ReadAllText(Path.Combine(app + ".update-recovery", "journal.json"));
            Assert.Contains("\"Phase\":\"prepared\"", journal);
            // Kind 7 is RegistryValueKind.MultiString, and its strings are kept in order.
            Assert.Contains("{\"Name\":\"M\",\"Kind\":7,\"Data\":[\"a\",\"b\"]}", journal);
        }
    }

    [Fact]
    public void RestorePutsBackTheFolderAndKeysExactlyAndOnlyOnce()
    {
        using (var box = new Sandbox())
        {
            var app = Install(box);
            // Snapshots are taken before prepare to compare against after restore.
            var files = Files(app);
            var values = box.Values("HKCU", InstallKey);
            Recover(box, "prepare", app);
            // A changed file, an added file, changed install values and a new uninstall key stand
            // for a half-applied update.
            File.WriteAllText(Path.Combine(app, "TabGecko.exe"), "new exe");
            File.WriteAllText(Path.Combine(app, "added.dll"), "added");
            box.SetKey("HKCU", InstallKey, "<value name=\"D\" type=\"int\">8</value><value name=\"Added\" type=\"string\">x</value>");
            box.SetKey("HKCU", UninstallKey, "<value name=\"DisplayName\" type=\"string\">TabGecko</value>");
            // A key that was absent goes with the subkeys the update gave it.
            box.SetKey("HKCU", UninstallKey + @"\Sub", "");
            Assert.Equal((0, "", ""), Recover(box, "restore", app));
            Assert.Equal(files, Files(app));
            Assert.Equal(values, box.Values("HKCU", InstallKey));
            // The uninstall key was absent at prepare, so restore removes it, and its key folder,
            // Sub included, disappears.
            Assert.Null(box.Values("HKCU", UninstallKey));
            Assert.False(Directory.Exists(Path.GetDirectoryName(box.KeyFile("HKCU", UninstallKey))));
            // The journal is now finished, so a second restore changes nothing.
            File.WriteAllText(Path.Combine(app, "TabGecko.exe"), "new exe");
            // A finished journal makes restore succeed without touching the folder.
            Assert.Equal(0, Recover(box, "restore", app).Code);
            Assert.Equal("new exe", File.ReadAllText(Path.Combine(app, "TabGecko.exe")));
        }
    }

    [Fact]
    public void CommitRemovesTheState()
    {
        using (var box = new Sandbox())
        {
            var app = Install(box);
            Recover(box, "prepare", app);
            Assert.Equal(0, Recover(box, "commit", app).Code);
            Assert.False(Directory.Exists(app + ".update-recovery"));
            // Commit deletes only the state folder and leaves the installation in place.
            Assert.True(File.Exists(Path.Combine(app, "TabGecko.exe")));
        }
    }

    [Fact]
    public void PrepareRefusesAnInstallOfTheOtherHiveOrAnotherFolder()
    {
        using (var box = new Sandbox())
        {
            var app = Install(box);
            // The same folder is also registered under HKLM, so an HKCU prepare is refused.
            box.SetKey("HKLM", InstallKey, "<value name=\"InstallLocation\" type=\"string\">" + app + "</value>");
            Assert.Equal((1, "", "Safe update requires the existing installation folder and installation mode"), Recover(box, "prepare", app));
            File.Delete(box.KeyFile("HKLM", InstallKey));
            // This time HKCU names a different folder, so prepare is refused again.
            box.SetKey("HKCU", InstallKey, "<value name=\"InstallLocation\" type=\"string\">" + box.Dir + "</value>");
            Assert.Equal(1, Recover(box, "prepare", app).Code);
            Assert.False(Directory.Exists(app + ".update-recovery"));
        }
    }

    [Fact]
    public void PrepareTakesNoBackupOfAMissingEmptyOrForeignFolder()
    {
        using (var box = new Sandbox())
        {
            var app = Path.Combine(box.Dir, "app");
            // A missing folder and then an empty one are accepted with nothing to back up, and no
            // state folder appears.
            Assert.Equal(0, Recover(box, "prepare", app).Code);
            Directory.CreateDirectory(app);
            Assert.Equal(0, Recover(box, "prepare", app).Code);
            File.WriteAllText(Path.Combine(app, "other.exe"), "");
            Assert.Equal((1, "", "Target is not a TabGecko installation"), Recover(box, "prepare", app));
            Assert.False(Directory.Exists(app + ".update-recovery"));
        }
    }

    [Fact]
    public void PrepareRollsBackALeftoverStateFirst()
    {
        using (var box = new Sandbox())
        {
            var app = Install(box);
            var files = Files(app);
            Recover(box, "prepare", app);
            // The state from the first prepare is left over as if an update had been interrupted.
            File.WriteAllText(Path.Combine(app, "TabGecko.exe"), "half updated");
            Assert.Equal(0, Recover(box, "prepare", app).Code);
            Assert.Equal(files, Files(app));
            // The second prepare first restores the folder, then takes a fresh backup, so neither
            // copy holds "half updated".
            Assert.Equal(files, Files(Path.Combine(app + ".update-recovery", "previous")));
        }
    }

    [Fact]
    public void RestoreRefusesAJournalOfOtherKeysAndAChangedBackup()
    {
        using (var box = new Sandbox())
        {
            var app = Install(box);
            Recover(box, "prepare", app);
            // The journal names the uninstall key it was written for, so restoring with another
            // key is refused.
            Assert.Equal((1, "", "Recovery journal does not match this installation"), Recover(box, "restore", app, uninstall: @"Software\Other"));
            File.WriteAllText(Path.Combine(app + ".update-recovery", "previous", "TabGecko.exe"), "tampered");
            // The backup is checked before restoring, so a changed copy is refused.
            Assert.Equal((1, "", "Recovery files changed"), Recover(box, "restore", app));
        }
    }

    [Fact]
    public void RefusesASymlinkInThePathAndBadArguments()
    {
        using (var box = new Sandbox())
        {
            var app = Install(box);
            var link = Path.Combine(box.Dir, "link");
            // ln -s makes link point at the installation, and prepare refuses to work through it.
            Process.Start("ln", "-s " + app + " " + link).WaitForExit();
            Assert.Equal((1, "", "Reparse point in installation path"), Recover(box, "prepare", link));
            // Without arguments the usage message is printed and the exit code is 1.
            Assert.Equal((1, "", "Expected action, installation, hive and registry keys"), box.Run(Exe));
            Assert.Equal((1, "", "Unknown recovery action"), Recover(box, "undo", app));
        }
    }
}
