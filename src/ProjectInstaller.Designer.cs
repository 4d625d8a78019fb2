using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;

namespace CydeVel
{
    [global::System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : global::System.Configuration.Install.Installer
    {

        // Installer overrides Dispose to clean up the component list. 
        [global::System.Diagnostics.DebuggerNonUserCode()]
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && components != null)
                {
                    components.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        // Required by the Component Designer 
        private global::System.ComponentModel.IContainer components;
        [global::System.Runtime.CompilerServices.AccessedThroughProperty("ServiceProcessInstaller1")]
        private global::System.ServiceProcess.ServiceProcessInstaller _ServiceProcessInstaller1;
        [global::System.Runtime.CompilerServices.AccessedThroughProperty("ServiceInstaller1")]
        private global::System.ServiceProcess.ServiceInstaller _ServiceInstaller1;
        // NOTE: The following procedure is required by the Component Designer
        // It can be modified using the Component Designer.
        // Do not modify it using the code editor.
        [global::System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent()
        {
            ServiceProcessInstaller1 = new global::System.ServiceProcess.ServiceProcessInstaller();
            ServiceInstaller1 = new global::System.ServiceProcess.ServiceInstaller();
            // 
            // ServiceProcessInstaller1
            // 
            ServiceProcessInstaller1.Account = global::System.ServiceProcess.ServiceAccount.LocalSystem;
            ServiceProcessInstaller1.Password = null;
            ServiceProcessInstaller1.Username = null;
            // 
            // ServiceInstaller1
            // 
            ServiceInstaller1.ServiceName = "ImsUploadService";
            ServiceInstaller1.StartType = global::System.ServiceProcess.ServiceStartMode.Automatic;
            Installers.AddRange(new global::System.Configuration.Install.Installer[] { ServiceProcessInstaller1, ServiceInstaller1 });
        }

        internal virtual global::System.ServiceProcess.ServiceProcessInstaller ServiceProcessInstaller1
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _ServiceProcessInstaller1;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            [global::System.Diagnostics.DebuggerNonUserCode()]
            set
            {
                _ServiceProcessInstaller1 = value;
            }
        }

        internal virtual global::System.ServiceProcess.ServiceInstaller ServiceInstaller1
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _ServiceInstaller1;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            [global::System.Diagnostics.DebuggerNonUserCode()]
            set
            {
                _ServiceInstaller1 = value;
            }
        }

        public ProjectInstaller() : base()
        {

            // This call is required by the Component Designer.
            InitializeComponent();
        }

        protected override void OnAfterInstall(IDictionary savedState)
        {
            base.OnAfterInstall(savedState);
            using (ServiceController sc = new ServiceController(ServiceInstaller1.ServiceName))
                sc.Start();
        }
    }
}
