/*
 * Abstract Windows service base that takes its service name and event log source from the
 * constructor argument, so subclasses log under that name. Dispose releases the component
 * container, if one exists, before the base cleanup.
 */
using System;
using System.ServiceProcess;

namespace CEImport
{
    public abstract class CEImportService : ServiceBase
    {
        protected System.Diagnostics.EventLog eventLog1;
        protected string serviceName;
        private System.ComponentModel.IContainer components;

        public CEImportService(String serviceName)
        {
            InitializeComponent();

            this.eventLog1 = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).BeginInit();

            // 
            // eventLog1
            // 
            this.eventLog1.Log = "";
            this.eventLog1.Source = serviceName;
            // 
            // CEImportService
            // 
            this.AutoLog = true;
            // This runs after InitializeComponent, so the caller's name replaces the "Service1"
            // placeholder set there.
            this.ServiceName = serviceName;
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).EndInit();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "Service1";
        }
    }
}
