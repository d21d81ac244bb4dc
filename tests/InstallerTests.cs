/*
 * Exercises the installer host end to end through Product. Silent runs check the extracted files,
 * the uninstall registration, the shortcuts and the service handling. Wizard runs answer each page
 * with a scripted step and compare the sequence of page titles. Failure cases check exit code 1
 * and whether the message goes to standard error or a box. The last tests call Arguments and
 * SetupEngine directly. Every test shares the process-wide emulated registry, environment
 * variables and working folder, so they run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Eltavik.InstallerHost;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Joining this collection gives the class the Sandbox fixture, which deletes the run's temp
    /// folder and registry after the last test.
    /// </summary>
    [Collection("Installer")]
    public class InstallerTests
    {
        /// <summary>
        /// A step that clicks Next once on each wizard page whose title starts with one of the
        /// given titles, in order, running the action that follows a title first; every title
        /// the wizard shows is recorded.
        /// </summary>
        private static Action<Form> Wizard(List<string> seen, params object[] script)
        {
            // Index points at the next script entry. A title may be followed by an Action<Form>
            // that runs before Next is clicked on that page.
            int index = 0;
            return form =>
            {
                Label label = Ui.Field<Label>(form, "title");
                // The first form seen seeds the list and hooks TextChanged, so titles shown
                // between timer ticks, such as "Installing", are recorded even though the script
                // never clicks on them.
                if (seen.Count == 0)
                {
                    seen.Add(label.Text);
                    // Only a change to a different text is added, so a page that stays showing
                    // after Next is listed once.
                    label.TextChanged += delegate { if (seen.Last() != label.Text) seen.Add(label.Text); };
                }
                string title = label.Text;
                // Matching is by ordinal prefix, so "Welcome" meets "Welcome to <Id> Setup". A
                // title repeated in the script can match the same page again on a later tick if
                // Next left it showing.
                if (index < script.Length && title.StartsWith((string)script[index], StringComparison.Ordinal))
                {
                    // The following entry counts as an action only when it is an Action<Form>. For
                    // "Ready to Install", "Completing Setup" it is a string, so index moves by 1
                    // instead of 2.
                    var action = index + 1 < script.Length ? script[index + 1] as Action<Form> : null;
                    if (action != null) action(form);
                    index += action != null ? 2 : 1;
                    // Next is clicked after the action, so the changed folder or check box is in
                    // place when the page is left.
                    Ui.Field<Button>(form, "next").PerformClick();
                }
            };
        }

        /// <summary>
        /// Reads the target back from a shortcut laid out as ShellLink writes it, with no ID list.
        /// </summary>
        private static string LinkTarget(string path)
        {
            byte[] link = File.ReadAllBytes(path);
            Assert.Equal(0x4C, BitConverter.ToInt32(link, 0));
            Assert.Equal(new Guid("00021401-0000-0000-C000-000000000046"), new Guid(link.Skip(4).Take(16).ToArray()));
            // LinkInfo starts after the 76-byte header, and its LocalBasePathOffset sits 16 bytes
            // in. With the 0x1C header and 0x11 VolumeID that offset is 45, so the path starts at
            // byte 121 and runs to its zero byte.
            int basePath = 76 + BitConverter.ToInt32(link, 76 + 16);
            return Encoding.Default.GetString(link, basePath, Array.IndexOf(link, (byte)0, basePath) - basePath);
        }

        [Fact]
        public void SilentInstallExtractsRegistersAndLinks()
        {
            using (var product = new Product())
            {
                // Silent adds --silent and --install-dir, so no form needs answering.
                Assert.Equal(0, product.Silent());
                Assert.Equal("read me", File.ReadAllText(Path.Combine(product.InstallDirectory, "docs/readme.txt")));
                Assert.True(File.Exists(Path.Combine(product.InstallDirectory, "Uninstall.exe")));
                Assert.Equal("test\r\n2.0", File.ReadAllText(Path.Combine(product.InstallDirectory, ".eltavik-install")));
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(product.UninstallKey))
                {
                    Assert.Equal(product.InstallDirectory, key.GetValue("InstallLocation"));
                    Assert.Equal("2.0", key.GetValue("DisplayVersion"));
                    // The default scope is currentUser, so the registration is under HKCU, and the
                    // quiet uninstall command repeats that scope.
                    Assert.Contains("--uninstall --silent --scope currentUser", (string)key.GetValue("QuietUninstallString"));
                    Assert.Equal(1, key.GetValue("DesktopShortcut"));
                }
                Assert.Equal(Path.Combine(product.InstallDirectory, "App.exe"), LinkTarget(product.Desktop));
                // The Start-menu shortcut lands under Folder/Eltavik because Product.Main makes
                // Folder the working directory.
                Assert.True(File.Exists(Path.Combine(product.Folder, "Eltavik", product.Id + ".lnk")));
            }
        }

        [Fact]
        public void SilentPerMachineInstallRunsTheServiceInstallerAndCopiesItsFiles()
        {
            using (var product = new Product("perMachine"))
            {
                Assert.Equal(0, product.Silent());
                // The log holds the serviceInstallArguments from setup.json, run through
                // Service.exe. That run registered the service with Status 4.
                Assert.Equal("install " + product.Id + " " + Path.Combine(product.ServiceDirectory, "Service.exe") + "\n", product.Ran());
                using (RegistryKey service = Registry.LocalMachine.OpenSubKey(product.ServiceKey))
                {
                    // Start 3 is the demand start that the sc command writes. Status 1 shows the
                    // run left the service stopped.
                    Assert.Equal(3, service.GetValue("Start"));
                    Assert.Equal(1, service.GetValue("Status"));
                }
                Assert.True(File.Exists(Path.Combine(product.ServiceDirectory, "Service.exe")));
                Assert.NotNull(Registry.LocalMachine.OpenSubKey(product.UninstallKey));
            }
        }

        [Theory]
        [InlineData("registered service")]
        [InlineData("Installed App")]
        public void SilentInstallReusesAServiceRegisteredWithAQuotedImagePath(string serviceFolder)
        {
            using (var product = new Product("perMachine"))
            {
                // "Installed App" is the install folder itself, where the service files already are.
                string folder = Path.Combine(product.Folder, serviceFolder);
                // With a service already registered under a quoted ImagePath, the install is
                // expected to copy Service.exe into that path's folder and not run the service
                // installer, so no log may appear.
                using (RegistryKey service = Registry.LocalMachine.CreateSubKey(product.ServiceKey))
                {
                    service.SetValue("ImagePath", "\"" + Path.Combine(folder, "Service.exe") + "\" run");
                    service.Flush();
                }
                Assert.Equal(0, product.Silent());
                // App.exe and Service.exe are both copies of the same compiled program, so equal
                // lengths show the file was written there.
                Assert.Equal(new FileInfo(Path.Combine(product.InstallDirectory, "App.exe")).Length, new FileInfo(Path.Combine(folder, "Service.exe")).Length);
                Assert.False(File.Exists(Path.Combine(product.Folder, "ran.txt")));
            }
        }

        [Fact]
        public void SilentRepairRestoresOnlyChangedFilesAndKeepsTheShortcutChoice()
        {
            using (var product = new Product())
            {
                Assert.Equal(0, product.Silent());
                string readme = Path.Combine(product.InstallDirectory, "docs/readme.txt"), app = Path.Combine(product.InstallDirectory, "App.exe");
                // Three kinds of drift: changed content, a deleted file, and App.exe with intact
                // content but an older timestamp.
                File.WriteAllText(readme, "changed");
                File.Delete(Path.Combine(product.InstallDirectory, "Service.exe"));
                DateTime old = new DateTime(2001, 1, 1);
                File.SetLastWriteTimeUtc(app, old);
                // The config now defaults to no desktop shortcut, yet the shortcut must survive
                // repair, which follows the choice recorded at install.
                product.WriteConfig("currentUser", false);

                Assert.Equal(0, product.Silent("--repair"));
                Assert.Equal("read me", File.ReadAllText(readme));
                Assert.True(File.Exists(Path.Combine(product.InstallDirectory, "Service.exe")));
                // The unchanged old time shows that a file whose content still matches is left
                // alone.
                Assert.Equal(old, File.GetLastWriteTimeUtc(app));
                Assert.True(File.Exists(product.Desktop));
            }
        }

        [Fact]
        public void SilentPerMachineUninstallRemovesServiceShortcutsFilesAndRegistration()
        {
            using (var product = new Product("perMachine"))
            {
                Assert.Equal(0, product.Silent());
                Assert.Equal(0, product.Silent("--uninstall"));
                // The uninstall arguments from setup.json are logged after the earlier install
                // line.
                Assert.EndsWith("\nuninstall\n", product.Ran());
                Assert.Null(Registry.LocalMachine.OpenSubKey(product.ServiceKey));
                Assert.Null(Registry.LocalMachine.OpenSubKey(product.UninstallKey));
                Assert.False(Directory.Exists(product.InstallDirectory));
                Assert.False(File.Exists(product.Desktop));
                Assert.False(File.Exists(Path.Combine(product.Folder, "Eltavik", product.Id + ".lnk")));
            }
        }

        [Fact]
        public void WizardInstallsThroughItsPagesAndLaunchesTheProgram()
        {
            using (var product = new Product(desktop: false))
            {
                var seen = new List<string>();
                // A destination of one space keeps the wizard on the destination page, where the
                // script's second match then enters a real folder.
                Action<Form> blank = form => Ui.Field<TextBox>(form, "destination").Text = " ";
                Action<Form> folder = form => Ui.Field<TextBox>(form, "destination").Text = product.InstallDirectory;
                Action<Form> desktop = form => Ui.Field<CheckBox>(form, "desktopShortcut").Checked = true;
                int code = product.Main(Wizard(seen, "Welcome", "Select Destination", blank, "Select Destination", folder, "Select Additional Tasks", desktop, "Ready to Install", "Completing Setup"));

                Assert.Equal(0, code);
                Assert.Equal(new[] { "Welcome to " + product.Id + " Setup", "Select Destination Location", "Select Additional Tasks", "Ready to Install", "Installing", "Completing Setup" }, seen);
                Assert.True(File.Exists(product.Desktop));
                // The program writes its joined arguments plus a newline, so a bare newline means
                // App.exe was launched with no arguments.
                Assert.Equal("\n", product.Ran());
            }
        }

        [Fact]
        public void WizardMaintenanceReplacesFilesOfAnInstalledProduct()
        {
            using (var product = new Product())
            {
                Assert.Equal(0, product.Silent());
                string app = Path.Combine(product.InstallDirectory, "App.exe");
                // Replace files is expected to rewrite App.exe even though its content matches, so
                // the old time must be gone afterwards.
                File.SetLastWriteTimeUtc(app, new DateTime(2001, 1, 1));
                var seen = new List<string>();
                Action<Form> replace = form => Ui.Field<RadioButton>(form, "replaceFiles").Checked = true;
                Action<Form> noLaunch = form => Ui.Field<CheckBox>(form, "launch").Checked = false;
                // Pointing --install-dir at an existing install makes the wizard open on the
                // Maintain page rather than Welcome.
                int code = product.Main(Wizard(seen, "Maintain", replace, "Ready to Replace files", "Replace files complete", noLaunch), "--install-dir", product.InstallDirectory);

                Assert.Equal(0, code);
                Assert.Equal(new[] { "Maintain " + product.Id, "Ready to Replace files", "Replace files in progress", "Replace files complete" }, seen);
                Assert.NotEqual(new DateTime(2001, 1, 1), File.GetLastWriteTimeUtc(app));
            }
        }

        [Fact]
        public void WizardUninstallRemovesTheProduct()
        {
            using (var product = new Product())
            {
                Assert.Equal(0, product.Silent());
                var seen = new List<string>();
                int code = product.Main(Wizard(seen, "Uninstall " + product.Id, "Uninstallation Complete"), "--uninstall", "--install-dir", product.InstallDirectory);

                Assert.Equal(0, code);
                Assert.Equal(new[] { "Uninstall " + product.Id, "Uninstalling", "Uninstallation Complete" }, seen);
                Assert.False(Directory.Exists(product.InstallDirectory));
                Assert.Null(Registry.CurrentUser.OpenSubKey(product.UninstallKey));
            }
        }

        [Fact]
        public void WizardUpdateOfAnInstalledProductTakesTheInstallPages()
        {
            using (var product = new Product())
            {
                Assert.Equal(0, product.Silent());
                var seen = new List<string>();
                Action<Form> noLaunch = form => Ui.Field<CheckBox>(form, "launch").Checked = false;
                // --update on an installed product goes through the install pages.
                int code = product.Main(Wizard(seen, "Welcome", "Select Destination", "Select Additional Tasks", "Ready to Install", "Completing Setup", noLaunch), "--update");

                Assert.Equal(0, code);
                Assert.Equal("Installing", seen[4]);
                // The registration still names the first install folder.
                Assert.Equal(product.InstallDirectory, Registry.CurrentUser.OpenSubKey(product.UninstallKey).GetValue("InstallLocation"));
            }
        }

        [Theory]
        [InlineData("Missing setup argument --payload.", "--payload", "", true)]
        [InlineData("The installation scope is invalid.", "--scope", "everyone", true)]
        [InlineData("The package contains an unsafe path.", "../x", null, true)]
        [InlineData("The installation directory is unsafe.", "--install-dir", "/tmp/a", true)]
        [InlineData("Missing setup argument --payload.", "--payload", "", false)]
        public void FailureExitsOneWithItsMessageOnStandardErrorWhenSilentElseInABox(string message, string name, string value, bool silent)
        {
            // When value is null, name becomes a package entry, such as "../x", which extraction
            // refuses.
            using (var product = new Product(extraEntries: value == null ? new[] { name } : new string[0]))
            {
                var shown = new List<string>();
                // Each box shown is recorded by its private msgbox_text field and closed, so Main
                // can return.
                Action<Form> answer = form => { shown.Add(Ui.Field<string>(form, "msgbox_text")); form.Close(); };
                // A repeated switch keeps its last value, so name and value override the defaults.
                var args = new List<string> { "--install-dir", product.InstallDirectory };
                if (silent) args.Add("--silent");
                if (value != null) args.AddRange(new[] { name, value });
                var error = new StringWriter();
                TextWriter standardError = Console.Error;
                // Standard error is captured so a silent failure's message can be compared, then
                // restored in finally for the tests that follow.
                Console.SetError(error);
                try
                {
                    Assert.Equal(1, product.Main(answer, args.ToArray()));
                }
                finally
                {
                    Console.SetError(standardError);
                }
                // Silent runs show no box and write the message plus a newline to standard error.
                // Wizard runs show exactly one box and leave standard error empty.
                Assert.Equal(silent ? new string[0] : new[] { message }, shown);
                Assert.Equal(silent ? message + Environment.NewLine : "", error.ToString());
                // A failed run leaves no registration behind.
                Assert.Null(Registry.CurrentUser.OpenSubKey(product.UninstallKey));
            }
        }

        [Fact]
        public void WizardFailureShowsTheFinishedPageAndExitsOne()
        {
            using (var product = new Product(extraEntries: "../x"))
            {
                var seen = new List<string>();
                // A failing package ends the wizard on the "Setup Could Not Complete" page, where
                // Next closes it.
                int code = product.Main(Wizard(seen, "Welcome", "Select Destination", "Select Additional Tasks", "Ready to Install", "Setup Could Not Complete"), "--install-dir", product.InstallDirectory);

                Assert.Equal(1, code);
                Assert.Equal("Setup Could Not Complete", seen.Last());
                Assert.Null(Registry.CurrentUser.OpenSubKey(product.UninstallKey));
            }
        }

        [Fact]
        public void ArgumentsParseSwitchesValuesRepeatsAndStrayTokens()
        {
            // "stray" lacks the switch prefix and is dropped. "--Scope" overrides "--scope"
            // regardless of case, and bare switches map to "true", which leaves four keys.
            // Required rejects the whitespace-only config value.
            var values = Arguments.Parse(new[] { "stray", "--silent", "--scope", "currentUser", "--Scope", "perMachine", "--repair", "--config", " " });
            Assert.Equal("true", values["silent"]);
            Assert.Equal("perMachine", Arguments.Value(values, "scope"));
            Assert.Equal("true", values["repair"]);
            Assert.Equal(4, values.Count);
            Assert.Null(Arguments.Value(values, "stray"));
            Assert.Throws<ArgumentException>(() => Arguments.Required(values, "config"));
        }

        [Fact]
        public void ScopeIsCheckedCaseInsensitively()
        {
            // NormalizeScope returns the canonical spelling, and null throws InvalidDataException.
            Assert.Equal("perMachine", SetupEngine.NormalizeScope("PERMACHINE"));
            Assert.Equal("currentUser", SetupEngine.NormalizeScope("currentuser"));
            Assert.Throws<InvalidDataException>(() => SetupEngine.NormalizeScope(null));
        }

        [Fact]
        public void InstallFolderComesFromTheSwitchThenTheRegistrationThenTheExpandedDefault()
        {
            using (var product = new Product())
            {
                // Precedence is traced in order: the expanded default, then the registered
                // InstallLocation, then the request's own folder.
                Environment.SetEnvironmentVariable("ELTAVIK_TEST_HOME", product.Folder);
                var request = new SetupRequest { Config = new SetupConfig { appId = product.Id, defaultCurrentUserDirectory = "%ELTAVIK_TEST_HOME%/user" }, Scope = "currentUser" };
                Assert.Equal(Path.Combine(product.Folder, "user"), SetupEngine.ResolveInstallDirectory(request));
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(product.UninstallKey)) key.SetValue("InstallLocation", "/registered/folder");
                Assert.Equal("/registered/folder", SetupEngine.ResolveInstallDirectory(request));
                request.InstallDirectory = product.InstallDirectory;
                Assert.Equal(product.InstallDirectory, SetupEngine.ResolveInstallDirectory(request));
            }
        }
    }
}
