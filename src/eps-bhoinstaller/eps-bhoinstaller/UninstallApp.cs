/*
 * Holds the uninstall-registry fields the installer reads for each program entry.
 */
namespace EpsBHOInstaller
{
    class UninstallApp
    {
        public string DisplayName { get; set; }
        public string DisplayVersion { get; set; }
        public string InstallDate{ get; set; }
        public string Publisher { get; set; }
    }
}
