/*
 * Marks the installer for install tools with RunInstaller(true); its designer part adds no
 * components.
 */
using CEImport;
using System.ComponentModel;
using System.Configuration.Install;

namespace CEImport
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
