/*
 * Entry point that configures an Installer with the bundled package paths, display names,
 * publishers and versions, then runs one install pass.
 */
using System.Collections.Generic;
using Microsoft.Win32;


namespace EpsBHOInstaller
{
    class Program
    {

        /// <summary>
        /// Relative paths are resolved later against the current working directory, so the tool
        /// must be started from the folder that contains bin.
        /// </summary>
        const string BHO_INSTALLER_PATH = @".\bin\EpsGetCertBHOSetup.msi";             //BHOインストーラのパス
        const string BHO_DISPLAY_NAME = "調達ポータル・電子調達システムプラグイン";           //BHOをインストールした際に使用する、アプリケーションの追加削除に表示される名前
        const string BHO_DISPLAY_VERSION = "1.2.0.1";                                   //BHOをインストールした際に使用する、アプリケーションの追加削除に表示されるバージョン

        const string EBID_INSTALLER_PATH = @".\bin\CoreRelay.msi";                      //CoreRelayインストーラのパス
        const string EBID_DISPLAY_NAME = "電子調達システム用プログラム";                     //CoreRelayをインストールした際に使用する、アプリケーションの追加削除に表示される名前
        const string EBID_DISPLAY_VERSION = "1.1.0";                                    //CoreRelayをインストールした際に使用する、アプリケーションの追加削除に表示されるバージョン
        /// <summary>
        /// With this set to false, the second package's file is never required and its installer
        /// never runs.
        /// </summary>
        const bool EBID_INSTALL_FLAG = false;                                            //CoreRelayをインストールする・しない
        static void Main(string[] args)
        {

            Installer installer = new Installer()
            {
                bhoInstallerPath = BHO_INSTALLER_PATH,                                  //BHOインストーラのパス
                ebidInstallerPath = EBID_INSTALLER_PATH,                                //CoreRelayインストーラのパス
                bhoDiaplayName = BHO_DISPLAY_NAME,                                      //BHOをインストールした際に使用する、アプリケーションの追加削除に表示される名前
                ebidDiaplayName = EBID_DISPLAY_NAME,                                    //CoreRelayをインストールした際に使用する、アプリケーションの追加削除に表示される名前

                //BHOをインストールした際に、アプリケーションの追加削除に表示される発行元リスト
                bhoPublisherList = new List<string>() { "Ministry of Internal Affairs and Communications"
                                                            , "Ministry of Internal Affairs and Communications",
                                                             "Digital Agency, Government of Japan"},

                //CoreRelayをインストールした際に、アプリケーションの追加削除に表示される発行元リスト
                ebidPublisherList = new List<string>() { "電子調達システム" },
                bhoDiaplayVersion = BHO_DISPLAY_VERSION,                              //BHOをインストールした際に使用する、アプリケーションの追加削除に表示されるバージョン
                ebidDiaplayVersion = EBID_DISPLAY_VERSION,                            //CoreRelayをインストールした際に使用する、アプリケーションの追加削除に表示されるバージョン
                ebidInstallFlag = EBID_INSTALL_FLAG                                   //CoreRelayをインストールするか
            };
            // execInstall reports results through its own message boxes and returns nothing, so
            // the process exit code does not reflect the outcome.
            installer.execInstall();        //インストーラを実行
        }
    }
}
