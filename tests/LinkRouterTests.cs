/*
 * Runs the router executable under Mono inside a Sandbox with its own HOME and registry, and
 * checks its modes: --identity, --inspect, --register and a plain link. Install, Release and
 * Defaults set up an installation folder, the release ProgId's open command and each scheme's
 * UserChoice ProgId before a run. Each test then compares the exit code, standard output and
 * standard error, or the fallback.json and registry values left behind. The link tests either rely
 * on the browser stored in fallback.json, which the router reports as "open <url> <ProgId>", or
 * start ProfileManager.exe, which writes runtime.json into the same home and prints each link it
 * accepts over its pipe.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Xunit;

public class LinkRouterTests
{
    /// <summary>
    /// Choice is the prefix under which each scheme's UserChoice key sits. Command is the open
    /// command of the release ProgId, which Release points at the release installation's
    /// executable.
    /// </summary>
    const string Choice = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\", Command = @"Software\Classes\ZenmeNex.Link\shell\open\command";
    /// <summary>
    /// A fallback.json naming ordinary browsers for both schemes and the release ProgId; the link
    /// tests expect its https entry, BrowserHTML, to open https links.
    /// </summary>
    const string Stored = "{\"http\":\"BrowserURL\",\"https\":\"BrowserHTML\",\"progId\":\"ZenmeNex.Link\"}";

    /// <summary>A string value in Mono's registry form.</summary>
    static string Value(string name, string data) { return new XElement("value", new XAttribute("name", name), new XAttribute("type", "string"), data).ToString(SaveOptions.DisableFormatting); }

    /// <summary>Installs AlsaRio.exe as &lt;folder&gt;/bin/AlsaRio.exe, so that its home is &lt;folder&gt;.</summary>
    static string Install(Sandbox box, string folder)
    {
        // The home is the parent of bin, which is box.Dir/folder; ProfileManager computes the same
        // parent from the router's path, so both find runtime.json and fallback.json there.
        var exe = Path.Combine(box.Dir, folder, "bin", "AlsaRio.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe));
        // Copying the build puts the router's own path inside the sandbox, so its home is a
        // sandbox folder and not the build folder.
        File.Copy(Sandbox.Built("AlsaRio.exe"), exe);
        return exe;
    }

    /// <summary>
    /// The default folder "home" matches Install(box, "home"), so Home(box, file) names a file in
    /// that installation's home.
    /// </summary>
    static string Home(Sandbox box, string file, string folder = "home") { return Path.Combine(box.Dir, folder, file); }

    /// <summary>
    /// A release installation, registered for the release ProgId, with the given fallback.json. Under
    /// Mono, --register writes the mono binary into the command, so it is written here in the form
    /// it has on Windows.
    /// </summary>
    static void Release(Sandbox box, string fallback)
    {
        // The quoted path followed by "%1" is the form that --register writes; compare the pattern
        // checked in the register test.
        box.SetKey("HKCU", Command, Value("", "\"" + Install(box, "release") + "\" \"%1\""));
        File.WriteAllText(Home(box, "fallback.json", "release"), fallback);
    }

    static void Defaults(Sandbox box, string http, string https)
    {
        // Sets the ProgId that each scheme currently opens with; --inspect and --register read
        // these values.
        box.SetKey("HKCU", Choice + @"http\UserChoice", Value("ProgId", http));
        box.SetKey("HKCU", Choice + @"https\UserChoice", Value("ProgId", https));
    }

    [Fact]
    public void IdentityPrintsTheStartTicksOfTheProcess()
    {
        using (var box = new Sandbox())
        using (var self = Process.GetCurrentProcess())
        {
            // Passes the test process's own id, so the printed ticks can be compared with a start
            // time read here; ProfileManager stores this same reading as "started" in
            // runtime.json.
            var result = box.Run(Sandbox.Built("AlsaRio.exe"), "--identity", self.Id.ToString());
            Assert.Equal(0, result.Code);
            // Mono estimates start times anew in each process from a coarse boot clock, so the two
            // readings may differ by a few milliseconds.
            Assert.InRange(long.Parse(result.Output) - self.StartTime.ToUniversalTime().Ticks, -100000, 100000);
        }
    }

    [Fact]
    public void InspectPrintsTheDefaultsAndTheStoredFallbacks()
    {
        using (var box = new Sandbox())
        {
            var exe = Install(box, "home");
            Defaults(box, "BrowserURL", "BrowserHTML");
            File.WriteAllText(Home(box, "fallback.json"), "{\"http\":\"OldURL\",\"https\":\"OldHTML\",\"progId\":\"ZenmeNex.Link\"}");
            // http and https come from UserChoice, fallbackHttp and fallbackHttps from
            // fallback.json, and current from its progId; the tuple is exit code, output and
            // error.
            Assert.Equal((0, "{\"http\":\"BrowserURL\",\"https\":\"BrowserHTML\",\"fallbackHttp\":\"OldURL\",\"fallbackHttps\":\"OldHTML\",\"current\":\"ZenmeNex.Link\"}", ""), box.Run(exe, "--inspect"));
        }
    }

    [Fact]
    public void RegisterStoresThePreviousBrowserAndRegistersTheProgId()
    {
        using (var box = new Sandbox())
        {
            var exe = Install(box, "home");
            Defaults(box, "BrowserURL", "BrowserHTML");
            // An empty suffix registers the release ProgId itself.
            Assert.Equal(0, box.Run(exe, "--register", "").Code);
            // Because UserChoice names ordinary browsers, they are stored verbatim with the
            // release progId, which gives exactly Stored.
            Assert.Equal(Stored, File.ReadAllText(Home(box, "fallback.json")));
            // Under Mono the command holds an absolute path beginning with "/", quoted, then "%1".
            Assert.Matches("^<value name=\"\" type=\"string\">\"/[^\"]+\" \"%1\"</value>$", box.Values("HKCU", Command)[0]);
            Assert.Equal(new[] { Value("http", "ZenmeNex.Link"), Value("https", "ZenmeNex.Link") }, box.Values("HKCU", @"Software\ZenmeNex\LinkRouter\Capabilities\URLAssociations"));
            Assert.Equal(new[] { Value("ZenmeNex Links", @"Software\ZenmeNex\LinkRouter\Capabilities") }, box.Values("HKCU", @"Software\RegisteredApplications"));
        }
    }

    [Fact]
    public void RegisterDevelopmentTakesTheBrowserStoredByTheReleaseInstallation()
    {
        using (var box = new Sandbox())
        {
            var exe = Install(box, "development");
            // Both schemes already open with the release ProgId, so the current defaults cannot
            // serve as a fallback.
            Defaults(box, "ZenmeNex.Link", "ZenmeNex.Link");
            Release(box, Stored);
            // The router follows the release command to that installation's fallback.json and
            // takes BrowserURL and BrowserHTML from it, writing them under the suffixed progId
            // into the development home.
            Assert.Equal(0, box.Run(exe, "--register", ".Development").Code);
            Assert.Equal("{\"http\":\"BrowserURL\",\"https\":\"BrowserHTML\",\"progId\":\"ZenmeNex.Link.Development\"}", File.ReadAllText(Home(box, "fallback.json", "development")));
        }
    }

    [Fact]
    public void RegisterFallsBackToTheStoredBrowserForAnUnknownOrCyclicProgId()
    {
        using (var box = new Sandbox())
        {
            var exe = Install(box, "home");
            // http names an unknown suffixed ProgId, and https names the release ProgId.
            Defaults(box, "ZenmeNex.Link.Other", "ZenmeNex.Link");
            // The release ProgId leads to an installation that names that ProgId again.
            Release(box, "{\"https\":\"ZenmeNex.Link\",\"progId\":\"ZenmeNex.Link\"}");
            // This fallback.json has no progId, and its browsers are the only usable ones.
            File.WriteAllText(Home(box, "fallback.json"), "{\"http\":\"OldURL\",\"https\":\"OldHTML\"}");
            Assert.Equal(0, box.Run(exe, "--register", ".Development").Code);
            // Neither scheme yields a browser, so both keep OldURL and OldHTML, and only progId
            // changes to the development one.
            Assert.Equal("{\"http\":\"OldURL\",\"https\":\"OldHTML\",\"progId\":\"ZenmeNex.Link.Development\"}", File.ReadAllText(Home(box, "fallback.json")));
        }
    }

    [Fact]
    public void RegisterWritesNothingForAnotherSuffixOrWithoutAPreviousBrowser()
    {
        using (var box = new Sandbox())
        {
            var exe = Install(box, "home");
            Defaults(box, "ZenmeNex.Link.Other", "BrowserHTML");
            // The suffix ".Beta" is refused with exit 1.
            Assert.Equal(1, box.Run(exe, "--register", ".Beta").Code);
            // With no suffix, http still names a suffixed ProgId and there is no fallback.json, so
            // there is no earlier http browser and the run fails with the message on standard
            // error.
            Assert.Equal((1, "", "Der bisherige Standardbrowser ist nicht hinterlegt. Bitte zuerst in Windows einen normalen Browser für HTTP und HTTPS auswählen und die Einrichtung erneut starten."), box.Run(exe, "--register", ""));
            // Neither failed run leaves fallback.json or the release ProgId key behind.
            Assert.False(File.Exists(Home(box, "fallback.json")));
            Assert.Null(box.Values("HKCU", @"Software\Classes\ZenmeNex.Link"));
        }
    }

    [Fact]
    public void ALinkWithoutARunningManagerOpensInTheStoredBrowser()
    {
        using (var box = new Sandbox())
        {
            var exe = Install(box, "home");
            File.WriteAllText(Home(box, "fallback.json"), Stored);
            // The double quotes in the link reach the browser as %22, and the https link goes to
            // the stored https browser, BrowserHTML.
            Assert.Equal((0, "open https://example.com/a%22b?q=%22x%22 BrowserHTML", ""), box.Run(exe, "https://example.com/a\"b?q=\"x\""));
        }
    }

    [Fact]
    public void RefusedLinksAndAMissingBrowserShowADialog()
    {
        using (var box = new Sandbox())
        {
            var exe = Install(box, "home");
            // A scheme other than http or https, user info, a space and an overlong link, whose
            // path alone is 8192 characters, each fail with exit 1 and the same message.
            foreach (var url in new[] { "ftp://example.com/", "https://user@example.com/", "https://example.com/a b", "https://example.com/" + new string('a', 8192) })
                Assert.Equal((1, "", "ZenmeNex – Link öffnen: Ungültiger Weblink."), box.Run(exe, url));
            // The link is valid, but no fallback.json exists in the home.
            Assert.Equal((1, "", "ZenmeNex – Link öffnen: Kein normaler Browser hinterlegt. Bitte den Standardbrowser in den Windows-Einstellungen auswählen."), box.Run(exe, "https://example.com/"));
        }
    }

    /// <summary>Starts the profile manager's stand-in beside AlsaRio.exe, with a stored browser to fall back to.</summary>
    static Process Manager(Sandbox box, string exe)
    {
        // The stored browser is written first, so any link the manager does not take still opens
        // somewhere.
        File.WriteAllText(Home(box, "fallback.json"), Stored);
        // ProfileManager receives the router's path, runs its --identity for its own id, and
        // writes runtime.json into the router's home.
        var manager = box.Start(Sandbox.Built("ProfileManager.exe"), exe);
        while (!File.Exists(Home(box, "runtime.json")) && !manager.HasExited) Thread.Sleep(50);
        return manager;
    }

    [Fact]
    public void ALinkIsForwardedToTheRunningManager()
    {
        using (var box = new Sandbox())
        {
            var exe = Install(box, "home");
            using (var manager = Manager(box, exe))
            {
                // Exit 0 with no output means the link did not go to the stored browser.
                Assert.Equal((0, "", ""), box.Run(exe, "https://example.com/forwarded"));
                // ProfileManager serves until it is ended, so it must be killed before its output
                // can be read to the end.
                manager.Kill();
                Assert.Equal("https://example.com/forwarded", manager.StandardOutput.ReadToEnd().Trim());
            }
        }
    }

    [Fact]
    public void AnExpiredOrEndedManagerLeavesTheLinkToTheStoredBrowser()
    {
        using (var box = new Sandbox())
        {
            var exe = Install(box, "home");
            using (var manager = Manager(box, exe))
            {
                var runtime = Home(box, "runtime.json");
                var state = File.ReadAllText(runtime);
                // expires is in milliseconds since 1970; setting it to 0 makes the record
                // outdated, so the router opens the stored browser instead.
                File.WriteAllText(runtime, Regex.Replace(state, "\"expires\":\\d+", "\"expires\":0"));
                Assert.Equal((0, "open https://example.com/expired BrowserHTML", ""), box.Run(exe, "https://example.com/expired"));
                manager.Kill();
                manager.WaitForExit();
                // The record is current again, but its process has ended, and the link still goes
                // to the stored browser.
                File.WriteAllText(runtime, state);
                Assert.Equal((0, "open https://example.com/ended BrowserHTML", ""), box.Run(exe, "https://example.com/ended"));
                // The manager printed nothing, so neither link reached it.
                Assert.Equal("", manager.StandardOutput.ReadToEnd());
            }
        }
    }
}
