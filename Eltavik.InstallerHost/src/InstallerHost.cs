/*
 * A Windows setup host that installs, repairs or uninstalls one product, driven by a JSON
 * configuration and by command-line switches. It runs silently or through a wizard form. Main
 * turns the switches and configuration into a SetupRequest, which SetupEngine's public methods
 * take as their only shared input. Install and Repair share one routine: it validates the request,
 * checks for administrator rights on per-machine installs, stops running copies and a registered
 * service, unpacks a zip payload, configures the service, copies the setup program in as
 * Uninstall.exe, and writes shortcuts and an Uninstall registry entry. Uninstall undoes these
 * steps, using the scope's registry hive (HKLM for perMachine, HKCU for currentUser) to find what
 * was installed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Eltavik.InstallerHost
{
    /// <summary>
    /// Entry point: runs the requested operation silently or through the wizard. A silent run
    /// returns 0 on success, and any failure returns 1 with its message on standard error.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Windows Forms and MessageBox expect the entry thread to be a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Both calls must come before any form or message box is created.
            // SetCompatibleTextRenderingDefault throws once a window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            try
            {
                // Errors from the next lines, such as an ArgumentException for a missing --config,
                // are caught below and turn into exit code 1.
                var values = Arguments.Parse(args);
                string configPath = Arguments.Required(values, "config");
                var serializer = new JavaScriptSerializer();
                // JSON keys are bound to SetupConfig's lowercase property names. A file that holds
                // only the JSON literal null deserializes to null, which the next check turns into
                // an error.
                var config = serializer.Deserialize<SetupConfig>(File.ReadAllText(configPath));
                if (config == null)
                {
                    throw new InvalidDataException("Setup configuration is invalid.");
                }

                // A switch counts as set whenever its key is present, so "--silent false" still
                // sets Silent. Scope falls back to the configured default here, and it is only
                // validated later, by NormalizeScope.
                var request = new SetupRequest
                {
                    Config = config,
                    PayloadPath = Arguments.Required(values, "payload"),
                    SourceSetupPath = Arguments.Required(values, "source"),
                    Scope = Arguments.Value(values, "scope") ?? config.defaultScope,
                    Silent = values.ContainsKey("silent"),
                    Update = values.ContainsKey("update"),
                    Uninstall = values.ContainsKey("uninstall"),
                    Repair = values.ContainsKey("repair"),
                    ReplaceFiles = values.ContainsKey("replace-files"),
                    InstallDirectory = Arguments.Value(values, "install-dir")
                };

                // In a silent run, --uninstall takes precedence over --repair, and --repair over a
                // plain install.
                if (request.Silent)
                {
                    if (request.Uninstall)
                    {
                        SetupEngine.Uninstall(request, null);
                    }
                    else if (request.Repair)
                    {
                        // The desktop shortcut choice is read back from the existing registration,
                        // so a silent repair keeps whatever was chosen earlier.
                        SetupEngine.Repair(request, request.InstallDirectory, SetupEngine.DesktopShortcutPreference(request), null);
                    }
                    else
                    {
                        SetupEngine.Install(request, request.InstallDirectory, SetupEngine.DesktopShortcutPreference(request), null);
                    }
                    // The exit code is 0 only when the chosen operation returned without throwing.
                    return 0;
                }

                // Run blocks until the wizard closes. The exit code is then Environment.ExitCode
                // as it stands, which is 0 unless something set it.
                Application.Run(new WizardForm(request));
                return Environment.ExitCode;
            }
            catch (Exception exception)
            {
                // A silent run must not wait for a click, so it writes the message to standard
                // error. Every other failure is shown in a message box.
                if (Arguments.Parse(args).ContainsKey("silent"))
                {
                    Console.Error.WriteLine(exception.Message);
                }
                else
                {
                    MessageBox.Show(exception.Message, "Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                // Both failure paths return 1, silent or not.
                return 1;
            }
        }
    }

    /// <summary>
    /// Configuration bound from the setup JSON file. Scope strings are "currentUser" or
    /// "perMachine" in any case. Directory values may contain %VARIABLES%, which are expanded when
    /// they are used.
    /// </summary>
    internal sealed class SetupConfig
    {
        /// <summary>
        /// Required by ValidateRequest. It is written with version into the .eltavik-install marker
        /// file in the install folder.
        /// </summary>
        public string productId { get; set; }
        /// <summary>
        /// Required. It is the name of the subkey under the Uninstall registry key for this
        /// product.
        /// </summary>
        public string appId { get; set; }
        public string productName { get; set; }
        public string version { get; set; }
        public string publisher { get; set; }
        /// <summary>
        /// Required. It is a file name relative to the install folder. Its name without extension
        /// is also used to find running copies to close.
        /// </summary>
        public string executable { get; set; }
        /// <summary>
        /// The service is only handled for perMachine installs, and only when serviceExecutable is
        /// also set.
        /// </summary>
        public string serviceName { get; set; }
        public string serviceExecutable { get; set; }
        /// <summary>
        /// Passed to serviceExecutable, run from the install folder, when the service isn't yet
        /// registered. A nonzero exit fails the install.
        /// </summary>
        public string serviceInstallArguments { get; set; }
        /// <summary>
        /// Passed to serviceExecutable during uninstall. Its exit code and any failure are ignored.
        /// </summary>
        public string serviceUninstallArguments { get; set; }
        /// <summary>
        /// An optional file, relative to the install folder, that is copied next to the service
        /// executable in the service's folder.
        /// </summary>
        public string serviceConfigFile { get; set; }
        /// <summary>
        /// The service folder to use when the registered service has no usable ImagePath.
        /// </summary>
        public string serviceInstalledDirectory { get; set; }
        public string defaultScope { get; set; }
        public string defaultCurrentUserDirectory { get; set; }
        public string defaultMachineDirectory { get; set; }
        /// <summary>
        /// Used when the registry holds no DWORD DesktopShortcut value for this product.
        /// </summary>
        public bool desktopShortcutDefault { get; set; }
    }

    /// <summary>
    /// Everything one run needs: the configuration plus the choices taken from the command line.
    /// </summary>
    internal sealed class SetupRequest
    {
        public SetupConfig Config { get; set; }
        /// <summary>
        /// The zip archive whose entries are unpacked into the install folder.
        /// </summary>
        public string PayloadPath { get; set; }
        /// <summary>
        /// The running setup program. It is copied to Uninstall.exe, and compared with that file to
        /// tell when setup runs as the installed uninstaller.
        /// </summary>
        public string SourceSetupPath { get; set; }
        /// <summary>
        /// Kept exactly as given. Every scope-dependent call normalizes it again and throws if it
        /// is neither accepted value.
        /// </summary>
        public string Scope { get; set; }
        public bool Silent { get; set; }
        public bool Update { get; set; }
        public bool Uninstall { get; set; }
        public bool Repair { get; set; }
        public bool ReplaceFiles { get; set; }
        /// <summary>
        /// Null or blank means the folder is resolved from the registry or the configured default.
        /// </summary>
        public string InstallDirectory { get; set; }
    }

    internal static class Arguments
    {
        /// <summary>
        /// Collects "--name value" pairs into a map with case-insensitive keys. A later repeat of a
        /// key overwrites the earlier one. A switch followed by another switch, or by nothing, gets
        /// the value "true". Tokens without "--" that aren't taken as a value are skipped. Example:
        /// ["--silent", "--scope", "perMachine", "x"] gives silent=true and scope=perMachine, and
        /// "x" is dropped. A value that itself begins with "--" can't be passed.
        /// </summary>
        internal static IDictionary<string, string> Parse(string[] args)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Length; i++)
            {
                string current = args[i];
                if (!current.StartsWith("--", StringComparison.Ordinal))
                {
                    continue;
                }
                string key = current.Substring(2);
                string value = "true";
                // Looking ahead one token is what lets a bare flag be followed directly by the
                // next switch.
                if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    value = args[++i];
                }
                result[key] = value;
            }
            return result;
        }

        /// <summary>
        /// A key that is present but blank counts as missing, and the message names the switch.
        /// </summary>
        internal static string Required(IDictionary<string, string> values, string key)
        {
            string value;
            if (!values.TryGetValue(key, out value) || string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("Missing setup argument --" + key + ".");
            }
            return value;
        }

        /// <summary>
        /// Returns the raw text, or null when the key is absent. A bare switch yields "true".
        /// </summary>
        internal static string Value(IDictionary<string, string> values, string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : null;
        }
    }

    /// <summary>
    /// Stateless setup steps that work directly on the registry, the file system, processes and
    /// Windows services.
    /// </summary>
    internal static class SetupEngine
    {
        /// <summary>
        /// Picks the install folder in priority order. An explicit folder comes first, made
        /// absolute against the current directory. Next is the InstallLocation already registered
        /// under the scope's hive. Last is the configured default for the scope, with environment
        /// variables expanded, for example %LOCALAPPDATA% becoming the user's local application
        /// data path. If the chosen default is null, ExpandEnvironmentVariables throws.
        /// </summary>
        internal static string ResolveInstallDirectory(SetupRequest request)
        {
            if (!string.IsNullOrWhiteSpace(request.InstallDirectory))
            {
                return Path.GetFullPath(request.InstallDirectory);
            }

            string existing = ReadInstallDirectory(request.Config, request.Scope);
            if (!string.IsNullOrWhiteSpace(existing))
            {
                // The registered location is returned as stored, without being made absolute.
                return existing;
            }

            string configured = IsMachine(request.Scope)
                ? request.Config.defaultMachineDirectory
                : request.Config.defaultCurrentUserDirectory;
            return Environment.ExpandEnvironmentVariables(configured);
        }

        internal static void Install(SetupRequest request, string installDirectory, bool desktopShortcut, Action<int, string> progress)
        {
            // Passing true for replaceFiles rewrites every packaged file, whether or not it
            // already matches.
            InstallFiles(request, installDirectory, desktopShortcut, true, "Installing", "Installation complete.", progress);
        }

        internal static void Repair(SetupRequest request, string installDirectory, bool desktopShortcut, Action<int, string> progress)
        {
            // Passing false for replaceFiles means that only files missing on disk, or differing
            // in size or SHA-256 hash, are extracted.
            InstallFiles(request, installDirectory, desktopShortcut, false, "Repairing", "Repair complete.", progress);
        }

        /// <summary>
        /// Reads the DWORD that WriteUninstallRegistration stores, where any nonzero value means a
        /// desktop shortcut is wanted. A missing key, a non-integer value, or any exception,
        /// including an invalid scope, falls back to the configuration default.
        /// </summary>
        internal static bool DesktopShortcutPreference(SetupRequest request)
        {
            try
            {
                using (var key = RootFor(request.Scope).OpenSubKey(UninstallKey(request.Config)))
                {
                    if (key != null && key.GetValue("DesktopShortcut") is int)
                    {
                        return (int)key.GetValue("DesktopShortcut") != 0;
                    }
                }
            }
            catch
            {
            }
            return request.Config.desktopShortcutDefault;
        }

        internal static bool IsInstalled(SetupRequest request)
        {
            // Only the registered InstallLocation is checked. Whether that folder still exists
            // isn't tested.
            return !string.IsNullOrWhiteSpace(ReadInstallDirectory(request.Config, request.Scope));
        }

        /// <summary>
        /// Returns the registered DisplayVersion, or null when there is no registration, the value
        /// isn't a string, or reading fails.
        /// </summary>
        internal static string InstalledVersion(SetupRequest request)
        {
            try
            {
                using (var key = RootFor(request.Scope).OpenSubKey(UninstallKey(request.Config)))
                {
                    return key == null ? null : key.GetValue("DisplayVersion") as string;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The steps run in an order the later ones depend on. Checks run before anything on disk
        /// changes. Running programs and the service are stopped before extraction, so their files
        /// aren't locked. The service is configured after extraction, because its installer comes
        /// from the payload. The uninstaller, the shortcuts, the registration and the marker file
        /// come last, once the files are in place. Progress runs from 0 to 78 for extraction, 82
        /// for the service and 100 at the end.
        /// </summary>
        private static void InstallFiles(SetupRequest request, string installDirectory, bool desktopShortcut, bool replaceFiles, string action, string completion, Action<int, string> progress)
        {
            ValidateRequest(request);
            // IsMachine also throws here for an invalid scope. Under UAC, a process that isn't
            // elevated normally doesn't test as an administrator.
            if (IsMachine(request.Scope) && !IsAdministrator())
            {
                throw new UnauthorizedAccessException("Administrator permission is required for this installation.");
            }

            // An explicit folder argument takes precedence over ResolveInstallDirectory.
            installDirectory = string.IsNullOrWhiteSpace(installDirectory) ? ResolveInstallDirectory(request) : Path.GetFullPath(installDirectory);
            // Throws before any process is stopped or any file is written when the folder is a
            // drive root or too short a path.
            EnsureSafeInstallPath(installDirectory);
            // Running copies of the main executable from this folder are asked to close first, so
            // extraction doesn't hit locked files.
            StopApplication(request.Config.executable, installDirectory);
            // So is a registered service, which may run from the install folder. ConfigureService
            // stops it again after a service installer has run.
            if (IsMachine(request.Scope) && !string.IsNullOrWhiteSpace(request.Config.serviceName) && !string.IsNullOrWhiteSpace(request.Config.serviceExecutable))
            {
                // The Services registry key tells whether the service exists. Because &&
                // short-circuits, Status isn't read for a service that isn't registered, where
                // ServiceController would throw.
                using (RegistryKey installed = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + request.Config.serviceName))
                using (var controller = new ServiceController(request.Config.serviceName))
                {
                    if (installed != null && controller.Status != ServiceControllerStatus.Stopped && controller.CanStop)
                    {
                        controller.Stop();
                        // WaitForStatus throws a timeout exception if the service hasn't stopped
                        // within 30 seconds, which aborts the install.
                        controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                }
            }
            Directory.CreateDirectory(installDirectory);

            using (ZipArchive archive = ZipFile.OpenRead(request.PayloadPath))
            {
                // The trailing separator makes the prefix check below exact. With root C:\App\, an
                // entry "../App2/x" resolves to C:\App2\x, which doesn't start with the root and
                // is rejected.
                string root = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // Max keeps the progress division from dividing by zero for an archive with no
                // entries.
                int total = Math.Max(archive.Entries.Count, 1);
                for (int i = 0; i < archive.Entries.Count; i++)
                {
                    ZipArchiveEntry entry = archive.Entries[i];
                    // Forward slashes from the zip are turned into Windows separators, and
                    // GetFullPath collapses any ".." segments before the check.
                    string destination = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("The package contains an unsafe path.");
                    }
                    // An entry with an empty Name is a folder entry, since its FullName ends in a
                    // slash.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(destination);
                    }
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        if (replaceFiles || !FileMatches(entry, destination))
                        {
                            entry.ExtractToFile(destination, true);
                        }
                    }
                    if (progress != null)
                    {
                        // Integer arithmetic maps extraction onto 0 to 78 percent. For example,
                        // with 10 entries the fifth reports 5 * 78 / 10 = 39.
                        progress((i + 1) * 78 / total, action + " " + request.Config.productName + "...");
                    }
                }
            }

            ConfigureService(request, installDirectory, progress);
            string uninstaller = Path.Combine(installDirectory, "Uninstall.exe");
            // When setup is already running as the installed Uninstall.exe, copying it onto itself
            // is skipped.
            if (!string.Equals(Path.GetFullPath(request.SourceSetupPath), Path.GetFullPath(uninstaller), StringComparison.OrdinalIgnoreCase))
            {
                // Overwrites any earlier uninstaller with the running setup program.
                File.Copy(request.SourceSetupPath, uninstaller, true);
            }
            // Called on repair too, so a changed desktop choice either adds or removes the desktop
            // shortcut.
            CreateShortcuts(request, installDirectory, desktopShortcut);
            WriteUninstallRegistration(request, installDirectory, uninstaller, desktopShortcut);
            // The marker file holds the productId and the version on two lines, separated by CRLF.
            File.WriteAllText(Path.Combine(installDirectory, ".eltavik-install"), request.Config.productId + "\r\n" + request.Config.version);
            if (progress != null)
            {
                progress(100, completion);
            }
        }

        /// <summary>
        /// Compares lengths first, so that only same-sized files are hashed. Then it hashes the
        /// packaged entry and the file on disk with SHA-256 and compares the hashes byte by byte. A
        /// missing file counts as different.
        /// </summary>
        private static bool FileMatches(ZipArchiveEntry entry, string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }
            FileInfo info = new FileInfo(path);
            // ZipArchiveEntry.Length is the uncompressed size, so it can be compared directly with
            // the size on disk.
            if (info.Length != entry.Length)
            {
                return false;
            }
            using (SHA256 sha = SHA256.Create())
            using (var packaged = entry.Open())
            using (var existing = File.OpenRead(path))
            {
                byte[] packagedHash = sha.ComputeHash(packaged);
                byte[] existingHash = sha.ComputeHash(existing);
                if (packagedHash.Length != existingHash.Length)
                {
                    return false;
                }
                for (int i = 0; i < packagedHash.Length; i++)
                {
                    if (packagedHash[i] != existingHash[i])
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Works in this order: stop the application, remove the service, delete shortcuts, delete
        /// files, and drop the registration last. The folder comes from ResolveInstallDirectory, so
        /// the --install-dir in the registered uninstall commands selects it.
        /// </summary>
        internal static void Uninstall(SetupRequest request, Action<int, string> progress)
        {
            string installDirectory = ResolveInstallDirectory(request);
            // The same path guard as install keeps a recursive delete away from a drive root or a
            // very short path.
            EnsureSafeInstallPath(installDirectory);
            StopApplication(request.Config.executable, installDirectory);
            RemoveService(request, installDirectory, progress);
            if (progress != null)
            {
                progress(20, "Removing shortcuts...");
            }
            DeleteShortcuts(request.Config);
            if (progress != null)
            {
                progress(45, "Removing application files...");
            }
            // A folder that is already gone is skipped, and the registration is still removed.
            if (Directory.Exists(installDirectory))
            {
                string uninstaller = Path.GetFullPath(Path.Combine(installDirectory, "Uninstall.exe"));
                // Both paths are made absolute, so the comparison isn't thrown off by relative
                // forms.
                if (!string.Equals(Path.GetFullPath(request.SourceSetupPath), uninstaller, StringComparison.OrdinalIgnoreCase))
                {
                    // Setup is running from elsewhere, so the whole folder, the uninstaller
                    // included, is removed.
                    Directory.Delete(installDirectory, true);
                }
                else
                {
                    // Setup runs as the installed Uninstall.exe, which can't be deleted while it
                    // runs, so that file alone is left in the folder.
                    foreach (string directory in Directory.GetDirectories(installDirectory))
                    {
                        Directory.Delete(directory, true);
                    }
                    foreach (string file in Directory.GetFiles(installDirectory))
                    {
                        if (!string.Equals(Path.GetFullPath(file), uninstaller, StringComparison.OrdinalIgnoreCase))
                        {
                            File.Delete(file);
                        }
                    }
                }
            }
            // Runs after the files are gone. Errors are swallowed inside.
            DeleteUninstallRegistration(request.Config, request.Scope);
            if (progress != null)
            {
                progress(100, "Uninstallation complete.");
            }
        }

        /// <summary>
        /// Checks the payload and setup files exist and the required configuration values are
        /// present. NormalizeScope is called only for its exception on an invalid scope, and its
        /// result is discarded.
        /// </summary>
        private static void ValidateRequest(SetupRequest request)
        {
            if (!File.Exists(request.PayloadPath) || !File.Exists(request.SourceSetupPath))
            {
                throw new FileNotFoundException("Setup files are incomplete.");
            }
            if (request.Config == null || string.IsNullOrWhiteSpace(request.Config.productId) || string.IsNullOrWhiteSpace(request.Config.appId) || string.IsNullOrWhiteSpace(request.Config.executable))
            {
                throw new InvalidDataException("Setup configuration is incomplete.");
            }
            NormalizeScope(request.Scope);
        }

        /// <summary>
        /// Case-insensitive. For example, "PERMACHINE" returns "perMachine". Null or any other text
        /// throws.
        /// </summary>
        internal static string NormalizeScope(string scope)
        {
            if (string.Equals(scope, "currentUser", StringComparison.OrdinalIgnoreCase))
            {
                return "currentUser";
            }
            if (string.Equals(scope, "perMachine", StringComparison.OrdinalIgnoreCase))
            {
                return "perMachine";
            }
            throw new InvalidDataException("The installation scope is invalid.");
        }

        /// <summary>
        /// Because this normalizes first, every scope-dependent call throws on an invalid scope
        /// unless it sits inside a catch.
        /// </summary>
        private static bool IsMachine(string scope)
        {
            return string.Equals(NormalizeScope(scope), "perMachine", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsAdministrator()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// perMachine maps to HKEY_LOCAL_MACHINE and currentUser to HKEY_CURRENT_USER.
        /// </summary>
        private static RegistryKey RootFor(string scope)
        {
            return IsMachine(scope) ? Registry.LocalMachine : Registry.CurrentUser;
        }

        /// <summary>
        /// Windows lists installed programs from the subkeys of this key, so appId names this
        /// product's entry.
        /// </summary>
        private static string UninstallKey(SetupConfig config)
        {
            return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + config.appId;
        }

        /// <summary>
        /// Returns null for a missing key, a non-string value, or any error, including an invalid
        /// scope.
        /// </summary>
        private static string ReadInstallDirectory(SetupConfig config, string scope)
        {
            try
            {
                using (var key = RootFor(scope).OpenSubKey(UninstallKey(config)))
                {
                    return key == null ? null : key.GetValue("InstallLocation") as string;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// CreateSubKey opens the entry if it already exists, so a repair overwrites the same
        /// values. The three command lines carry --scope and --install-dir, so the uninstaller acts
        /// on this exact folder and hive. ModifyPath has no action switch, so it leads to the
        /// wizard.
        /// </summary>
        private static void WriteUninstallRegistration(SetupRequest request, string installDirectory, string uninstaller, bool desktopShortcut)
        {
            using (var key = RootFor(request.Scope).CreateSubKey(UninstallKey(request.Config)))
            {
                key.SetValue("DisplayName", request.Config.productName);
                key.SetValue("DisplayVersion", request.Config.version);
                key.SetValue("Publisher", request.Config.publisher);
                key.SetValue("InstallLocation", installDirectory);
                key.SetValue("DisplayIcon", Path.Combine(installDirectory, request.Config.executable));
                key.SetValue("UninstallString", Quote(uninstaller) + " --uninstall --scope " + request.Scope + " --install-dir " + Quote(installDirectory));
                key.SetValue("QuietUninstallString", Quote(uninstaller) + " --uninstall --silent --scope " + request.Scope + " --install-dir " + Quote(installDirectory));
                key.SetValue("ModifyPath", Quote(uninstaller) + " --scope " + request.Scope + " --install-dir " + Quote(installDirectory));
                // Stored as a DWORD, because DesktopShortcutPreference only accepts an int value.
                key.SetValue("DesktopShortcut", desktopShortcut ? 1 : 0, RegistryValueKind.DWord);
                // Passing false lets the delete succeed silently when the value isn't there.
                key.DeleteValue("NoModify", false);
                key.DeleteValue("NoRepair", false);
            }
        }

        private static void DeleteUninstallRegistration(SetupConfig config, string scope)
        {
            try
            {
                // A missing key is tolerated by the false argument, and any other failure is
                // swallowed.
                RootFor(scope).DeleteSubKeyTree(UninstallKey(config), false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The Start menu shortcut is always created. The desktop one is created, or an existing
        /// one is deleted, to match the choice. ShellLink.Create is passed the link path, the
        /// executable, the install folder and the product name.
        /// </summary>
        private static void CreateShortcuts(SetupRequest request, string installDirectory, bool desktopShortcut)
        {
            bool machine = IsMachine(request.Scope);
            // Start menu shortcuts go in a "Eltavik" subfolder of the per-user or all-users
            // Programs folder.
            string folder = Path.Combine(Environment.GetFolderPath(machine ? Environment.SpecialFolder.CommonPrograms : Environment.SpecialFolder.Programs), "Eltavik");
            Directory.CreateDirectory(folder);
            string target = Path.Combine(installDirectory, request.Config.executable);
            ShellLink.Create(Path.Combine(folder, request.Config.productName + ".lnk"), target, installDirectory, request.Config.productName);
            // Per-machine installs use the all-users desktop, and per-user installs use the user's
            // own desktop.
            string desktop = Environment.GetFolderPath(machine ? Environment.SpecialFolder.CommonDesktopDirectory : Environment.SpecialFolder.DesktopDirectory);
            string shortcut = Path.Combine(desktop, request.Config.productName + ".lnk");
            if (desktopShortcut)
            {
                ShellLink.Create(shortcut, target, installDirectory, request.Config.productName);
            }
            else if (File.Exists(shortcut))
            {
                File.Delete(shortcut);
            }
        }

        private static void DeleteShortcuts(SetupConfig config)
        {
            // All four locations are searched whatever the scope. For each one, both the
            // "Eltavik" start-menu path and a direct desktop-style path are tried.
            string[] folders = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
            };
            foreach (string baseFolder in folders)
            {
                try
                {
                    // A base folder that already ends in Eltavik is used as is, rather than
                    // getting a second Eltavik level.
                    string programs = baseFolder.EndsWith("Eltavik", StringComparison.OrdinalIgnoreCase) ? baseFolder : Path.Combine(baseFolder, "Eltavik");
                    string start = Path.Combine(programs, config.productName + ".lnk");
                    if (File.Exists(start))
                    {
                        File.Delete(start);
                    }
                    string desktop = Path.Combine(baseFolder, config.productName + ".lnk");
                    if (File.Exists(desktop))
                    {
                        File.Delete(desktop);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Finds processes by the executable's name without its extension, and closes only those
        /// whose image lies under the install folder. CloseMainWindow asks the main window to
        /// close, and a process still running after 15 seconds makes the whole operation fail.
        /// Reading MainModule can throw for a process this one can't open, and the finally only
        /// disposes, so such an error reaches the caller.
        /// </summary>
        private static void StopApplication(string executable, string installDirectory)
        {
            foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)))
            {
                try
                {
                    // Only processes started from inside the install folder are closed. Same-named
                    // programs elsewhere, a sibling folder such as C:\App2 included, are left running.
                    if (process.MainModule.FileName.StartsWith(Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        process.CloseMainWindow();
                        if (!process.WaitForExit(15000))
                        {
                            throw new InvalidOperationException("Close " + executable + " before continuing.");
                        }
                    }
                }
                finally
                {
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Applies only to per-machine installs that have both service names. It registers the
        /// service through its own executable if it isn't registered yet. It then sets the start
        /// type to manual with sc.exe, where "start=" needs the space before its value. It stops
        /// the service if it is running, and then copies its files to the folder the service runs
        /// from.
        /// </summary>
        private static void ConfigureService(SetupRequest request, string installDirectory, Action<int, string> progress)
        {
            if (!IsMachine(request.Scope) || string.IsNullOrWhiteSpace(request.Config.serviceName) || string.IsNullOrWhiteSpace(request.Config.serviceExecutable))
            {
                return;
            }
            if (progress != null)
            {
                progress(82, "Configuring the background service...");
            }

            string serviceKey = @"SYSTEM\CurrentControlSet\Services\" + request.Config.serviceName;
            using (RegistryKey installed = Registry.LocalMachine.OpenSubKey(serviceKey))
            {
                if (installed == null)
                {
                    // The installer runs from the freshly extracted folder, with that folder as
                    // its working directory.
                    int code = RunProcess(Path.Combine(installDirectory, request.Config.serviceExecutable), request.Config.serviceInstallArguments);
                    if (code != 0)
                    {
                        throw new InvalidOperationException("The background service could not be installed. Exit code: " + code + ".");
                    }
                }
            }

            int configExitCode = RunProcess("sc.exe", "config " + Quote(request.Config.serviceName) + " start= demand");
            if (configExitCode != 0)
            {
                throw new InvalidOperationException("The background service could not be configured. Exit code: " + configExitCode + ".");
            }
            using (var controller = new ServiceController(request.Config.serviceName))
            {
                // Refresh makes Status reflect the service as it is after the installer and sc.exe
                // have run.
                controller.Refresh();
                if (controller.Status != ServiceControllerStatus.Stopped)
                {
                    if (!controller.CanStop)
                    {
                        throw new InvalidOperationException("The background service cannot be restarted.");
                    }
                    controller.Stop();
                    controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                }
            }
            // The copy comes after the stop, so the service's executable isn't locked while it is
            // overwritten.
            CopyServiceFiles(request, installDirectory);
        }

        private static void CopyServiceFiles(SetupRequest request, string installDirectory)
        {
            // Returns null when neither the registry nor the configuration gives a folder.
            string serviceDirectory = ResolveServiceInstallDirectory(request);
            // When no service folder can be determined, or it is the install folder itself, the
            // extracted files are left where they are.
            if (string.IsNullOrWhiteSpace(serviceDirectory) || string.Equals(Path.GetFullPath(serviceDirectory).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // Both files are overwritten in the service folder, and a missing source file throws
            // with its path attached.
            Directory.CreateDirectory(serviceDirectory);
            string executable = Path.Combine(installDirectory, request.Config.serviceExecutable);
            if (!File.Exists(executable))
            {
                throw new FileNotFoundException("The background service executable is missing.", executable);
            }
            File.Copy(executable, Path.Combine(serviceDirectory, request.Config.serviceExecutable), true);
            if (!string.IsNullOrWhiteSpace(request.Config.serviceConfigFile))
            {
                string configFile = Path.Combine(installDirectory, request.Config.serviceConfigFile);
                if (!File.Exists(configFile))
                {
                    throw new FileNotFoundException("The background service configuration is missing.", configFile);
                }
                File.Copy(configFile, Path.Combine(serviceDirectory, request.Config.serviceConfigFile), true);
            }
        }

        /// <summary>
        /// Derives the service folder from the ImagePath in the registry, expanded. With a quoted
        /// path, the text inside the first pair of quotes is used: "\"C:\Program
        /// Files\Svc\svc.exe\" -run" gives C:\Program Files\Svc. With an unquoted path, the text up
        /// to the first ".exe" is used: "C:\Svc\svc.exe /x" gives C:\Svc. A missing closing quote
        /// or empty quotes yields nothing. Then the configured serviceInstalledDirectory, expanded,
        /// is used, or null.
        /// </summary>
        private static string ResolveServiceInstallDirectory(SetupRequest request)
        {
            string serviceKey = @"SYSTEM\CurrentControlSet\Services\" + request.Config.serviceName;
            using (RegistryKey service = Registry.LocalMachine.OpenSubKey(serviceKey))
            {
                string imagePath = service == null ? null : service.GetValue("ImagePath") as string;
                if (!string.IsNullOrWhiteSpace(imagePath))
                {
                    string expanded = Environment.ExpandEnvironmentVariables(imagePath).Trim();
                    string executable;
                    if (expanded.StartsWith("\"", StringComparison.Ordinal))
                    {
                        int end = expanded.IndexOf('"', 1);
                        executable = end > 1 ? expanded.Substring(1, end - 1) : null;
                    }
                    else
                    {
                        int exe = expanded.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                        executable = exe < 0 ? null : expanded.Substring(0, exe + 4);
                    }
                    if (!string.IsNullOrWhiteSpace(executable))
                    {
                        return Path.GetDirectoryName(executable);
                    }
                }
            }
            return string.IsNullOrWhiteSpace(request.Config.serviceInstalledDirectory)
                ? null
                : Environment.ExpandEnvironmentVariables(request.Config.serviceInstalledDirectory);
        }

        /// <summary>
        /// Removes the service on a best-effort basis. It runs the service's own uninstall command,
        /// stops the service, and then deletes it with sc.exe. Failures from the first two steps
        /// are swallowed, and the exit code of sc.exe delete is ignored.
        /// </summary>
        private static void RemoveService(SetupRequest request, string installDirectory, Action<int, string> progress)
        {
            if (!IsMachine(request.Scope) || string.IsNullOrWhiteSpace(request.Config.serviceName))
            {
                return;
            }
            if (progress != null)
            {
                progress(10, "Removing the background service...");
            }
            // With no serviceExecutable, Combine yields the folder itself, which File.Exists
            // reports as false, so the uninstall command is skipped.
            string serviceExecutable = Path.Combine(installDirectory, request.Config.serviceExecutable ?? string.Empty);
            if (File.Exists(serviceExecutable) && !string.IsNullOrWhiteSpace(request.Config.serviceUninstallArguments))
            {
                try { RunProcess(serviceExecutable, request.Config.serviceUninstallArguments); } catch { }
            }
            try
            {
                using (var controller = new ServiceController(request.Config.serviceName))
                {
                    if (controller.Status != ServiceControllerStatus.Stopped && controller.CanStop)
                    {
                        controller.Stop();
                        controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                }
            }
            catch
            {
            }
            RunProcess("sc.exe", "delete " + Quote(request.Config.serviceName));
        }

        /// <summary>
        /// Starts the program without the shell or a window, in the folder that holds it, waits
        /// with no time limit, and returns its exit code. For a bare name such as "sc.exe", the
        /// working folder becomes the current directory, and the program is found on the search
        /// path.
        /// </summary>
        private static int RunProcess(string fileName, string arguments)
        {
            var info = new ProcessStartInfo { FileName = fileName, Arguments = arguments ?? string.Empty, UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(fileName)) };
            using (var process = Process.Start(info))
            {
                if (process == null)
                {
                    throw new InvalidOperationException("A required setup process could not be started.");
                }
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Rejects a drive root, and any path fewer than 12 characters longer than its root. With
        /// root "C:" after trimming, "C:\Apps" (7 characters) fails the 14-character minimum, while
        /// "C:\Users\x\App" (14) passes.
        /// </summary>
        private static void EnsureSafeInstallPath(string path)
        {
            string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
            string root = Path.GetPathRoot(full).TrimEnd(Path.DirectorySeparatorChar);
            if (full.Length < root.Length + 12 || string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The installation directory is unsafe.");
            }
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes embedded quotes with a backslash, so a"b
        /// becomes "a\"b".
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }
    }
}
