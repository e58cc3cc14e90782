/*
 * Runs the installer logic in-process, and eps-ic.exe as a child mono process, against a throwaway
 * registry folder and a PATH that puts a stub msiexec first. Each test then checks the message box
 * captions shown or the lines the stub wrote to msiexec.log. The static constructor must point the
 * registry at the temp folder before any registry access. The instance constructor builds a
 * per-test folder with an empty plugin package and switches the working directory and PATH to it.
 * Dispose restores both and wipes SOFTWARE so no entry leaks into the next test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace EpsBHOInstaller.Tests
{
    /// <summary>
    /// Installer と eps-ic のテスト。レジストリは一時フォルダ (MONO_REGISTRY_PATH) に置き、msiexec は stubs/msiexec を使う。
    /// </summary>
    public class InstallerTests : IDisposable
    {
        const string BHO_DISPLAY_NAME = "調達ポータル・電子調達システムプラグイン";
        const string EBID_DISPLAY_NAME = "電子調達システム用プログラム";
        const string UNINSTALL = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        const string WOW_UNINSTALL = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// One registry folder serves every test in the run, which is why Dispose has to clear
        /// SOFTWARE after each test.
        /// </summary>
        static readonly string registryPath = Path.Combine(Path.GetTempPath(), "eps-test-registry-" + Guid.NewGuid());
        /// <summary>
        /// PATH and the working directory are captured once, before any test changes them, so
        /// Dispose can put them back.
        /// </summary>
        static readonly string originalPath = Environment.GetEnvironmentVariable("PATH");
        static readonly string originalDirectory = Environment.CurrentDirectory;

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder and its own
        /// msiexec.log.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "eps-test-" + Guid.NewGuid());
        readonly string bhoInstaller;
        readonly string ebidInstaller;

        static InstallerTests()
        {
            //最初のレジストリ呼び出しより前に設定する。子プロセスにも引き継がれる。
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registryPath);
        }

        public InstallerTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "bin"));
            bhoInstaller = Path.Combine(dir, "bin", "EpsGetCertBHOSetup.msi");
            ebidInstaller = Path.Combine(dir, "bin", "CoreRelay.msi");
            // Only the plugin package exists by default; CoreRelay.msi is absent unless a test
            // writes it.
            File.WriteAllText(bhoInstaller, "");
            Environment.CurrentDirectory = dir;
            // The colon is the Unix PATH separator, and the stubs folder comes first so the name
            // msiexec resolves to the stub.
            Environment.SetEnvironmentVariable("PATH", Stubs() + ":" + originalPath);
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = originalDirectory;
            Environment.SetEnvironmentVariable("PATH", originalPath);
            // Passing false skips the exception when a test never created SOFTWARE.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            Directory.Delete(dir, true);
        }

        static string Stubs()
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the build output until it finds stubs/msiexec; past the root, Parent
            // is null and the loop ends in an exception.
            while (!File.Exists(Path.Combine(folder.FullName, "stubs", "msiexec")))
            {
                folder = folder.Parent;
            }
            return Path.Combine(folder.FullName, "stubs");
        }

        static void Register(string uninstallPath, string name, string publisher, string version)
        {
            // The triple braces write literal braces around a new GUID, so each call adds a
            // separate product key and repeated calls never overwrite each other.
            using (var key = Registry.LocalMachine.CreateSubKey($"{uninstallPath}\\{{{Guid.NewGuid()}}}"))
            {
                key.SetValue("DisplayName", name);
                key.SetValue("Publisher", publisher);
                key.SetValue("DisplayVersion", version);
                // Flush writes the values to the registry folder before a child process reads it.
                key.Flush();
            }
        }

        /// <summary>Program と同じ値の Installer。インストーラのパスだけ一時フォルダのもの。</summary>
        Installer NewInstaller(bool ebidInstallFlag)
        {
            return new Installer()
            {
                bhoInstallerPath = bhoInstaller,
                ebidInstallerPath = ebidInstaller,
                bhoDiaplayName = BHO_DISPLAY_NAME,
                ebidDiaplayName = EBID_DISPLAY_NAME,
                bhoPublisherList = new List<string>() { "Ministry of Internal Affairs and Communications", "Digital Agency, Government of Japan" },
                ebidPublisherList = new List<string>() { "電子調達システム" },
                bhoDiaplayVersion = "1.2.0.1",
                ebidDiaplayVersion = "1.1.0",
                ebidInstallFlag = ebidInstallFlag
            };
        }

        /// <summary>action の間に出たメッセージボックスを閉じ、そのキャプションを返す。</summary>
        static List<string> AnswerBoxes(Action action)
        {
            var captions = new List<string>();
            // A WinForms timer ticks through the message loop, which keeps running while a modal
            // message box blocks action. This only works if message boxes appear in
            // Application.OpenForms.
            using (var timer = new Timer() { Interval = 100 })
            {
                timer.Tick += (sender, e) =>
                {
                    // The list is copied first because Close removes forms from OpenForms during
                    // the loop.
                    foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        captions.Add(form.Text);
                        form.Close();
                    }
                };
                timer.Start();
                action();
            }
            return captions;
        }

        string[] MsiexecLog()
        {
            var log = Path.Combine(dir, "msiexec.log");
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        /// <summary>README と同じように eps-ic.exe を一時フォルダで起動する。</summary>
        string[] RunProgram()
        {
            // The path is quoted so that spaces in it survive as one argument.
            var info = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eps-ic.exe")}\"")
            {
                UseShellExecute = false,
                WorkingDirectory = dir
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var p = Process.Start(info))
            {
                // Nothing closes boxes in the child process, so a box would hang it; after 60
                // seconds the test kills it and fails.
                if (!p.WaitForExit(60000))
                {
                    p.Kill();
                    Assert.Fail("eps-ic did not exit (a message box?)");
                }
            }
            return MsiexecLog();
        }

        [Fact]
        public void ProgramInstallsPlugin()
        {
            // With no registry entry, the result is one plain install line.
            Assert.Equal(new[] { $"msiexec /i {bhoInstaller}" }, RunProgram());
        }

        [Fact]
        public void ProgramReinstallsOlderPlugin()
        {
            Register(WOW_UNINSTALL, BHO_DISPLAY_NAME, "Digital Agency, Government of Japan", "1.2.0.0");
            Assert.Equal(new[] { $"msiexec /i {bhoInstaller} REINSTALL=ALL REINSTALLMODE=vomus" }, RunProgram());
        }

        [Theory]
        [InlineData("1.2.0.1")]
        [InlineData("1.10.0.0")]
        public void UpToDatePluginOnlyNotifies(string installedVersion)
        {
            Register(UNINSTALL, BHO_DISPLAY_NAME, "Ministry of Internal Affairs and Communications", installedVersion);
            Assert.Equal(new[] { "通知" }, AnswerBoxes(() => NewInstaller(false).execInstall()));
            Assert.Empty(MsiexecLog());
        }

        [Fact]
        public void EnabledCoreRelayIsInstalledAlone()
        {
            Register(UNINSTALL, BHO_DISPLAY_NAME, "Ministry of Internal Affairs and Communications", "1.2.0.1");
            // The plugin is up to date and the flag is on, so no box is expected and only
            // CoreRelay is installed.
            File.WriteAllText(ebidInstaller, "");
            Assert.Empty(AnswerBoxes(() => NewInstaller(true).execInstall()));
            Assert.Equal(new[] { $"msiexec /i {ebidInstaller}" }, MsiexecLog());
        }

        [Fact]
        public void InstallerThatCannotStartStopsBeforeCoreRelay()
        {
            File.WriteAllText(ebidInstaller, "");
            // PATH holds only the temp folder, which has no msiexec, so starting it fails and a
            // single error box is expected.
            Environment.SetEnvironmentVariable("PATH", dir);
            Assert.Equal(new[] { "エラー" }, AnswerBoxes(() => NewInstaller(true).execInstall()));
        }

        [Fact]
        public void MissingPluginPackageShowsErrorAndInstallsNothing()
        {
            // The package is gone while an older version is installed, so an error is expected and
            // msiexec must not run.
            File.Delete(bhoInstaller);
            Register(UNINSTALL, BHO_DISPLAY_NAME, "Ministry of Internal Affairs and Communications", "1.2.0.0");
            Assert.Equal(new[] { "エラー" }, AnswerBoxes(() => NewInstaller(false).execInstall()));
            Assert.Empty(MsiexecLog());
        }

        [Fact]
        public void InstalledVersionNeedsNameAndPublisher()
        {
            Register(UNINSTALL, BHO_DISPLAY_NAME, "Digital Agency, Government of Japan", "1.2.0.0");
            var installer = NewInstaller(false);
            Assert.Equal("1.2.0.0", installer.getInstalledVersion(BHO_DISPLAY_NAME, "Digital Agency, Government of Japan"));
            // The same name under a publisher that does not match yields an empty string, not the
            // version.
            Assert.Equal("", installer.getInstalledVersion(BHO_DISPLAY_NAME, "電子調達システム"));
        }
    }
}
