/*
 * Installer found through RunInstaller(true); it registers the service to start automatically
 * under LocalSystem.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace UploadBarcode
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
