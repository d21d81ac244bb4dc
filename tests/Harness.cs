using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.CSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs code on the test thread while a Windows Forms timer hands every open form to a step,
    /// so modal dialogs and the wizard are answered from the test. After 60 seconds every form
    /// is closed, so no test hangs.
    /// </summary>
    internal static class Ui
    {
        internal static T Run<T>(Func<T> body, Action<Form> step)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(60);
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (DateTime.UtcNow > deadline) form.Close(); else step(form);
                    }
                };
                timer.Start();
                return body();
            }
        }

        internal static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        internal static IEnumerable<Control> All(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));
        }
    }

    [CollectionDefinition("Installer")]
    public sealed class InstallerCollection : ICollectionFixture<InstallerCollection.Sandbox>
    {
        /// <summary>
        /// Removes the temp folder of the run, its registry included, once the tests are done.
        /// </summary>
        public sealed class Sandbox : IDisposable
        {
            public void Dispose()
            {
                Directory.Delete(Product.Root, true);
            }
        }
    }

    /// <summary>
    /// A throwaway product: its own temp folder, appId and product name, a payload with a small
    /// managed program (App.exe, Service.exe) and a sub-folder, and a registry kept in a temp
    /// MONO_REGISTRY_PATH for the whole run. Disposing removes whatever an install left.
    /// </summary>
    internal sealed class Product : IDisposable
    {
        // The payload's program appends its arguments to the file named by ELTAVIK_TEST_LOG;
        // "install NAME IMAGEPATH" also registers a running service, as a service's own
        // installer would.
        private const string ToolSource = @"using Microsoft.Win32; using System.IO;
class Tool { static void Main(string[] a) {
  File.AppendAllText(System.Environment.GetEnvironmentVariable(""ELTAVIK_TEST_LOG""), string.Join("" "", a) + ""\n"");
  if (a.Length == 3 && a[0] == ""install"") using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@""SYSTEM\CurrentControlSet\Services\"" + a[1])) { k.SetValue(""ImagePath"", a[2] + "" run""); k.SetValue(""Status"", 4); k.Flush(); }
} }";
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "eltavik-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly string Tool;

        static Product()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            string repository = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
            Environment.SetEnvironmentVariable("PATH", Path.Combine(repository, "stubs/sc/bin/Debug/net48") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Tool = Path.Combine(Root, "Tool.exe");
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { OutputAssembly = Tool, GenerateExecutable = true }, ToolSource);
            Assert.False(results.Errors.HasErrors);
        }

        internal readonly string Folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        internal readonly string Id = "EltavikTest" + Guid.NewGuid().ToString("N");
        internal string InstallDirectory { get { return Path.Combine(Folder, "Installed App"); } }
        internal string ServiceDirectory { get { return Path.Combine(Folder, "service"); } }
        internal string ConfigPath { get { return Path.Combine(Folder, "setup.json"); } }
        internal string PayloadPath { get { return Path.Combine(Folder, "payload.zip"); } }
        internal string Desktop { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Id + ".lnk"); } }
        internal string UninstallKey { get { return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Id; } }
        internal string ServiceKey { get { return @"SYSTEM\CurrentControlSet\Services\" + Id; } }

        internal Product(string scope = "currentUser", bool desktop = true, params string[] extraEntries)
        {
            Directory.CreateDirectory(Folder);
            Environment.ExitCode = 0;
            Environment.SetEnvironmentVariable("ELTAVIK_TEST_LOG", Path.Combine(Folder, "ran.txt"));
            WriteConfig(scope, desktop);
            using (ZipArchive zip = ZipFile.Open(PayloadPath, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(Tool, "App.exe");
                zip.CreateEntryFromFile(Tool, "Service.exe");
                using (var writer = new StreamWriter(zip.CreateEntry("docs/readme.txt").Open())) writer.Write("read me");
                foreach (string entry in extraEntries)
                {
                    zip.CreateEntry(entry);
                }
            }
        }

        internal void WriteConfig(string scope, bool desktop)
        {
            File.WriteAllText(ConfigPath, "{ \"productId\": \"test\", \"appId\": \"" + Id + "\", \"productName\": \"" + Id + "\", \"version\": \"2.0\", \"publisher\": \"Tests\", \"executable\": \"App.exe\","
                + " \"serviceName\": \"" + Id + "\", \"serviceExecutable\": \"Service.exe\", \"serviceInstallArguments\": \"install " + Id + " \\\"" + Path.Combine(ServiceDirectory, "Service.exe") + "\\\"\","
                + " \"serviceUninstallArguments\": \"uninstall\", \"defaultScope\": \"" + scope + "\", \"defaultCurrentUserDirectory\": \"%ELTAVIK_TEST_HOME%/user\", \"desktopShortcutDefault\": " + (desktop ? "true" : "false") + " }");
        }

        /// <summary>
        /// Runs the program's entry point with --config, --payload and --source, answering its
        /// forms with step.
        /// </summary>
        internal int Main(Action<Form> step, params string[] args)
        {
            MethodInfo main = typeof(Eltavik.InstallerHost.SetupEngine).Assembly.GetType("Eltavik.InstallerHost.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            string[] all = new[] { "--config", ConfigPath, "--payload", PayloadPath, "--source", typeof(Eltavik.InstallerHost.SetupEngine).Assembly.Location }.Concat(args).ToArray();
            string current = Environment.CurrentDirectory;
            // Under Mono the Start-menu shortcuts land under ./Eltavik of the working folder.
            Environment.CurrentDirectory = Folder;
            try
            {
                return Ui.Run(() => (int)main.Invoke(null, new object[] { all }), step ?? (form => { }));
            }
            finally
            {
                Environment.CurrentDirectory = current;
            }
        }

        internal int Silent(params string[] args)
        {
            return Main(null, new[] { "--silent", "--install-dir", InstallDirectory }.Concat(args).ToArray());
        }

        /// <summary>
        /// Waits until a program started by the run has written to the log.
        /// </summary>
        internal string Ran()
        {
            string path = Path.Combine(Folder, "ran.txt");
            for (int i = 0; i < 100 && !File.Exists(path); i++) Thread.Sleep(100);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        public void Dispose()
        {
            if (File.Exists(Desktop)) File.Delete(Desktop);
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(ServiceKey, false);
            Environment.ExitCode = 0;
            try { Directory.Delete(Folder, true); } catch { }
        }
    }
}
