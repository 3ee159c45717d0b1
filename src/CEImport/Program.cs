using CECommon.Structures;
using System;
using System.ServiceProcess;

namespace CEImport
{
    /// <summary>
    /// The import service as the service control manager runs it.
    /// </summary>
    public class ImportService : CEImportService
    {
        private Importer importer;

        public ImportService() : base("CEImport")
        {
        }

        protected override void OnStart(string[] args)
        {
            importer = new Importer(true);
            importer.Execute(this);
        }

        protected override void OnStop()
        {
            importer?.Stop();
        }
    }

    public static class Program
    {
        /// <summary>
        /// The first argument is the service index. Interactive runs import on the console until
        /// it is closed; otherwise the service control manager runs the service.
        /// </summary>
        public static void Main(string[] args)
        {
            if (!Environment.UserInteractive)
            {
                ServiceBase.Run(new ImportService());
                return;
            }

            var importer = new Importer(new Progress<ProgressMessage>(m => Console.WriteLine(m.Text)));
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; importer.Stop(); };
            importer.Execute(null);
            importer.ThreadWorker.Join();
        }
    }
}
