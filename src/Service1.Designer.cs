using System;
using System.Security;
using System.Timers;
using Microsoft.VisualBasic.CompilerServices;

namespace CydeVel
{
    [DesignerGenerated()]
    public partial class Service1 : global::System.ServiceProcess.ServiceBase
    {

        // Component overrides dispose to clean up the component list.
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

        // The main entry point for the process
        [global::System.MTAThread()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public static void Main()
        {
            global::System.ServiceProcess.ServiceBase[] ServicesToRun;
            ServicesToRun = new global::System.ServiceProcess.ServiceBase[] { new Service1() };
            global::System.ServiceProcess.ServiceBase.Run(ServicesToRun);
        }

        // Required by the Component Designer 
        private global::System.ComponentModel.IContainer components;

        public Service1()
        {
            Logfile = "";
            myTimer = new global::System.Timers.Timer();

            // This call is required by the Designer.
            InitializeComponent();
        }

        // NOTE: The following procedure is required by the Component Designer
        // It can be modified using the Component Designer.
        // Do not modify it using the code editor.
        [global::System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent()
        {
            components = new global::System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
