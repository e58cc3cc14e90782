/*
 * Checks the Windows uninstall registry for an installed plugin and an optional second package,
 * and runs the bundled installer for each one whose bundled version is newer. execInstall drives
 * everything: it verifies that the installer files exist, asks getInstalledVersion once per
 * candidate publisher, compares versions with isNewerVersion, then launches installers one after
 * another through execInstaller. getInstalledVersion reads from a registry snapshot that
 * getUninstallAppList builds on first use and keeps in a field for the object's lifetime. Outcomes
 * reach the user through message boxes, not return values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EpsBHOInstaller
{
    public class Installer
    {
        /// <summary>
        /// Cached registry snapshot, null until the first getUninstallAppList call and never
        /// refreshed after that, so installs made later by this object are not seen.
        /// </summary>
        List<UninstallApp> appList;

        public string bhoInstallerPath { get; set; }
        public string ebidInstallerPath { get; set; }
        public string bhoDiaplayName { get; set; }
        public string ebidDiaplayName { get; set; }
        public List<string> bhoPublisherList { get; set; }
        public List<string> ebidPublisherList { get; set; }
        public string bhoDiaplayVersion { get; set; }
        public string ebidDiaplayVersion { get; set; }
        /// <summary>
        /// When false, the second package's installer file is not checked and its installer never
        /// runs, though its registry lookup still happens.
        /// </summary>
        public bool ebidInstallFlag { get; set; }


        /// <summary>
        /// Installs in a fixed order, plugin first; the second installer runs only if the plugin
        /// was not needed or its installer exited with 0, so any non-zero code, including -1 from a
        /// failed launch, skips it.
        /// </summary>
        public void execInstall()
        {
            string installedBhoVersian = "";
            string installedEbidVersian = "";

            //インストーラファイルの存在確認
            if (!File.Exists(bhoInstallerPath))
            {
                MessageBox.Show("インストールに必要なファイルが見つかりません。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
           

            if (ebidInstallFlag && !File.Exists(ebidInstallerPath))
            {
                MessageBox.Show("インストールに必要なファイルが見つかりません。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            //BHOをインストールしているか確認する
            foreach (var publisher in bhoPublisherList)
            {
                // An entry found with an empty DisplayVersion also returns "", so the loop moves
                // on to the next publisher and, if none match, the product counts as not
                // installed.
                installedBhoVersian = getInstalledVersion(bhoDiaplayName, publisher);
                if (!installedBhoVersian.Equals(""))
                {
                    break;
                }
            }

            //CoreRelayをインストールしているか確認する
            foreach (var publisher in ebidPublisherList)
            {
                installedEbidVersian = getInstalledVersion(ebidDiaplayName, publisher);
                if (!installedEbidVersian.Equals(""))
                {
                    break;
                }
            }

            //登録済のバージョンと比較
            bool bhoInstallFlag = isNewerVersion(bhoDiaplayVersion, installedBhoVersian);                                        //bhoインストールフラグ: 新しいバージョンならtrue
            bool ebidInstallFlagNew = ebidInstallFlag && isNewerVersion(ebidDiaplayVersion, installedEbidVersian);               //ebidインストールフラグ: 新しいバージョンならtrue

            //新しいバージョンがない場合は何もせずに終了
            if (!bhoInstallFlag && !ebidInstallFlagNew)
            {
                MessageBox.Show("既にインストールされています。", "通知", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            //インストールの実行
            int result = 0;

            if (bhoInstallFlag)
            {
                // A registered previous version makes execInstaller add the REINSTALL properties
                // for a .msi package.
                bool reinstall = !string.IsNullOrEmpty(installedBhoVersian);    //以前のバージョンがあるなら再インストール。
                result = execInstaller(bhoInstallerPath, reinstall);
            }

            if (ebidInstallFlagNew && result == 0)
            {
                bool reinstall = string.IsNullOrEmpty(installedEbidVersian) == false;
                result = execInstaller(ebidInstallerPath, false);
            }

        }

        /// <summary>
        /// バージョンを比較する。数値のバージョンとして読めないときは文字列で比較する。
        /// </summary>
        /// <returns>versionがinstalledVersionより新しいならtrue</returns>
        private bool isNewerVersion(string version, string installedVersion)
        {
            Version newVersion, oldVersion;
            if (Version.TryParse(version, out newVersion) && Version.TryParse(installedVersion, out oldVersion))
            {
                return newVersion.CompareTo(oldVersion) > 0;
            }
            return version.CompareTo(installedVersion) > 0;
        }

        /// <summary>
        /// インストーラを実行する
        /// </summary>
        /// <param name="installerPath">実行対象のインストーラファイルのパス</param>
        /// <returns>インストーラの終了コード。失敗時は-1。</returns>
        private int execInstaller(string installerPath, bool installed)
        {
            try
            {
                Process p = new Process();
                // Executables run directly with no arguments, and anything else goes to msiexec as
                // a package; the extension match is case-sensitive.
                if (installerPath.EndsWith(".exe"))
                {
                    p.StartInfo.FileName = Path.GetFullPath(installerPath);
                }
                else
                {
                    // GetFullPath resolves the relative path against the current working
                    // directory, and the quotes keep a path with spaces as one argument.
                    p.StartInfo.Arguments = $"/i \"{Path.GetFullPath(installerPath)}\"";
                    if (installed)
                    {
                        // In Windows Installer terms, v re-caches from the source package, o
                        // replaces older or missing files, m and u rewrite machine and user
                        // registry data, and s reinstalls shortcuts.
                        p.StartInfo.Arguments += $" REINSTALL=ALL REINSTALLMODE=vomus" ;
                    }                    
                    p.StartInfo.FileName = @"msiexec";
                }
              
               p.Start();
               // Blocks until the installer process exits, so the returned code is final and the
               // next installer never overlaps this one.
               p.WaitForExit();
               int exitCode = p.ExitCode;               
                p.Close();

                return exitCode;
            }
            catch (Exception e)
            {
                // Any failure to start or wait, such as msiexec not being found, is shown and
                // mapped to -1, which execInstall treats like any other non-zero result.
                MessageBox.Show($"エラーが発生しました。\n{e.Message}", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return -1;
            }
        }

        /// <summary>
        /// アンインストール可能なアプリケーションの情報を取得する
        /// </summary>
        /// <returns>アンインストール可能なアプリケーションリスト</returns>
        private List<UninstallApp> getUninstallAppList()
        {
            // Merges the entries under both the plain and the Wow6432Node uninstall key in HKLM
            // into one list, and skips a root key that cannot be opened.
            if (appList == null)
            {
                List<UninstallApp> appList = new List<UninstallApp>();

                string[] uninstPathList = {
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall",
                "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall"
            };

                foreach (var path in uninstPathList)
                {
                    var uninstKey = Registry.LocalMachine.OpenSubKey(path, false);

                    if (uninstKey != null)
                    {
                        foreach (var keyName in uninstKey.GetSubKeyNames())
                        {
                            UninstallApp app = new UninstallApp();

                            var subKey = Registry.LocalMachine.OpenSubKey($"{path}\\{keyName}", false);

                            var displayName = GetValue(subKey, "DisplayName");

                            // Entries without a DisplayName fall back to their subkey name, so
                            // they can still be matched by name.
                            app.DisplayName = displayName != string.Empty ? displayName : keyName;
                            app.DisplayVersion = GetValue(subKey, "DisplayVersion");
                            app.Publisher = GetValue(subKey, "Publisher");

                            appList.Add(app);
                        }
                    }

                }

                // Stores the local list in the field so that later calls return this same
                // snapshot.
                this.appList = appList;
            }

            return this.appList;
        }

        private string GetValue(RegistryKey key, string name)
        {
            // A missing value becomes "" instead of null, which lets getInstalledVersion call
            // Equals on DisplayName and Publisher without null checks; non-string values are
            // turned into text with ToString.
            var value = key.GetValue(name);
            return value != null ? value.ToString() : string.Empty;
        }

        /// <summary>
        /// 指定アプリケーションのバージョンを取得する
        /// </summary>
        /// <param name="appName">アプリケーション名</param>
        /// <param name="publisher">発行元</param>
        /// <returns>バージョン</returns>
        public string getInstalledVersion(string appName, string publisher)
        {
            // Matching is exact and case-sensitive on both name and publisher; when several
            // entries match, the first in registry enumeration order supplies the version.
            var list = getUninstallAppList().Where(x => x.DisplayName.Equals(appName) && x.Publisher.Equals(publisher)).ToList();
            if (list.Count > 0)
            {
                return list[0].DisplayVersion;
            }
            else
            {
                // "" doubles as the not-installed marker that execInstall and isNewerVersion
                // depend on.
                return string.Empty;
            }
        }

    }
}
