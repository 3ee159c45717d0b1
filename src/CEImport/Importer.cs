/*
 * Runs the import service's polling cycle. A constructor loads the JSON app settings, plugins,
 * activated configuration, script assemblies and licenses. Execute starts PollingLoop on a worker
 * thread, and Stop cancels the shared CancellationTokenSource and pulses the monitor that the loop
 * waits on between cycles. Each cycle validates license and configuration, runs housekeeping,
 * resumes database batches left in pending states, and then imports new objects from file-system,
 * PST and mail accounts mapped to this service. AddMessage, AddBlockMessage and AddErrMessage send
 * every line to the log file and the optional synch sink, and training routines update word-list
 * files and an OLE DB training database.
 */
#region Usings
using CECommon;
using CECommon.Exceptions;
using CECommon.Interfaces;
using CECommon.Structures;
using CEConnectorKC;
using CEImport.BaseConnectors;
using CEImport.Exceptions;
using CEImport.Settings;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Telerik.Reporting;
using Telerik.Reporting.Processing;
#endregion

namespace CEImport
{
    /// <summary>
    /// Main importer class
    /// </summary>
    public sealed partial class Importer : CECommon.Interfaces.IMessageSender
    {
        /// <summary>
        /// Stays true until the first cycle finishes the database synchronisation block, where it
        /// is set to false. A failed sync leaves it true, so the next cycle repeats license
        /// validation, database and service synchronisation, the service id lookup and the account
        /// mapping.
        /// </summary>
        public bool isFirstPolling { get; set; } = true;
        protected Guid ActiveSessionid = Guid.NewGuid();
        /// <summary>
        /// Set by Execute to the thread that runs PollingLoop; Stop does not join it and tracks
        /// completion through IsExecutionFinished instead.
        /// </summary>
        public Thread ThreadWorker { get; set; }
        protected CEConnectorKC.KcExporter exportConnectorKc;
        /// <summary>
        /// Replaced by LoadSettings. The test constructor never calls LoadSettings, so it stays
        /// null there; AddMessage and AddBlockMessage skip file logging while BaseSettings is null.
        /// </summary>
        protected Settings.CEBaseSettings baseSettings;
        /// <summary>
        /// Assigned by Execute. PollingLoop calls Stop on it and writes to its EventLog when the
        /// process is not interactive, so the service constructor path needs Execute to be called
        /// with a real ServiceBase.
        /// </summary>
        protected ServiceBase Service { get; set; }
        /// <summary>
        /// Converts placeholder paths and texts (ConvertPath, ConvertText) and is handed to the
        /// ReportDataHandler instances that the resume methods create.
        /// </summary>
        protected FieldPopulator pop;
        /// <summary>
        /// External progress sink that receives every formatted log line. It stays null for the
        /// service constructor, which is why every call on it uses the null-conditional operator.
        /// </summary>
        protected IProgress<ProgressMessage> synch;
        /// <summary>
        /// When false, as with the console constructor, PollingLoop skips the
        /// activated-config-change and publish-pending checks that would stop or restart the
        /// service.
        /// </summary>
        protected bool isRunAsService;

        /// <summary>
        /// Serialises LogMessageToFile calls of this instance so that the lock-file wait and the
        /// append of one line are not interleaved by other threads of the same Importer.
        /// </summary>
        private object thisLock = new object();
        /// <summary>
        /// Forwards each ProgressMessage to UpdateProgress, which routes it by type to the logging
        /// methods. The service constructor leaves it null, and PollingLoop creates it at the start
        /// of the first cycle.
        /// </summary>
        protected IProgress<ProgressMessage> progress;
        /// <summary>
        /// Created anew by Execute. Stop, a failed account validation, an ErrorStopService result
        /// and an unexpected housekeeping error cancel it, and every connector receives its token,
        /// so cancelling it stops work across the whole cycle.
        /// </summary>
        protected CancellationTokenSource cts;

        /// <summary>
        /// History of the error mails sent. SendGlobalErrorMailOther prunes entries older than
        /// ErrorNotificationInterval seconds and consults the rest to suppress repeated mails for
        /// the same object.
        /// </summary>
        private List<NotificationTracking> NotificationTrackingList = new List<NotificationTracking>();

        /// <summary>
        /// Name of the activated configuration file, read once when PollingLoop starts; each cycle
        /// compares it with the current activation to detect a change or a deactivation.
        /// </summary>
        protected string ActiveConfig;
        private DateTime LastDatabaseFailedNotification;

        /// <summary>
        /// Rebuilt by ValidateConfiguration on every validation: cleared first, then filled with
        /// the ids of the workflows that depend on a profile whose database preview failed, with
        /// duplicates removed.
        /// </summary>
        public List<Guid> UnprocessableWorkflowIds { get; private set; } = new List<Guid>();
        /// <summary>
        /// Built from the JSON app settings file. Connection string "0:global" is the key used to
        /// look up the activated configuration file name in LoadSettings and PollingLoop.
        /// </summary>
        private IConfiguration Configuration;

        /// <summary>
        /// Read by CheckMemoryValid: any value above zero in a non-interactive process makes the
        /// next check throw RestartRequiredException.
        /// </summary>
        public int OutOfMemoryExceptionCounter { get; set; } = 0;

        /// <summary>
        /// PollingLoop sleeps on this object with Monitor.Wait between cycles, and Stop calls
        /// PulseAll under the same lock, so a stop request ends the wait at once instead of after
        /// the full polling interval.
        /// </summary>
        public object monitor = new object();

        /// <summary>
        /// CTOR
        /// </summary>
        public Importer(bool isRunAsService)
        {
            //Setup app config file

            var assemblyLocation = Path.GetDirectoryName(System.Uri.UnescapeDataString(new UriBuilder(Assembly.GetExecutingAssembly().Location).Path));
            // The base path is the executing assembly's directory, taken from the unescaped URI
            // path so that escaped characters such as spaces become plain path characters. The
            // JSON file is required (optional: false), so a missing file throws here and
            // construction fails.
            Configuration = new ConfigurationBuilder()
                        .SetBasePath(assemblyLocation)
                        .AddJsonFile("octobox.appsettings.json", optional: false, reloadOnChange: true)
                        .Build();

            Global.ExecutingAssembly = ExecutingAssembly.CEImport;
            // Global.PortalBaseUrl and Global.ApiBaseUrl are only replaced when the key holds
            // non-whitespace text; text that is not a valid absolute URI makes the Uri constructor
            // throw and aborts construction.
            if (!string.IsNullOrWhiteSpace(Configuration.GetSection("PortalBaseUrl").Value))
            {
                Global.PortalBaseUrl = new Uri(Configuration.GetSection("PortalBaseUrl").Value);
            }

            if (!string.IsNullOrWhiteSpace(Configuration.GetSection("ApiBaseUrl").Value))
            {
                Global.ApiBaseUrl = new Uri(Configuration.GetSection("ApiBaseUrl").Value);
            }

            this.isRunAsService = isRunAsService;

            // The handler is registered before plugins and script assemblies are loaded, so
            // assembly resolution failures during those loads are already routed to
            // AssemblyResolver.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

            // Runs in the order plugins, settings, script assemblies, licenses. LoadSettings logs
            // and rethrows any load error, so a bad configuration aborts construction before
            // script assemblies or licenses are touched.
            LoadPlugins();
            LoadSettings(Configuration);
            LoadScriptAssembly();
            LoadAsposeLicenses();
            // Adds to the process-wide static callback, so each constructed Importer adds one more
            // subscription. The handler accepts a server certificate only when the SSL policy
            // reports no errors.
            ServicePointManager.ServerCertificateValidationCallback += RemoteCertificateValidationHandler;
            pop = new FieldPopulator();
        }

        /// <summary>
        /// Console variant: it reads the JSON file from the current working directory instead of
        /// the assembly directory, creates the progress forwarder and keeps synch for UI output.
        /// isRunAsService stays false, so the restart-on-change checks in PollingLoop are skipped.
        /// </summary>
        public Importer(IProgress<ProgressMessage> synch)
        {
            //Setup app config file
            Configuration = new ConfigurationBuilder()
                        .SetBasePath(Directory.GetCurrentDirectory())
                        .AddJsonFile("octobox.appsettings.json", optional: false, reloadOnChange: true)
                        .Build();

            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

            Global.ExecutingAssembly = ExecutingAssembly.CEImport;
            if (!string.IsNullOrWhiteSpace(Configuration.GetSection("PortalBaseUrl").Value))
            {
                Global.PortalBaseUrl = new Uri(Configuration.GetSection("PortalBaseUrl").Value);
            }

            if (!string.IsNullOrWhiteSpace(Configuration.GetSection("ApiBaseUrl").Value))
            {
                Global.ApiBaseUrl = new Uri(Configuration.GetSection("ApiBaseUrl").Value);
            }

            // Messages reported through progress are routed in UpdateProgress by their type to
            // AddMessage, AddBlockMessage or one of the AddErrMessage overloads.
            progress = new ConsoleProgress<ProgressMessage>((data) =>
                UpdateProgress(data));

            this.synch = synch;

            LoadPlugins();
            LoadSettings(Configuration);
            LoadScriptAssembly();
            LoadAsposeLicenses();

            ServicePointManager.ServerCertificateValidationCallback += RemoteCertificateValidationHandler;
            pop = new FieldPopulator();
        }

        /// <summary>
        /// Test variant: no configuration, plugins, settings or script assemblies are loaded, so
        /// Configuration and baseSettings stay null and only members that do not read them can be
        /// used. The bTestConstructor value is never read; it only selects this overload.
        /// </summary>
        public Importer(IProgress<ProgressMessage> synch, bool bTestConstructor)
        {
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

            progress = new ConsoleProgress<ProgressMessage>((data) =>
                UpdateProgress(data));

            this.synch = synch;

            LoadAsposeLicenses();

            ServicePointManager.ServerCertificateValidationCallback += RemoteCertificateValidationHandler;
            pop = new FieldPopulator();
        }

        /// <summary>
        /// Pass-through to the loaded settings; it throws NullReferenceException when baseSettings
        /// is null, as after the test constructor.
        /// </summary>
        public FolderSettings FolderSettings => baseSettings.FolderSettings;

        /// <summary>
        /// Every constructor calls this method, so the Aspose.Email license, given by file name,
        /// and the file converter's own licenses are applied before any mail or document work
        /// starts.
        /// </summary>
        protected void LoadAsposeLicenses()
        {
            new Aspose.Email.License().SetLicense("Aspose.Total.NET.lic");
            new CEActFileConverter.LicenseHandler().LoadAsposeLicenses();
        }

        /// <summary>
        /// The plugin list is static and is filled only while it is null, so the first Importer in
        /// the process loads the plugins from the "plugins" folder under the application base
        /// directory and later instances reuse that list.
        /// </summary>
        private void LoadPlugins()
        {
            if (CEBaseSettings.Plugins == null)
            {
                CEBaseSettings.Plugins = new List<CECommon.Interfaces.IActivityPlugin>();
                var mefLoader = new GenericMEFPluginLoader<CECommon.Interfaces.IActivityPlugin>(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins"));
                foreach (var plugin in mefLoader.Plugins)
                {
                    CEBaseSettings.Plugins.Add(plugin);
                }
            }
        }

        /// <summary>
        /// The method either throws or returns true, so the callers' "if (!CheckMemoryValid())
        /// return" branches act only through the exception. Interactive sessions ignore the
        /// counter, and a service with a positive counter is forced down the
        /// RestartRequiredException path.
        /// </summary>
        public bool CheckMemoryValid()
        {
            if (OutOfMemoryExceptionCounter > 0 && !Environment.UserInteractive)
            {
                progress.Report(new ProgressMessage("Attempting to resolve memory issues... Restarting service!"));
                throw new CECommon.Exceptions.RestartRequiredException("Attempting to resolve memory issues... Restarting service!");
            }
            return true;
        }

        /// <summary>
        /// Delegates every failed assembly lookup in the AppDomain to the shared AssemblyResolver.
        /// </summary>
        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            return AssemblyResolver.CurrentDomain_AssemblyResolve(sender, args);
        }

        /// <summary>
        /// Loads script assemblies first from the "Assemblies" folder of the loaded project, tagged
        /// with Global.LoadedConfigId, then, for each project in ProjectsCollection, from the
        /// "Assemblies" folder beside its project file, tagged with that project's id, using a new
        /// loader per project.
        /// </summary>
        protected void LoadScriptAssembly()
        {
            var scriptAssemblyPath = Path.Combine(Global.LoadedProjectFolder, "Assemblies");
            ScriptAssemblyLoader scriptAssemblyLoader = new ScriptAssemblyLoader();
            scriptAssemblyLoader.LoadScriptAssemblies(scriptAssemblyPath, Global.LoadedConfigId);

            foreach (var project in CEActRouting.Settings.ProjectsCollection.Projects)
            {
                new ScriptAssemblyLoader().LoadScriptAssemblies(Path.Combine(Path.GetDirectoryName(project.ProjectPath), "Assemblies"), project.ProjectId);
            }
        }

        /// <summary>
        /// The Location goes through UriBuilder and UnescapeDataString so the result is a plain
        /// directory path; GenerateLicenseReport uses it to locate the report templates.
        /// </summary>
        public static string GetAssemblyDirectory()
        {
            UriBuilder uri = new UriBuilder(new Uri(Assembly.GetExecutingAssembly().Location));
            string path = Uri.UnescapeDataString(uri.Path);
            return Path.GetDirectoryName(path);
        }

        /// <summary>
        /// Returns the full path of the executing assembly file, unescaped the same way as in
        /// GetAssemblyDirectory.
        /// </summary>
        public static string getAssemblyFileName()
        {
            UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().Location);
            string path = Uri.UnescapeDataString(uri.Path);
            return path;
        }

        public CEBaseSettings BaseSettings { get { return baseSettings; } }

        /// <summary>
        /// Replaces baseSettings, resolves the activated configuration file for the Import service
        /// type through the "0:global" connection string, loads it from XML and stamps the last
        /// publish refresh. Any failure is logged with its stack trace and rethrown, and
        /// baseSettings then keeps the partly loaded object.
        /// </summary>
        public void LoadSettings(IConfiguration configuration)
        {
            baseSettings = new CEBaseSettings();
            try
            {
                var fName = baseSettings.GetActivatedConfigFileName(configuration.GetConnectionString("0:global"), ServiceTypes.Import);
                baseSettings.LoadFromXml(fName, false, false);
                BaseSettings.SetLastPublishRefresh();
                // The log file name is the current local time as formatted text; PollingLoop sets
                // it again at the start of each cycle, so each cycle writes under its own name
                // unless two cycles start within the same formatted second.
                baseSettings.LoggingSettings.CurrentLogFileName = DateTime.Now.ToString();
                AddMessage("Loaded configuration file: " + fName, 0);
            }
            catch (Exception e)
            {
                AddErrMessage("Error loading settings: " + e.Message + " - " + e.StackTrace, e, null, false);
                throw;
            }
        }

        /// <summary>
        /// Requires at least one account in the static AccountList; otherwise it throws, and the
        /// error is logged with a mail and rethrown. It creates a fresh CancellationTokenSource and
        /// the worker thread and returns right after starting it, without waiting for a cycle.
        /// </summary>
        public void Execute(ServiceBase service)
        {
            Service = service;
            try
            {
                if (!CEBaseSettings.AccountList.Any())
                {
                    throw new Exception("There is no configuration file set on this machine. Please select one using the setup application.");
                }

                cts = new CancellationTokenSource();
                ThreadWorker = new Thread(PollingLoop);

                // The apartment state must be set before Start; TrySetApartmentState returns false
                // instead of throwing when the state cannot be applied.
                ThreadWorker.TrySetApartmentState(ApartmentState.STA);
                ThreadWorker.Start();
            }
            catch (Exception e)
            {
                AddErrMessage("ERROR: " + e.Message + " : " + e.StackTrace, e, null, true);
                throw e;
            }
        }

        /// <summary>
        /// Must follow Execute, which creates cts. Cancelling and pulsing under the monitor lock
        /// wakes a PollingLoop that is waiting between cycles. When a cycle is running in a
        /// non-interactive process, the method blocks and checks IsExecutionFinished once a second;
        /// an interactive session returns at once.
        /// </summary>
        public void Stop()
        {
            if (IsExecutionFinished)
                AddBlockMessage("Service stop was requested. Application is not currently processing and will be stopped", 0);

            lock (monitor)
            {
                cts.Cancel();
                Monitor.PulseAll(monitor);
            }

            if (!IsExecutionFinished)
            {
                AddBlockMessage("Service stop was requested. Application is in progress and will attempt to wait for processing to finish", 0);
                if (!Environment.UserInteractive)
                {
                    while (!IsExecutionFinished)
                    {
                        Thread.Sleep(1000);
                    }

                }
            }
        }

        /// <summary>
        /// Static, so the flag is shared by every Importer in the process. PollingLoop clears it at
        /// the start of a cycle and sets it at the end, in each error handler and in the finally
        /// block; Stop polls it.
        /// </summary>
        public static bool IsExecutionFinished { get; set; }

        /// <summary>
        /// Body of the worker thread. Each pass is one polling cycle: synchronisation on the first
        /// pass, restart checks, then license, configuration, housekeeping, resume and import steps
        /// inside the polling window, and finally the database service state and a wait. Each
        /// exception type has its own catch that decides between retrying, stopping and rethrowing.
        /// </summary>
        private void PollingLoop()
        {
            // The MachineName is used when the DNS host name has at most 15 characters, and the
            // full DNS name otherwise; for example, "SRV01" gives MachineName, while a
            // 20-character DNS name is used as is.
            string hostName = Dns.GetHostName().Length <= 15 ? Environment.MachineName : Dns.GetHostName();
            // The service index is the first argument after the executable path. A missing or
            // non-numeric argument throws here, outside the try/finally, and ends the thread
            // before any cycle starts.
            int serviceIndex = int.Parse(Environment.GetCommandLineArgs()[1]);
            // Captured once, so a later activation change is detected by comparing against this
            // value inside the loop.
            ActiveConfig = baseSettings.GetActivatedConfigFileName(Configuration.GetConnectionString("0:global"), ServiceTypes.Import);
            try
            {
                // The loop ends only through a return or through an exception rethrown from a
                // catch (RestartRequired in a service, PublishRequired); the finally block runs in
                // every case.
                while (true)
                {
                    // Needed for the service constructor, which does not create progress; it is
                    // built once and reused by later cycles.
                    if (progress == null)
                    {
                        progress = new ConsoleProgress<ProgressMessage>((data) =>
                            UpdateProgress(data));
                    }

                    if (!CheckMemoryValid())
                    {
                        return;
                    }

                    // Clearing the flag makes Stop wait for this cycle to finish instead of
                    // returning at once.
                    IsExecutionFinished = false;

                    baseSettings.LoggingSettings.CurrentLogFileName = DateTime.Now.ToString();
                    // A new ReportDataHandler is created for each cycle without a FieldPopulator
                    // and carries the current cancellation token into the database calls.
                    ReportDataHandler dataHandler = new ReportDataHandler(null, this.progress, cts.Token);
                    try
                    {
                        AddMessage("===============================================Polling Start===============================================", 0);

                        // On the first cycle the license is checked before the database is
                        // touched; cycles inside the polling window check it again before
                        // importing.
                        if (isFirstPolling)
                        {
                            ValidateLicense();
                        }

                        try
                        {
                            // Each step in this block runs only until it first succeeds. Any error
                            // inside the try is logged and turned into
                            // FailedDatabaseConnectionException, which the generic catch below
                            // handles by waiting the polling interval and trying again with
                            // isFirstPolling still true.
                            if (isFirstPolling)
                            {
                                dataHandler.SynchronizeDatabase(BaseSettings, true);
                                dataHandler.SynchronizeService(BaseSettings, ServiceTypes.Import);

                                // The service id is looked up by host name, service index and type
                                // only while it is not positive, so an id set earlier in the
                                // process is kept.
                                if (Global.ActiveServiceId <= 0)
                                {
                                    Global.ActiveServiceId = dataHandler.GetActiveServiceId(BaseSettings.DataBaseSettings, hostName, serviceIndex, ServiceTypes.Import);
                                }
                                ActiveServiceSettings = dataHandler.GetActiveServiceSettings(baseSettings.DataBaseSettings);

                                // An enabled account is mapped when one of its AssignedServices
                                // equals "[ALL]", "Host[Index]" or "Host[ALL]", ignoring case.
                                // With host SRV01 and index 2, "srv01[2]" and "SRV01[ALL]" match
                                // but "SRV01[1]" does not. An account with two matching entries is
                                // added twice. The resume steps use these ids.
                                foreach (Settings.BaseAccountSettings account in CEBaseSettings.AccountList.Where(p => p.Enabled))
                                {
                                    foreach (var service in account.AssignedServices)
                                    {
                                        if (service.Equals("[ALL]", StringComparison.OrdinalIgnoreCase)
                                            || service.Equals($"{ActiveServiceSettings.HostName}[{ActiveServiceSettings.ServiceIndex}]", StringComparison.OrdinalIgnoreCase)
                                            || service.Equals(ActiveServiceSettings.HostName + "[ALL]", StringComparison.OrdinalIgnoreCase))
                                        {
                                            ActiveServiceSettings.MappedAccountIds.Add(account.Id);
                                        }
                                    }
                                }
                                isFirstPolling = false;
                            }
                        }
                        catch (Exception e)
                        {
                            AddErrMessage("Error synchronizing database: " + e.Message, e, null, false);
                            throw new CEImport.Exceptions.FailedDatabaseConnectionException("Error connecting to Octobox database: " + e.Message);
                        }

                        // The state is written as InProgress before the restart checks; each exit
                        // path below writes Inactive or Stopped.
                        dataHandler.UpdateServiceState(baseSettings.DataBaseSettings, CECommon.Structures.ServiceStates.InProgress);

                        string activeConfigNow = baseSettings.GetActivatedConfigFileName(Configuration.GetConnectionString("0:global"), ServiceTypes.Import);
                        // Only a service reacts to an activation change. A new non-empty name
                        // raises PublishRequiredException, which the catch below turns into a
                        // Stopped state and rethrows. An empty name means deactivation: the state
                        // becomes Stopped, the Windows service is stopped and the loop returns.
                        if (isRunAsService && !ActiveConfig.Equals(activeConfigNow, StringComparison.OrdinalIgnoreCase))
                        {
                            if (!string.IsNullOrWhiteSpace(activeConfigNow))
                            {
                                progress.Report(new ProgressMessage("Activated config changed to '" + activeConfigNow + "'... Restarting service!"));
                                throw new CECommon.Exceptions.PublishRequiredException("Activated config changed to '" + activeConfigNow + "'... Restarting service!");
                            }
                            else
                            {
                                progress.Report(new ProgressMessage("Activated config was deactivated... Stopping service!"));
                                dataHandler.UpdateServiceState(baseSettings.DataBaseSettings, CECommon.Structures.ServiceStates.Stopped);
                                Service.Stop();
                                AddMessage("===============================================Polling End===============================================", 0);
                                return;
                            }
                        }

                        // A pending publish for the activated file also raises
                        // PublishRequiredException, so the publish is picked up the same way as a
                        // change of activation.
                        if (isRunAsService && BaseSettings.CheckPublishPending(BaseSettings.GetActivatedConfigFileName(Configuration.GetConnectionString("0:global"), ServiceTypes.Import)))
                        {
                            progress.Report(new ProgressMessage("Publish pending... Restarting service!"));
                            AddMessage("===============================================Polling End===============================================", 0);
                            throw new CECommon.Exceptions.PublishRequiredException("Publish pending... Restarting service!");
                        }

                        bool canPoll = false;

                        // PollingDays is a ';'-separated list of booleans indexed by DayOfWeek, so
                        // entry 0 is Sunday and at least seven entries are required.
                        // "false;true;true;true;true;true;false" polls Monday to Friday.
                        List<bool> pollingDays = ActiveServiceSettings.PollingDays.Split(';').Select(p => bool.Parse(p)).ToList();
                        if (pollingDays[(int)DateTime.Now.DayOfWeek])
                        {

                            // With start before end, polling happens strictly between them: for
                            // 08:00 to 18:00, 12:00 polls and exactly 18:00 does not.
                            if (ActiveServiceSettings.PollingStartTime.TimeOfDay < ActiveServiceSettings.PollingEndTime.TimeOfDay)
                            {
                                canPoll = ActiveServiceSettings.PollingStartTime.TimeOfDay < DateTime.Now.TimeOfDay && ActiveServiceSettings.PollingEndTime.TimeOfDay > DateTime.Now.TimeOfDay;
                            }

                            // With start after end, the window wraps past midnight: for 22:00 to
                            // 06:00, both 23:00 and 03:00 poll and 12:00 does not. When start
                            // equals end, neither branch runs and canPoll stays false.
                            if (ActiveServiceSettings.PollingStartTime.TimeOfDay > ActiveServiceSettings.PollingEndTime.TimeOfDay)
                            {
                                canPoll = ActiveServiceSettings.PollingStartTime.TimeOfDay < DateTime.Now.TimeOfDay || ActiveServiceSettings.PollingEndTime.TimeOfDay > DateTime.Now.TimeOfDay;
                            }

                        }
                        // Outside the window the cycle skips licensing, housekeeping, resuming and
                        // importing, and only logs the end, sets the state and waits.
                        if (canPoll)
                        {
                            AddMessage("Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString() + " - Last saved: " + BaseSettings.ModifiedDateTime.ToString() + " - Process Id: " + System.Diagnostics.Process.GetCurrentProcess().Id, 0);

                            ValidateLicense();

                            AddMessage("Validating Configuration", 0);
                            ValidationResult result = ValidateConfiguration();
                            // ValidateConfiguration as written returns Ok or ErrorRestartRequired,
                            // and the latter reaches the RestartRequiredException catch below.
                            // ErrorStopService cancels cts first, so the generic catch finds the
                            // token cancelled and stops instead of retrying.
                            switch (result)
                            {
                                case ValidationResult.ErrorIgnorePolling:
                                    throw new Exceptions.FailedDatabaseConnectionException("Database connection failed. Retrying next polling...");
                                case ValidationResult.ErrorRestartRequired:
                                    throw new CECommon.Exceptions.RestartRequiredException("Configuration is not valid!");
                                case ValidationResult.ErrorStopService:
                                    cts.Cancel();
                                    throw new Exceptions.InvalidAccountException("Configuration is not valid!");
                            }

                            // Shared by every connector Import call in this cycle, which pass it
                            // along for the objects they import.
                            List<ImportedObject> objImported = new List<ImportedObject>();

                            // Set to true and never changed, so both guarded blocks run in every
                            // cycle inside the window.
                            bool bInit = true;
                            try
                            {
                                if (bInit)
                                {
                                    try
                                    {
                                        // Uses the previous month as the report period;
                                        // GenerateLicenseReport itself returns early when a report
                                        // was already sent in the current UTC month. Failures
                                        // here, as in the purge and cleanup steps, are logged and
                                        // do not stop the cycle.
                                        GenerateLicenseReport(dataHandler, false, BaseSettings, DateTime.UtcNow.AddMonths(-1), LicenseSettings.License);
                                    }
                                    catch (Exception e)
                                    {
                                        AddErrMessage("Error generating license report: " + e.Message, e, null, false);
                                    }
                                    try
                                    {
                                        PurgeArchives(dataHandler);
                                    }
                                    catch (Exception e)
                                    {
                                        AddErrMessage("Error purging archives: " + e.Message, e, null, false);
                                    }
                                    try
                                    {
                                        CleanupLogging();
                                    }
                                    catch (Exception e)
                                    {
                                        AddErrMessage("Error cleaning logfiles: " + e.Message, e, null, false);
                                    }

                                    // Finalisation of completed batches runs when either new
                                    // objects or pending batches are processed. The resume steps
                                    // below log failures with a mail and let the remaining steps
                                    // continue.
                                    if (ActiveServiceSettings.IsProcessNewObjects || ActiveServiceSettings.IsProcessPendingBatches)
                                    {
                                        try
                                        {
                                            ResumeFinalizePending(ActiveServiceSettings.MappedAccountIds);
                                        }
                                        catch (Exception e)
                                        {
                                            AddErrMessage("Error resuming finalization pending processes: " + e.Message, e, null, true);
                                        }
                                    }

                                    if (ActiveServiceSettings.IsProcessPendingRuleMatching)
                                    {
                                        try
                                        {
                                            ResumePendingRuleMatching(ActiveServiceSettings.MappedAccountIds);
                                        }
                                        catch (Exception e)
                                        {
                                            AddErrMessage("Error resuming rule matching pending processes: " + e.Message, e, null, true);
                                        }
                                    }


                                    if (ActiveServiceSettings.IsProcessPendingBatches)
                                    {
                                        try
                                        {
                                            ResumeInternalActivities(ActiveServiceSettings.MappedAccountIds);
                                        }
                                        catch (Exception e)
                                        {
                                            AddErrMessage("Error resuming internal pending processes: " + e.Message, e, null, true);
                                        }
                                        try
                                        {
                                            ResumeValidatedProcesses(ActiveServiceSettings.MappedAccountIds);
                                        }
                                        catch (Exception e)
                                        {
                                            AddErrMessage("Error resuming validated processes: " + e.Message, e, null, true);
                                        }
                                    }

                                }
                            }
                            catch (Exceptions.FailedDatabaseConnectionException)
                            {
                                throw;
                            }
                            catch (Exception e)
                            {
                                cts.Cancel();
                                throw new Exceptions.InvalidDatabaseConnectionException("Error connecting to Octobox database: " + e.Message);
                            }

                            if (ActiveServiceSettings.IsProcessNewObjects)
                            {
                                if (bInit)
                                {
                                    // New objects are imported from enabled accounts assigned by
                                    // LicenseSettings.ServerName, not by the host name used in the
                                    // mapping above. With ServerName SRV01 and index 2, the
                                    // entries "SRV01[2]", "SRV01[ALL]", "SRV01" and "[ALL]" match,
                                    // ignoring case.
                                    var accts = CEBaseSettings.AccountList.Where(p => p.Enabled && p.AssignedServices.Any(q => q.Equals(LicenseSettings.ServerName + "[" + serviceIndex.ToString() + "]", StringComparison.OrdinalIgnoreCase) || q.Equals(LicenseSettings.ServerName + "[ALL]", StringComparison.OrdinalIgnoreCase) || q.Equals(LicenseSettings.ServerName, StringComparison.OrdinalIgnoreCase) || q.Equals("[ALL]", StringComparison.OrdinalIgnoreCase)));
                                    AddBlockMessage("Number of accounts enabled for this service: " + accts.Count().ToString(), 0);
                                    foreach (var account in accts)
                                    {
                                        if (!CheckMemoryValid())
                                        {
                                            return;
                                        }

                                        // Cancellation between accounts marks the cycle finished
                                        // and returns without writing a database state; the
                                        // finally block unloads the engine.
                                        if (cts.Token.IsCancellationRequested)
                                        {
                                            IsExecutionFinished = true;
                                            progress.Report(new ProgressMessage("Application was stopped! No further processing will be done", 0, ProgressTypes.Block));
                                            return;
                                        }

                                        AddMessage("Validating account: " + account.Name, 0);

                                        // A single invalid account cancels the whole service:
                                        // InvalidAccountException reaches the generic catch, which
                                        // sees the cancelled token and writes the Stopped state.
                                        if (!ValidateAccount(account))
                                        {
                                            cts.Cancel();
                                            throw new Exceptions.InvalidAccountException("Account '" + account.Name + "' is not valid!");
                                        }
                                        AddBlockMessage("Connecting to " + (account.Application == Applications.Folder ? "folder" : "mailserver") + ": " + account.HostName, 0);

                                        try
                                        {
                                            switch (account.AccountType)
                                            {
                                                case AccountTypes.FileSystem:
                                                    FileSystemConnector fsc = new FileSystemConnector(this, false, progress, cts.Token);
                                                    fsc.Import(account, true, "", objImported);
                                                    break;
                                                case AccountTypes.Pst:
                                                    progress.Report(new ProgressMessage("Retrieving PST files..."));
                                                    // Lists unclaimed PST files below the account's host
                                                    // path, already sorted and filtered by ListPstFiles,
                                                    // and the index i is passed to the connector along
                                                    // with each path.
                                                    List<CEFileInfo> lstPstFiles = ListPstFiles(account, account.HostName);
                                                    int pstFileCount = lstPstFiles.Count;
                                                    progress.Report(new ProgressMessage("PST File count: " + pstFileCount.ToString()));

                                                    for (int i = 0; i <= lstPstFiles.Count() - 1; i++)
                                                    {
                                                        // Cancellation inside the PST loop returns from
                                                        // PollingLoop directly, skipping the license file
                                                        // update and the cycle-end state writes.
                                                        if (cts.Token.IsCancellationRequested)
                                                        {
                                                            progress.Report(new ProgressMessage("Application was stopped! No processing was performed on this account", 0, ProgressTypes.Block));
                                                            return;
                                                        }

                                                        var fileName = lstPstFiles[i].FullName;

                                                        try
                                                        {
                                                            // Sibling marker files claim a PST file: .err, .erp
                                                            // and .imp mark it as handled and .bsy as busy. A
                                                            // file that has any of them is skipped.
                                                            if (File.Exists(fileName + ".err") || File.Exists(fileName + ".erp") || File.Exists(fileName + ".imp") || File.Exists(fileName + ".bsy"))
                                                            {
                                                                progress.Report(new ProgressMessage("PST file was already removed or processed by another service: " + Path.GetFileName(fileName) + "\t(" + Path.GetDirectoryName(fileName) + ")", 0, ProgressTypes.Info));
                                                                continue;
                                                            }

                                                            var bProc = false;
                                                            // FileMode.CreateNew fails if another service
                                                            // created the .bsy file first; that IOException
                                                            // lands in the catch below and the file is skipped.
                                                            // After the claim, the source is checked again in
                                                            // case it vanished or got a result marker meanwhile.
                                                            using (FileStream bsyFile = new FileStream(fileName + ".bsy", FileMode.CreateNew))
                                                            {
                                                                //Check again in case .erp .err .imp has been created...
                                                                if (!File.Exists(fileName) || File.Exists(fileName + ".err") || File.Exists(fileName + ".erp") || File.Exists(fileName + ".imp"))
                                                                {
                                                                    bProc = true;
                                                                }
                                                            }

                                                            // A claim that turned out to be stale removes its
                                                            // own .bsy file, so the PST file can be picked up
                                                            // again by a later cycle.
                                                            if (bProc)
                                                            {
                                                                progress.Report(new ProgressMessage("PST file is already being processed and will be ignored (1): " + Path.GetFileName(fileName) + "\t(" + Path.GetDirectoryName(fileName) + ") ", 0, ProgressTypes.Info));
                                                                File.Delete(fileName + ".bsy");
                                                                continue;
                                                            }

                                                            progress.Report(new ProgressMessage("Connecting to PST file: " + fileName));


                                                            PstConnector pstc = new PstConnector(this, false, progress, cts.Token);
                                                            pstc.Import(account, i, true, "", objImported, fileName);
                                                        }
                                                        catch (Exception)
                                                        {
                                                            progress.Report(new ProgressMessage("File is already being processed and will be ignored (2): " + Path.GetFileName(fileName) + "\t(" + Path.GetDirectoryName(fileName) + ")", 0, ProgressTypes.Info));
                                                            continue;
                                                        }
                                                    }
                                                    break;
                                                case AccountTypes.Exchange:
                                                    // Each enabled mail user gets its own connector from
                                                    // MailConnectorFactory; disabled users are skipped.
                                                    // Cancellation only breaks out of this user loop,
                                                    // and the next account's check then returns from the
                                                    // loop.
                                                    for (int i = 0; i < account.MailAccountUsers.Count; i++)
                                                    {
                                                        if (cts.Token.IsCancellationRequested)
                                                        {
                                                            break;
                                                        }

                                                        if (!CheckMemoryValid())
                                                        {
                                                            return;
                                                        }

                                                        if (account.MailAccountUsers[i].Enabled)
                                                        {
                                                            BaseMailConnector mailConnector = MailConnectorFactory.Create(account, this, false, progress, cts.Token);
                                                            mailConnector.Import(account, i, true, "", objImported);
                                                            if (account.RemoveEmptyParentFolder)
                                                            {
                                                                mailConnector.RemoveEmptyParentFolders();
                                                            }
                                                        }
                                                    }
                                                    break;
                                                // API accounts import nothing during polling; their
                                                // batches are only handled by the resume steps.
                                                case AccountTypes.Api:
                                                    break;
                                                default:
                                                    throw new Exception("Unhandled account type: " + account.AccountType.ToString());
                                            }

                                            // The license file is updated after each account whose
                                            // import did not throw.
                                            BaseSettings.LicenseSettings.UpdateLicenseFile();
                                        }
                                        catch (Exceptions.OutOfVolumeException)
                                        {
                                            throw;
                                        }
                                        catch (Exceptions.InvalidLicenseException)
                                        {
                                            throw;
                                        }
                                        catch (Exception ex)
                                        {
                                            AddErrMessage("ERROR: " + ex.Message + " : " + ex.StackTrace, ex, null, false);
                                            continue;
                                        }
                                    }
                                }
                            }
                        }

                        AddMessage("===============================================Polling End===============================================", 0);

                        // The cycle is marked finished and Inactive is written before the
                        // cancellation check, so a stopped cycle first shows Inactive and then
                        // Stopped.
                        IsExecutionFinished = true;
                        dataHandler.UpdateServiceState(baseSettings.DataBaseSettings, CECommon.Structures.ServiceStates.Inactive);
                        if (cts.Token.IsCancellationRequested)
                        {
                            AddBlockMessage("Polling aborted...", 0);
                            dataHandler.UpdateServiceState(baseSettings.DataBaseSettings, CECommon.Structures.ServiceStates.Stopped);
                            return;
                        }

                        AddBlockMessage($"Next polling starting in {ActiveServiceSettings.PollingInterval} seconds...", 0);
                        // Monitor.Wait releases the lock while waiting, which lets Stop enter it
                        // and call PulseAll. The wait lasts PollingInterval seconds unless a pulse
                        // arrives, and cancellation is checked again right after.
                        lock (monitor)
                        {
                            Monitor.Wait(monitor, TimeSpan.FromSeconds(ActiveServiceSettings.PollingInterval));
                            if (cts.Token.IsCancellationRequested)
                            {
                                AddBlockMessage("Polling aborted...", 0);
                                dataHandler.UpdateServiceState(baseSettings.DataBaseSettings, CECommon.Structures.ServiceStates.Stopped);
                                return;
                            }
                        }
                    }
                    catch (CECommon.Exceptions.StopApplicationException e)
                    {
                        AddErrMessage("Fatal error causing the service to stop: " + e.Message + Environment.NewLine + Environment.NewLine + e.StackTrace, e, null, false);
                        SendGlobalErrorMailOther(e, null, null, CEBaseSettings.MainErrorHandlingSettings.BodyServiceStop.Replace("ActivityType: Import ActivityDescription: ActivityName: ", ""));
                        if (!Environment.UserInteractive)
                        {
                            AddMessage("===============================================Polling End===============================================", 0);
                            IsExecutionFinished = true;
                            Service.EventLog.WriteEntry("Service was stopped because of fatal error: " + e.Message, EventLogEntryType.Error);
                            Service.Stop();
                        }
                        else
                        {
                            AddMessage("===============================================Polling End===============================================", 0);
                        }
                        dataHandler.UpdateServiceState(baseSettings.DataBaseSettings, CECommon.Structures.ServiceStates.Stopped);
                        return;
                    }
                    catch (CECommon.Exceptions.RestartRequiredException e)
                    {
                        // In a service the exception is rethrown after a 60-second pause, so it
                        // leaves the worker thread and the state write after the if block is not
                        // reached; in .NET an exception left unhandled on a thread ends the
                        // process. Interactive sessions write Stopped and return instead.
                        if (!Environment.UserInteractive)
                        {
                            AddMessage("===============================================Polling End===============================================", 0);
                            IsExecutionFinished = true;
                            Service.EventLog.WriteEntry("Service will be restarted because of fatal error: " + e.Message, EventLogEntryType.Error);

                            progress.Report(new ProgressMessage("Attempting to resolve issues... Restarting service in 60 seconds!"));
                            Thread.Sleep(60 * 1000);
                            throw;
                        }
                        else
                        {
                            AddMessage("===============================================Polling End===============================================", 0);
                        }
                        dataHandler.UpdateServiceState(baseSettings.DataBaseSettings, CECommon.Structures.ServiceStates.Stopped);
                        return;
                    }
                    catch (CECommon.Exceptions.PublishRequiredException)
                    {
                        try
                        {
                            IsExecutionFinished = true;
                            dataHandler.UpdateServiceState(baseSettings.DataBaseSettings, CECommon.Structures.ServiceStates.Stopped);
                        }
                        catch (Exception) { }

                        throw;
                    }
                    catch (Exception ex)
                    {
                        AddErrMessage("ERROR: " + ex.Message + " : " + ex.StackTrace, ex, null, false);
                        AddMessage("===============================================Polling End===============================================", 0);

                        IsExecutionFinished = true;
                        if (cts.Token.IsCancellationRequested)
                        {
                            AddBlockMessage("Polling aborted...", 0);
                            dataHandler.UpdateServiceState(baseSettings.DataBaseSettings, CECommon.Structures.ServiceStates.Stopped);
                            return;
                        }

                        AddBlockMessage($"Next polling starting in {ActiveServiceSettings?.PollingInterval ?? 60} seconds...", 0);
                        lock (monitor)
                        {
                            Monitor.Wait(monitor, TimeSpan.FromSeconds(ActiveServiceSettings?.PollingInterval ?? 60));
                            if (cts.Token.IsCancellationRequested)
                            {
                                AddBlockMessage("Polling aborted...", 0);
                                // The Stopped state write is best effort here because this path is
                                // often taken when the database is unreachable.
                                try
                                {
                                    dataHandler.UpdateServiceState(baseSettings.DataBaseSettings, CECommon.Structures.ServiceStates.Stopped);
                                }
                                catch (Exception) { }
                                return;
                            }
                        }
                    }

                    // Unloads the recognition engine after each cycle that did not return, so the
                    // next cycle loads it again.
                    CEActRecognition.Engines.AbbyyEngine.UnloadEngine();
                    IsExecutionFinished = true;
                }
            }
            finally
            {
                // Runs on every exit, including returns and rethrown exceptions, so the engine is
                // unloaded and Stop's wait on IsExecutionFinished always ends.
                CEActRecognition.Engines.AbbyyEngine.UnloadEngine();
                IsExecutionFinished = true;
            }
        }

        /// <summary>
        /// Returns the PST files below parentFolder that carry no marker file, sorted and, for
        /// non-folder accounts, matched against FileNamePattern. An empty search governed by
        /// ImportRecursive returns an empty list before the ImportPstRecursive search runs.
        /// </summary>
        public List<CEFileInfo> ListPstFiles(BaseAccountSettings account, string parentFolder)
        {
            List<CEFileInfo> lstFiles = new List<CEFileInfo>();
            DirectoryInfo di = new DirectoryInfo(parentFolder);

            var pstFiles = di.GetFiles("*.pst", account.ImportRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            if (!pstFiles.Any())
            {
                return lstFiles;
            }

            var filteredFiles = di.GetFiles("*.pst", account.ImportPstRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).Where(p => !p.Extension.Equals(".imp") && !p.Extension.Equals(".err") && !p.Extension.Equals(".erp") && !p.Extension.Equals(".bsy") && !p.Extension.Equals(".rdy"));

            // Only FileName and DateCreated sorting are handled; any other sort type throws, and
            // the caller's per-account catch logs the error.
            switch (account.ImportSortType)
            {
                case FileImportSortTypes.FileName:
                    filteredFiles = filteredFiles.OrderBy(p => p.Name);
                    break;
                case FileImportSortTypes.DateCreated:
                    filteredFiles = filteredFiles.OrderBy(p => p.CreationTime);
                    break;
                default:
                    throw new Exception("Unhandled FileImportSortType: " + account.ImportSortType.ToString());
            }

            foreach (var file in filteredFiles)
            {
                // Each marker is checked with an exact-name search in the file's own directory, so
                // a marker in another folder does not hide the file.
                if (file.Directory.GetFiles(file.Name + ".imp").Length == 0
                    && file.Directory.GetFiles(file.Name + ".err").Length == 0
                    && file.Directory.GetFiles(file.Name + ".erp").Length == 0
                    && file.Directory.GetFiles(file.Name + ".bsy").Length == 0
                    && !file.Name.ToLower().Equals("thumbs.db"))
                {
                    lstFiles.Add(new CEFileInfo(file.FullName) { DateCreated = file.CreationTime, DateModified = file.LastWriteTime, Size = file.Length });
                }
            }

            //If Objects are saved as whole folder, the folder as a whole gets set to done/error more or less. In this case we don't need sorting every single object
            if (account.StructureType == StructureTypes.FolderAsObject)
            {
                return lstFiles;
            }

            // The pattern is anchored at both ends and matched ignoring case, and it is inserted
            // as regex text. "inbox_.*\.pst" matches "Inbox_2.pst" but not "old_inbox_2.pst".
            return lstFiles.Where(p => Regex.IsMatch(p.Name, "\\A" + account.FileNamePattern + "\\z", RegexOptions.IgnoreCase)).ToList();
        }

        /// <summary>
        /// Picks up the active project's processes that are waiting for rule matching with activity
        /// state Undefined or ProcessLate. It claims each one in the database, restores it from its
        /// serialized file and hands it to the connector for its account type. Errors are kept per
        /// batch, so one broken batch does not stop the others.
        /// </summary>
        private void ResumePendingRuleMatching(List<Guid> accountIds)
        {
            ReportDataHandler dataHandler = new ReportDataHandler(pop, this.progress, cts.Token);
            ProcessStates[] processStates = { ProcessStates.PendingRuleMatching };
            ActivityStates[] states = { ActivityStates.Undefined, ActivityStates.ProcessLate };

            var batches = dataHandler.GetAllExternalProcesses(BaseSettings.DataBaseSettings, new List<int>() { CECommon.Global.ActiveProjectId }, null, null, null, null, processStates, states, null);

            var version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

            foreach (var batch in batches)
            {
                BaseDocumentProcess docProcess = null;
                var processFile = batch.ExternalProcessObjectPath;
                try
                {
                    // The account is looked up by name before the batch is claimed; an unknown
                    // account is logged, and an account not mapped to this service is skipped,
                    // leaving the batch to another service.
                    var account = CEBaseSettings.AccountList.FirstOrDefault(p => p.Name.Equals(batch.Account, StringComparison.OrdinalIgnoreCase));
                    if (account == null)
                    {
                        AddErrMessage($"Process {batch.ProcessId} with account '{batch.Account}' cannot be found in this configuration", null, null, false);
                        continue;
                    }

                    if(!accountIds.Contains(account.Id))
                    {
                        continue;
                    }

                    // Claims the batch; a null result means another service already took it, so it
                    // is skipped.
                    CECommon.Structures.Process entityPreProcess = dataHandler.LogReturnedExternalActivity(BaseSettings.DataBaseSettings, batch.ProcessId, processStates, states);
                    if (entityPreProcess == null)
                    {
                        AddBlockMessage("ProcessId: " + batch.ProcessId + " is already being processed and will be ignored", batch.ProcessId);
                        continue;
                    }

                    if (batch.ProcessState == ProcessStates.PendingRuleMatching)
                    {
                        AddBlockMessage($"[{Dns.GetHostName()}] Resuming rulematch pending processId: {batch.ProcessId}", batch.ProcessId);

                        docProcess = Crypto.DeserializeDocProcess<BaseDocumentProcess>(processFile);
                        docProcess.EntityProcess = entityPreProcess;

                        // Keeps the larger of the serialized and database page counts; a file with
                        // 3 pages against a database row with 5 gives 5. The page license count
                        // follows the same rule and is copied into PageLicenseCountRemoved.
                        docProcess.PageCount = Math.Max(docProcess.PageCount, docProcess.EntityProcess.PageCount);
                        docProcess.AnoPageLicenseCount = Math.Max(docProcess.AnoPageLicenseCount, docProcess.EntityProcess.PageLicenseCount);
                        docProcess.PageLicenseCountRemoved = docProcess.AnoPageLicenseCount;

                        if (docProcess.AccountSettings == null)
                        {
                            docProcess.AccountSettings = CEBaseSettings.AccountList.FirstOrDefault(p => p.Name.Equals(batch.Account, StringComparison.OrdinalIgnoreCase));
                        }

                        if (docProcess.AccountSettings == null)
                        {
                            throw new Exception("An account with name '" + batch.Account + "' does not exist in this project");
                        }

                        account = docProcess.AccountSettings;

                        // The pending mail is reloaded from disk according to its extension. Any
                        // other extension makes "continue" skip the batch without logging, after
                        // it was already claimed.
                        if (!string.IsNullOrWhiteSpace(docProcess.CurrentMessagePath))
                        {
                            switch (Path.GetExtension(docProcess.CurrentMessagePath).ToLower())
                            {
                                case ".eml":
                                    docProcess.CurrentMessage = Aspose.Email.MailMessage.Load(docProcess.CurrentMessagePath, new Aspose.Email.EmlLoadOptions());
                                    break;
                                case ".msg":
                                    docProcess.CurrentMessage = Aspose.Email.MailMessage.Load(docProcess.CurrentMessagePath, new Aspose.Email.MsgLoadOptions());
                                    break;
                                default:
                                    continue;
                            }
                        }

                        // Volume and license exceptions are rethrown from this inner catch, but
                        // the enclosing per-batch catch receives them and handles them like any
                        // other batch error.
                        try
                        {
                            switch (account.AccountType)
                            {
                                case AccountTypes.Api:
                                    FileSystemConnector fsc = new FileSystemConnector(this, false, progress, cts.Token);
                                    fsc.ProcessRuleMatching(docProcess, true, null);
                                    break;
                                case AccountTypes.FileSystem:
                                    FileSystemConnector connectorFolder = new FileSystemConnector(this, false, progress, cts.Token);
                                    switch (account.StructureType)
                                    {
                                        case StructureTypes.FolderSeparate:
                                            switch (account.TriggerType)
                                            {
                                                case TriggerTypes.MinTimeModified:
                                                case TriggerTypes.TriggerSimple:
                                                case TriggerTypes.Script:
                                                    connectorFolder.ProcessRuleMatching(docProcess, true, null);
                                                    break;
                                                default:
                                                    throw new Exception("Unhandled account trigger type: " + account.TriggerType.ToString());
                                            }
                                            break;
                                        case StructureTypes.FolderAsObject:
                                            switch (account.TriggerType)
                                            {
                                                case TriggerTypes.MinTimeModified:
                                                case TriggerTypes.TriggerSimple:
                                                    connectorFolder.ProcessRuleMatching(docProcess, true, null);
                                                    break;
                                                default:
                                                    throw new Exception("Unhandled account trigger type: " + account.TriggerType.ToString());
                                            }
                                            break;
                                    }
                                    break;
                                // PST batches cannot be resumed for rule matching; the
                                // NotSupportedException is logged by the catch below.
                                case AccountTypes.Pst:
                                    PstConnector pstc = new PstConnector(this, false, progress, cts.Token);
                                    throw new NotSupportedException();
                                case AccountTypes.Exchange:
                                    MailConnectorFactory.Create(account, this, false, progress, cts.Token).ProcessRuleMatchingMail(docProcess, true);
                                    break;
                                default:
                                    throw new Exception("Unhandled account type: " + account.AccountType.ToString());
                            }
                        }
                        catch (Exceptions.OutOfVolumeException)
                        {
                            throw;
                        }
                        catch (Exceptions.InvalidLicenseException)
                        {
                            throw;
                        }
                        catch (Exception e)
                        {
                            AddErrMessage("ERROR: " + e.Message + " : " + e.StackTrace, e, docProcess, false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A batch that cannot be handled is logged with a mail and flagged as a
                    // returned error. When nothing was deserialized, a minimal process with the
                    // batch id and state CriticalError is built so that the error step can still
                    // be written.
                    AddErrMessage($"Error performing rule matching on batch {batch.ProcessId} at path {processFile}. Please remove and reprocess. Message: {ex.Message}", ex, docProcess, true);
                    dataHandler.LogReturnedBatchError(BaseSettings.DataBaseSettings, batch.ProcessId, "Batch cannot be loaded: " + ex.Message);
                    if (docProcess == null)
                    {
                        docProcess = new BaseDocumentProcess() { EntityProcess = new CECommon.Structures.Process() { Id = batch.ProcessId, ProcessState = ProcessStates.CriticalError, Priority = batch.Priority }, Priority = batch.Priority };
                        docProcess.SetDatabase(BaseSettings.DataBaseSettings);
                    }
                    dataHandler.LogEndProcessStep(null, BaseSettings.DataBaseSettings, docProcess, ActivityStates.Error, ActivityStates.Error, ex.Message, false, false);
                }
            }
        }

        /// <summary>
        /// Batches whose workflow completed but whose finalisation did not finish (the process
        /// kept state Completed) are resumed at their completion step and finalised.
        /// </summary>
        private void ResumeFinalizePending(List<Guid> accountIds)
        {
            ProcessStates[] processStates = { ProcessStates.Completed };
            ActivityStates[] states = { ActivityStates.ActivityCompleting, ActivityStates.Completing, ActivityStates.Ok };
            ResumeInternalProcessing(processStates, states, accountIds);
        }

        /// <summary>
        /// Batches stored for later processing (import pending) and batches a user sent back
        /// (manual action, reprocess, send to error, critical error, delete, rollback) continue
        /// with their internal activities.
        /// </summary>
        private void ResumeInternalActivities(List<Guid> accountIds)
        {
            ProcessStates[] processStates = { ProcessStates.ImportPending, ProcessStates.PendingManualAction, ProcessStates.Reprocess, ProcessStates.SendToError, ProcessStates.CriticalErrorPending, ProcessStates.Delete, ProcessStates.RollbackPending };
            ActivityStates[] states = { ActivityStates.Undefined, ActivityStates.ProcessLate, ActivityStates.Ok };
            ResumeInternalProcessing(processStates, states, accountIds);
        }

        /// <summary>
        /// The three resume wrappers differ only in the process and activity states they pass to
        /// ResumeInternalProcessing, which fetches the matching batches of the active project.
        /// </summary>
        private void ResumeValidatedProcesses(List<Guid> accountIds)
        {
            ProcessStates[] processStates = { ProcessStates.ExternalProcessed };
            ActivityStates[] states = { ActivityStates.Ok };
            ResumeInternalProcessing(processStates, states, accountIds);
        }

        /// <summary>
        /// Handles the batches selected by the given states, branching on each batch's process
        /// state: Delete undoes and deletes the object, RollbackPending returns it to its source,
        /// and the other resumable states continue parsing in the connector. Cancellation is
        /// checked before the fetch and before each batch.
        /// </summary>
        private void ResumeInternalProcessing(ProcessStates[] processStates, ActivityStates[] states, List<Guid> accountIds)
        {
            ReportDataHandler dataHandler;

            if (cts.Token.IsCancellationRequested)
            {
                AddBlockMessage("Cancellation requested - suspending further processing", 0);
                return;
            }

            dataHandler = new ReportDataHandler(pop, this.progress, cts.Token);
            var batches = dataHandler.GetAllExternalProcesses(BaseSettings.DataBaseSettings, new List<int>() { CECommon.Global.ActiveProjectId }, null, null, null, null, processStates, states, null);

            var version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

            foreach (var batch in batches)
            {

                if (cts.Token.IsCancellationRequested)
                {
                    AddBlockMessage("Cancellation requested - suspending further processing", batch.ProcessId);
                    return;
                }

                var account = CEBaseSettings.AccountList.FirstOrDefault(p => p.Name.Equals(batch.Account, StringComparison.OrdinalIgnoreCase));
                if (account == null)
                {
                    AddErrMessage($"Process {batch.ProcessId} with account '{batch.Account}' cannot be found in this configuration", null, null, false);
                    continue;
                }

                if (!accountIds.Contains(account.Id))
                {
                    continue;
                }

                BaseDocumentProcess docProcess = null;

                var processFile = batch.ExternalProcessObjectPath;
                try
                {
                    // Claims the batch; a null result means another service holds it, so it is
                    // skipped.
                    CECommon.Structures.Process entityPreProcess = dataHandler.LogReturnedExternalActivity(BaseSettings.DataBaseSettings, batch.ProcessId, processStates, states);
                    if (entityPreProcess == null)
                    {
                        AddBlockMessage("ProcessId: " + batch.ProcessId + " is already being processed and will be ignored", batch.ProcessId);
                        continue;
                    }

                    // Delete branch. The process is restored from its file, and if that fails it
                    // is rebuilt from the batch row: account and workflow by name, mail user,
                    // object type and unique URI. A missing account, or a named workflow that
                    // cannot be found, sets the activity state to Error before the monitor step is
                    // started.
                    if (batch.ProcessState == ProcessStates.Delete)
                    {
                        try
                        {
                            try
                            {
                                progress.Report(new ProgressMessage($"Attempting deletion of batch {batch.ProcessId} based on process file {processFile}", batch.ProcessId));
                                docProcess = Crypto.DeserializeDocProcess<BaseDocumentProcess>(processFile);
                                docProcess.EntityProcess = entityPreProcess;

                                dataHandler.LogStartProcessStep(null, BaseSettings.DataBaseSettings, docProcess, new ActivityContainer() { Name = "Monitor", ActivityType = CECommon.ActivityTypes.Monitor }, ActiveServiceSettings.DisplayName, false, null);
                            }
                            catch (Exception)
                            {
                                progress.Report(new ProgressMessage($"Deletion of batch {batch.ProcessId} failed. Attempting deletion based on config", batch.ProcessId));

                                docProcess = new BaseDocumentProcess();
                                docProcess.EntityProcess = entityPreProcess;

                                docProcess.ProcessingMailFolder = batch.ProcessingMailFolder;
                                docProcess.SrcMailFolder = batch.SourceMailFolder;

                                docProcess.AccountSettings = CEBaseSettings.AccountList.FirstOrDefault(p => p.Name.Equals(batch.Account, StringComparison.OrdinalIgnoreCase));
                                docProcess.SelectedWorkflow = ProfilesCollection.WorkflowProfiles.FirstOrDefault(p => p.Name.Equals(batch.Workflow, StringComparison.OrdinalIgnoreCase)) as Workflow;
                                docProcess.CurrentMailAccountUser = new MailAccountUser() { UserName = batch.AccountUserName, MailboxFilled = batch.AccountMailbox };
                                docProcess.Info = new ImportInfo() { ObjectType = batch.ImportObjectType };
                                docProcess.UniqueUri = batch.UniqueUri;

                                if (docProcess.AccountSettings == null || (!string.IsNullOrWhiteSpace(batch.Workflow) && docProcess.SelectedWorkflow == null))
                                {
                                    entityPreProcess.ActivityState = ActivityStates.Error;
                                }

                                dataHandler.LogStartProcessStep(null, BaseSettings.DataBaseSettings, docProcess, new ActivityContainer() { Name = "Monitor", ActivityType = CECommon.ActivityTypes.Monitor }, ActiveServiceSettings.DisplayName, false, null);
                            }

                            // Only a process with known account settings is undone. Without them,
                            // the step is closed with an Error state and the "cannot be loaded"
                            // note.
                            if (docProcess?.AccountSettings != null)
                            {
                                account = docProcess.AccountSettings;

                                if (docProcess.Info.ObjectType == CECommon.Structures.ImportObjectTypes.User)
                                {
                                    throw new NotSupportedException("Invalid state");
                                }

                                // File-system objects are rolled back by a connector built without
                                // importer, progress or token. Exchange messages are deleted from
                                // the processing folder when one is set and from the source folder
                                // otherwise.
                                if (docProcess.AccountSettings.AccountType == AccountTypes.FileSystem)
                                {
                                    FileSystemConnector fsc = new FileSystemConnector(null, false, null, default);
                                    fsc.RollBackProcess(docProcess, false);
                                }
                                else
                                {
                                    switch (account.AccountType)
                                    {
                                        case AccountTypes.Api:
                                        case AccountTypes.Pst:
                                            throw new NotSupportedException();
                                        case AccountTypes.Exchange:
                                            // The mail user is found by exact user name and
                                            // mailbox; FindIndex gives -1 when no user matches,
                                            // and that value is passed on unchanged.
                                            int index = account.MailAccountUsers.FindIndex(p => p.UserName.Equals(docProcess.CurrentMailAccountUser.UserName) && p.MailboxFilled.Equals(docProcess.CurrentMailAccountUser.MailboxFilled));
                                            BaseMailConnector mailConnector = MailConnectorFactory.Create(account, this, false, progress, cts.Token);
                                            progress.Report(new ProgressMessage("Deleting message", batch.ProcessId));
                                            mailConnector.DeleteMessageManualAction(docProcess, index, account, docProcess.UniqueUri, !string.IsNullOrWhiteSpace(docProcess.ProcessingMailFolder) ? docProcess.ProcessingMailFolder : docProcess.SrcMailFolder, batch.ProcessId);
                                            break;
                                        default:
                                            throw new Exception("Unhandled account type: " + account.AccountType.ToString());
                                    }
                                }
                                // The note becomes "[Deleted by <DisplayName>] <note>" and is
                                // trimmed, so an empty note leaves only the bracketed part.
                                // Removing the working folder afterwards is best effort.
                                dataHandler.LogEndProcessStep(null, BaseSettings.DataBaseSettings, docProcess, ActivityStates.Ok, ActivityStates.Ok, ("[Deleted by " + ActiveServiceSettings.DisplayName + "] " + batch.ExternalProcessNote).Trim(), false, false);
                                dataHandler.LogProcessStats(null, docProcess, docProcess.ProcessId, BaseSettings.DataBaseSettings, "[Deleted by " + ActiveServiceSettings.DisplayName + "]", CECommon.ProcessStates.Finished, false, null);
                                try
                                {
                                    docProcess.DeleteMsgFolder(false, false);
                                }
                                catch (Exception ex)
                                {
                                    AddErrMessage("Failed to remove working folder: " + ex.Message, ex, false, batch.ProcessId);
                                }
                            }
                            else
                            {
                                dataHandler.LogEndProcessStep(null, BaseSettings.DataBaseSettings, docProcess, ActivityStates.Error, ActivityStates.Error, "batch cannot be loaded at " + processFile, false, false);
                            }
                        }
                        catch (Exception e)
                        {
                            AddErrMessage("ERROR: " + e.Message + " : " + e.StackTrace, e, docProcess, false);
                            dataHandler.LogEndProcessStep(null, BaseSettings.DataBaseSettings, docProcess, ActivityStates.Error, ActivityStates.Error, e.Message, false, false);
                        }
                    }
                    else if (batch.ProcessState == ProcessStates.RollbackPending)
                    {
                        try
                        {
                            try
                            {
                                progress.Report(new ProgressMessage($"Attempting reprocess of batch {batch.ProcessId} based on process file {processFile}", batch.ProcessId));
                                docProcess = Crypto.DeserializeDocProcess<BaseDocumentProcess>(processFile);
                                docProcess.EntityProcess = entityPreProcess;

                                dataHandler.LogStartProcessStep(null, BaseSettings.DataBaseSettings, docProcess, new ActivityContainer() { Name = "Monitor", ActivityType = CECommon.ActivityTypes.Monitor }, ActiveServiceSettings.DisplayName, false, null);

                            }
                            catch (Exception)
                            {
                                progress.Report(new ProgressMessage($"Reprocess of batch {batch.ProcessId} failed. Attempting reprocess based on config", batch.ProcessId));

                                docProcess = new BaseDocumentProcess();
                                docProcess.EntityProcess = entityPreProcess;

                                docProcess.ProcessingMailFolder = batch.ProcessingMailFolder;
                                docProcess.SrcMailFolder = batch.SourceMailFolder;

                                docProcess.AccountSettings = CEBaseSettings.AccountList.FirstOrDefault(p => p.Name.Equals(batch.Account, StringComparison.OrdinalIgnoreCase));
                                docProcess.SelectedWorkflow = ProfilesCollection.WorkflowProfiles.FirstOrDefault(p => p.Name.Equals(batch.Workflow, StringComparison.OrdinalIgnoreCase)) as Workflow;
                                docProcess.CurrentMailAccountUser = new MailAccountUser() { UserName = batch.AccountUserName, MailboxFilled = batch.AccountMailbox };
                                docProcess.Info = new ImportInfo() { ObjectType = batch.ImportObjectType };
                                docProcess.UniqueUri = batch.UniqueUri;

                                if (docProcess.AccountSettings == null || (!string.IsNullOrWhiteSpace(batch.Workflow) && docProcess.SelectedWorkflow == null))
                                {
                                    entityPreProcess.ActivityState = ActivityStates.Error;
                                }

                                dataHandler.LogStartProcessStep(null, BaseSettings.DataBaseSettings, docProcess, new ActivityContainer() { Name = "Monitor", ActivityType = CECommon.ActivityTypes.Monitor }, ActiveServiceSettings.DisplayName, false, null);
                            }

                            if (docProcess?.AccountSettings != null)
                            {
                                if (docProcess.Info.ObjectType == CECommon.Structures.ImportObjectTypes.User)
                                {
                                    throw new NotSupportedException("Invalid state");
                                }

                                account = docProcess.AccountSettings;

                                // File-system objects are rolled back. Mail objects are moved from
                                // ProcessingMailFolder back to SrcMailFolder only when a
                                // processing folder is set; otherwise nothing is moved and the
                                // batch is still logged as reprocessed and Finished.
                                if (account.AccountType == AccountTypes.FileSystem)
                                {
                                    FileSystemConnector fsc = new FileSystemConnector(null, false, null, default);
                                    fsc.RollBackProcess(docProcess, false);
                                }
                                else if (!string.IsNullOrWhiteSpace(docProcess.ProcessingMailFolder))
                                {
                                    switch (account.AccountType)
                                    {
                                        case AccountTypes.Exchange:
                                            BaseMailConnector mailConnector = MailConnectorFactory.Create(account, null, false, null, default);
                                            var index = account.MailAccountUsers.FindIndex(p => p.UserName.Equals(docProcess.CurrentMailAccountUser.UserName) && p.MailboxFilled.Equals(docProcess.CurrentMailAccountUser.MailboxFilled));
                                            mailConnector.MoveMessageManualAction(docProcess, account, index, docProcess.UniqueUri, docProcess.ProcessingMailFolder, docProcess.SrcMailFolder, docProcess.ProcessId, true, true);
                                            break;
                                        case AccountTypes.Api:
                                        case AccountTypes.Pst:
                                            throw new NotSupportedException();
                                        default:
                                            break;
                                    }
                                }

                                dataHandler.LogEndProcessStep(null, BaseSettings.DataBaseSettings, docProcess, ActivityStates.Ok, ActivityStates.Ok, ("[Reprocessed by " + ActiveServiceSettings.DisplayName + "] " + batch.ExternalProcessNote).Trim(), false, false);
                                dataHandler.LogProcessStats(null, docProcess, docProcess.ProcessId, BaseSettings.DataBaseSettings, "[Reprocessed by " + ActiveServiceSettings.DisplayName + "]", CECommon.ProcessStates.Finished, false, null);
                                try
                                {
                                    docProcess.DeleteMsgFolder(false, false);
                                }
                                catch (Exception ex)
                                {
                                    AddErrMessage("Failed to remove working folder: " + ex.Message, ex, false, batch.ProcessId);
                                }
                            }
                            else
                            {
                                dataHandler.LogEndProcessStep(null, BaseSettings.DataBaseSettings, docProcess, ActivityStates.Error, ActivityStates.Error, "batch cannot be loaded at " + processFile, false, false);
                            }
                        }
                        catch (Exception e)
                        {
                            AddErrMessage("ERROR: " + e.Message + " : " + e.StackTrace, e, docProcess, false);
                            dataHandler.LogEndProcessStep(null, BaseSettings.DataBaseSettings, docProcess, ActivityStates.Error, ActivityStates.Error, e.Message, false, false);
                        }

                    }
                    else if (batch.ProcessState == ProcessStates.ExternalProcessed || batch.ProcessState == ProcessStates.ImportPending || batch.ProcessState == ProcessStates.Completed || batch.ProcessState == ProcessStates.PendingManualAction || batch.ProcessState == ProcessStates.Reprocess || batch.ProcessState == ProcessStates.SendToError || batch.ProcessState == ProcessStates.CriticalErrorPending)
                    {
                        if (batch.ProcessState != ProcessStates.ExternalProcessed)
                        {
                            AddBlockMessage($"[{Dns.GetHostName()}] Resuming pending processId{(batch.ProcessState == ProcessStates.SendToError ? "(SendToError)" : "")}: {batch.ProcessId}", batch.ProcessId);
                        }
                        else
                        {
                            AddBlockMessage($"[{Dns.GetHostName()}] Resuming externally processed processId: {batch.ProcessId}", batch.ProcessId);
                        }
                        docProcess = Crypto.DeserializeDocProcess<BaseDocumentProcess>(processFile);
                        docProcess.EntityProcess = entityPreProcess;

                        docProcess.PageCount = Math.Max(docProcess.PageCount, docProcess.EntityProcess.PageCount);
                        docProcess.AnoPageLicenseCount = Math.Max(docProcess.AnoPageLicenseCount, docProcess.EntityProcess.PageLicenseCount);
                        docProcess.PageLicenseCountRemoved = docProcess.AnoPageLicenseCount;

                        account = docProcess.AccountSettings;
                        // Without serialized account settings, the account and workflow are found
                        // by name with First, which throws when either is missing; the per-batch
                        // catch records that failure.
                        if (docProcess.AccountSettings == null)
                        {
                            docProcess.AccountSettings = CEBaseSettings.AccountList.First(p => p.Name.Equals(batch.Account, StringComparison.InvariantCultureIgnoreCase));
                            docProcess.SelectedWorkflow = ProfilesCollection.WorkflowProfiles.First(p => p.Name.Equals(batch.Workflow, StringComparison.InvariantCultureIgnoreCase)) as Workflow;
                            account = docProcess.AccountSettings;
                        }
                        else
                        {
                            // new Guid() is Guid.Empty. A stored workflow id re-selects the
                            // workflow on the account; the execution container is found by its own
                            // id when one is stored, or otherwise by ActivitySettingsId equal to
                            // the workflow id, and its id is stored back.
                            if (docProcess.WorkflowId != new Guid())
                            {
                                docProcess.AccountSettings.SelectedWorkflow = ProfilesCollection.WorkflowProfiles.First(p => p.Id == docProcess.WorkflowId) as Workflow;
                                if (docProcess.ExecutionContainerId != new Guid())
                                {
                                    docProcess.AccountSettings.SelectedExecutionContainer = docProcess.AccountSettings.Rulesflow.Activities.FirstOrDefault(p => p.Id == docProcess.ExecutionContainerId) as ActivityContainer;
                                }
                                else
                                {
                                    docProcess.AccountSettings.SelectedExecutionContainer = docProcess.AccountSettings.Rulesflow.Activities.FirstOrDefault(p => p.ActivitySettingsId == docProcess.WorkflowId) as ActivityContainer;
                                    docProcess.ExecutionContainerId = docProcess.AccountSettings.SelectedExecutionContainer.Id;
                                }
                            }
                        }

                        // Merges an included workflow into a clone of the selected one: every
                        // document type of the clone must exist by name in the first included
                        // workflow, and the activities reachable from that workflow's first
                        // independent activity are cloned into it. Only one level of inclusion is
                        // allowed, so a reachable routing activity throws.
                        if (docProcess.IncludedWorkflowIds.Any())
                        {
                            Workflow storedWorkflow = ObjectCopier.Clone(docProcess.SelectedWorkflow);
                            Workflow targetWorkflow = ProfilesCollection.WorkflowProfiles.First(p => p.Id == docProcess.IncludedWorkflowIds.First()) as Workflow;

                            var existTypes = targetWorkflow.DocumentTypesInFlow;
                            foreach (var type in storedWorkflow.DocumentTypesInFlow)
                            {
                                if (!existTypes.Any(p => p.Name.Equals(type.Name, StringComparison.InvariantCultureIgnoreCase)))
                                {
                                    throw new Exception("Missing document type in targetrule: " + type.Name);
                                }
                            }

                            var source = targetWorkflow.IndependantActivities.First(p => true) as ActivityContainerBase;
                            foreach (var act in targetWorkflow.IndependantActivities.Union(targetWorkflow.Activities.Where(p => p.ActivityType == CECommon.ActivityTypes.RouteToServer)))
                            {
                                if (act.Id == source.Id || targetWorkflow.HasEndPointActivity(source, act))
                                {
                                    if (act.ActivityType == CECommon.ActivityTypes.Routing)
                                    {
                                        throw new Exception("Only a single level of config inclusion is allowed. Included activities cannot contain another routing activity");
                                    }

                                    var newAct = ObjectCopier.Clone(act as ActivityContainerBase);
                                    // Remaps document type ids from the included workflow to the
                                    // batch's own types with the same name, ignoring case: a
                                    // target "Invoice" with id A becomes the batch's "invoice"
                                    // with id B. Ids without a matching name are kept as they are.
                                    for (int iType = 0; iType < newAct.AssignedDocumentTypeIds.Count; iType++)
                                    {
                                        var docTypeName = existTypes.First(p => p.Id == newAct.AssignedDocumentTypeIds[iType])?.Name;
                                        var matchingDoctype = docProcess.CurrentDocumentTypes.FirstOrDefault(p => p.Name.Equals(docTypeName, StringComparison.InvariantCultureIgnoreCase));
                                        if (matchingDoctype != null)
                                        {
                                            newAct.AssignedDocumentTypeIds[iType] = matchingDoctype.Id;
                                        }
                                    }

                                    storedWorkflow.Activities.Add(newAct);
                                }
                            }

                            docProcess.StoredSelectedWorkflow = storedWorkflow;
                        }

                        // The next activity to run comes from the database row, not from the
                        // serialized file.
                        docProcess.NextActivityId = batch.NextActivityId;

                        try
                        {
                            // For externally processed batches, OCR results are reloaded from
                            // their export files and then the training that matches the external
                            // activity type runs. Training failures are logged and do not stop the
                            // resume; an OCR load failure is logged and rethrown to the per-batch
                            // catch.
                            if (batch.ProcessState == ProcessStates.ExternalProcessed)
                            {
                                foreach (var doc in docProcess.AllDocumentsAllLevels)
                                {
                                    LoadOcrResults(doc);
                                }

                                try
                                {
                                    switch (batch.ActivityType)
                                    {
                                        case CECommon.ActivityTypes.TrainClassify:
                                            break;
                                        case CECommon.ActivityTypes.BlackWhitelisting:
                                            ExecuteBlackWhiteListing(docProcess);
                                            break;
                                        case CECommon.ActivityTypes.ValidationTraining:
                                        case CECommon.ActivityTypes.HandzoneTraining:
                                            ExecuteValidationTraining(docProcess);
                                            break;
                                        default:
                                            throw new Exception("Unhandled external activity type: " + batch.ActivityType.ToString());
                                    }
                                }
                                catch (Exception e)
                                {
                                    AddErrMessage("Training failed: " + e.Message, e, null, false);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            AddErrMessage("Error loading external recognition results", e, docProcess, false);
                            throw;
                        }

                        // The message is reloaded from disk as in rule matching; an unknown
                        // extension skips the batch after it was claimed.
                        if (!string.IsNullOrWhiteSpace(docProcess.CurrentMessagePath))
                        {
                            switch (Path.GetExtension(docProcess.CurrentMessagePath).ToLower())
                            {
                                case ".eml":
                                    docProcess.CurrentMessage = Aspose.Email.MailMessage.Load(docProcess.CurrentMessagePath, new Aspose.Email.EmlLoadOptions());
                                    break;
                                case ".msg":
                                    docProcess.CurrentMessage = Aspose.Email.MailMessage.Load(docProcess.CurrentMessagePath, new Aspose.Email.MsgLoadOptions());
                                    break;
                                default:
                                    continue;
                            }
                        }

                        try
                        {
                            // The second argument is true only for ExternalProcessed, and the
                            // third is true unless the state is ExternalProcessed or Reprocess.
                            // ImportPending gives (false, true), Reprocess (false, false) and
                            // ExternalProcessed (true, false). File-system and API batches share
                            // the file-system connector.
                            switch (account.AccountType)
                            {
                                case AccountTypes.FileSystem:
                                case AccountTypes.Api:
                                    FileSystemConnector fsc = new FileSystemConnector(this, false, progress, cts.Token);
                                    fsc.ParseMessageThreaded(docProcess, batch.ProcessState == ProcessStates.ExternalProcessed, batch.ProcessState != ProcessStates.ExternalProcessed && batch.ProcessState != ProcessStates.Reprocess, batch.ProcessState);
                                    break;
                                case AccountTypes.Pst:
                                    PstConnector pstc = new PstConnector(this, false, progress, cts.Token);
                                    pstc.ParseMessageThreaded(docProcess, batch.ProcessState == ProcessStates.ExternalProcessed, batch.ProcessState != ProcessStates.ExternalProcessed && batch.ProcessState != ProcessStates.Reprocess, batch.ProcessState);
                                    break;
                                case AccountTypes.Exchange:
                                    BaseMailConnector mailConnector = MailConnectorFactory.Create(account, this, false, progress, cts.Token);
                                    mailConnector.ParseMessageThreaded(docProcess, batch.ProcessState == ProcessStates.ExternalProcessed, batch.ProcessState != ProcessStates.ExternalProcessed && batch.ProcessState != ProcessStates.Reprocess, batch.ProcessState);
                                    break;
                                default:
                                    throw new Exception("Unhandled account type: " + account.AccountType.ToString());
                            }
                        }
                        catch (Exceptions.OutOfVolumeException)
                        {
                            throw;
                        }
                        catch (Exceptions.InvalidLicenseException)
                        {
                            throw;
                        }
                        catch (Exception e)
                        {
                            AddErrMessage("ERROR: " + e.Message + " : " + e.StackTrace, e, docProcess, false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Same per-batch failure handling as in rule matching: logged with a mail,
                    // flagged as a returned error, and closed with an Error step on a minimal
                    // CriticalError process when none was loaded.
                    AddErrMessage($"Error processing batch {batch.ProcessId} at path {processFile}. Please remove and reprocess. Message: {ex.Message}", ex, docProcess, true);
                    dataHandler.LogReturnedBatchError(BaseSettings.DataBaseSettings, batch.ProcessId, "Batch cannot be loaded: " + ex.Message);
                    if (docProcess == null)
                    {
                        docProcess = new BaseDocumentProcess() { EntityProcess = new CECommon.Structures.Process() { Id = batch.ProcessId, ProcessState = ProcessStates.CriticalError, Priority = batch.Priority }, Priority = batch.Priority };
                        docProcess.SetDatabase(BaseSettings.DataBaseSettings);
                    }
                    dataHandler.LogEndProcessStep(null, BaseSettings.DataBaseSettings, docProcess, ActivityStates.Error, ActivityStates.Error, ex.Message, false, false);
                }
            }
        }

        /// <summary>
        /// Only media that have no OCR results but name an export file are filled, so results
        /// already in memory are not replaced.
        /// </summary>
        private void LoadOcrResults(WorkflowDocument doc)
        {
            foreach (var med in doc.Media.Where(p => (p.OcrResults == null || !p.OcrResults.Any()) && !string.IsNullOrWhiteSpace(p.OcrResultsExportFile)))
            {
                med.OcrResults = Crypto.DeserializeOcrResults(med.OcrResultsExportFile);

            }
        }

        /// <summary>
        /// Resolves the document review profile for the batch's configuration and external
        /// activity. For each document with exactly one medium marked for classifier training,
        /// every document type whose name equals the last '&gt;' segment of a review field name
        /// (ignoring case and surrounding spaces) exports training text through an unlocked ONNX
        /// classifier locator. "Classes &gt; Invoice" matches type "invoice".
        /// </summary>
        internal void ExecuteClassifierTraining(BaseDocumentProcess docProcess)
        {
            var prof = ProfilesCollection.GetProfile(ProfilesCollection.DocReviewSettingsProfiles, docProcess.ConfigId, docProcess.ExternalActivitySettingsId) as CEActDocReview.Settings.DocReviewSettings;
            if (prof == null)
            {
                return;
            }

            foreach (var doc in docProcess.CurrentExportDocuments)
            {
                if (doc.Media.Count == 1 && doc.Media[0].IsMarkedforClassTrainer)
                {
                    var bExec = false;
                    foreach (var type in doc.DocumentTypes)
                    {
                        var field = prof.DocReviewFields.FirstOrDefault(p => p.Name.Split('>').Last().Trim().Equals(type.Name, StringComparison.OrdinalIgnoreCase));
                        if (field?.Locator is CEActExtraction.Settings.ExtractionTypes.OnnxClassifierLocator onnx && !field.IsLockTraining)
                        {
                            var exportTrainingFile = onnx.ExportTraining(doc, type.Name, progress, cts.Token, docProcess.ProcessId, docProcess);
                            progress?.Report(new ProgressMessage("Classifier training text exported: " + exportTrainingFile, docProcess.ProcessId));
                            bExec = true;
                        }
                    }
                    // The training mark is cleared only when at least one export ran, so a
                    // document without a matching unlocked field stays marked.
                    if (bExec)
                        doc.Media[0].IsMarkedforClassTrainer = false;
                }
            }
        }

        /// <summary>
        /// Copies every file of sourceDir into destinationDir, creating the destination when
        /// needed, and descends into subdirectories when recursive is true. FileInfo.CopyTo does
        /// not overwrite here, so an existing target file throws IOException.
        /// </summary>
        private void CopyDirectory(string sourceDir, string destinationDir, bool recursive)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDir);
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory not found: " + dir.FullName);
            }

            DirectoryInfo[] dirs = dir.GetDirectories();

            // If the destination directory doesn't exist, create it.
            Directory.CreateDirectory(destinationDir);

            // Get the files in the directory and copy them to the new location.
            foreach (FileInfo file in dir.GetFiles())
            {
                string targetFilePath = Path.Combine(destinationDir, file.Name);
                file.CopyTo(targetFilePath);
            }

            // If recursive is true, copy the subdirectories.
            if (recursive)
            {
                foreach (DirectoryInfo subDir in dirs)
                {
                    string newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                    CopyDirectory(subDir.FullName, newDestinationDir, true);
                }
            }
        }

        /// <summary>
        /// Field names come from the first export document: names starting with "WL_" feed
        /// whitelist files and names starting with "BL_" feed blacklist files. Each list is a
        /// "&lt;field&gt;.txt" file under the converted BWListsPath, read and written as
        /// ISO-8859-1. These queries are lazy and run again each time they are enumerated.
        /// </summary>
        private void ExecuteBlackWhiteListing(BaseDocumentProcess docProcess)
        {
            var whiteVals = docProcess.CurrentExportDocuments.First().ExtractionResults.Results.Where(p => p.ExtractionField.Name.StartsWith("WL_")).Select(p => p.ExtractionField.Name);
            var blackVals = docProcess.CurrentExportDocuments.First().ExtractionResults.Results.Where(p => p.ExtractionField.Name.StartsWith("BL_")).Select(p => p.ExtractionField.Name);
            var prof = ProfilesCollection.GetProfile(ProfilesCollection.ZoneSelectionSettingsProfiles, docProcess.ConfigId, docProcess.ExternalActivitySettingsId) as CEActZoneSelection.Settings.ZoneSelectionSettings;
            //White
            foreach (var fieldName in whiteVals)
            {
                List<string> importedWords = new List<string>();
                foreach (var doc in docProcess.CurrentExportDocuments)
                {
                    var resFields = doc.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(fieldName));
                    if (resFields != null)
                    {
                        // Whitelist words come from alternatives that have an OCR line and a
                        // non-blank value. Every character in Global.AnonIgnoreChars is removed
                        // and the result is lowercased, so "Ab-C" becomes "abc" when '-' is among
                        // those characters. Duplicates within the batch are dropped.
                        foreach (var alt in resFields.Alternatives.Where(p => p.Line != null && !string.IsNullOrWhiteSpace(p.Value)))
                        {
                            var val = string.Join("", alt.Value.Split(Global.AnonIgnoreChars)).ToLower();
                            if (!importedWords.Contains(val))
                            {
                                importedWords.Add(val);
                            }
                        }
                    }
                }
                var path = Path.Combine(pop.ConvertPath(prof.BWListsPath, docProcess), fieldName + ".txt");
                // A missing list file is reported and then created with only the imported words;
                // an existing file is merged after lowercasing its lines, and the Distinct call
                // removes duplicates.
                if (!File.Exists(path))
                {
                    progress.Report(new ProgressMessage("Whitelist file '" + path + "' no longer exists and cannot be updated", docProcess.ProcessId));
                    File.WriteAllLines(path, importedWords.Distinct().ToArray(), Encoding.GetEncoding("iso-8859-1"));
                }
                else
                {
                    var existWords = File.ReadAllLines(path, Encoding.GetEncoding("iso-8859-1")).Select(p => p.ToLower()).ToList();
                    existWords.AddRange(importedWords);
                    File.WriteAllLines(path, existWords.Distinct().ToArray(), Encoding.GetEncoding("iso-8859-1"));
                }

                // When the batch also has the paired blacklist field, for example "BL_Vendor" for
                // "WL_Vendor", the newly whitelisted words are removed from that blacklist file,
                // or an empty blacklist file is created when it is missing.
                if (blackVals.FirstOrDefault(p => p.Replace("BL_", "WL_").Equals(fieldName, StringComparison.InvariantCultureIgnoreCase)) != null)
                {
                    //Remove from blacklist if exist
                    path = Path.Combine(pop.ConvertPath(prof.BWListsPath, docProcess), fieldName.Replace("WL_", "BL_") + ".txt");
                    if (!File.Exists(path))
                    {
                        progress.Report(new ProgressMessage("Blacklist file '" + path + "' no longer exists and will be recreated", docProcess.ProcessId));
                        File.WriteAllLines(path, new string[0], Encoding.GetEncoding("iso-8859-1"));
                    }
                    else
                    {
                        var existWords = File.ReadAllLines(path, Encoding.GetEncoding("iso-8859-1")).Select(p => p.ToLower()).ToList();
                        foreach (var word in importedWords)
                        {
                            existWords.Remove(word);
                        }
                        File.WriteAllLines(path, existWords.Distinct().ToArray(), Encoding.GetEncoding("iso-8859-1"));
                    }
                }
            }

            //Black
            foreach (var fieldName in blackVals)
            {
                List<string> importedWords = new List<string>();
                foreach (var doc in docProcess.CurrentExportDocuments)
                {
                    var resFields = doc.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(fieldName));
                    if (resFields != null)
                    {
                        // Blacklist words come from alternatives without an OCR line, the reverse
                        // of the whitelist selection, and are normalised the same way.
                        foreach (var alt in resFields.Alternatives.Where(p => p.Line == null && !string.IsNullOrWhiteSpace(p.Value)))
                        {
                            var val = string.Join("", alt.Value
                                                             .Split(Global.AnonIgnoreChars))
                                                             .ToLower();
                            if (!importedWords.Contains(val))
                            {
                                importedWords.Add(val);
                            }
                        }
                    }
                }
                var path = Path.Combine(pop.ConvertPath(prof.BWListsPath, docProcess), fieldName + ".txt");

                if (!File.Exists(path))
                {
                    progress.Report(new ProgressMessage("Blacklist file '" + path + "' no longer exists and will be recreated", docProcess.ProcessId));
                    File.WriteAllLines(path, importedWords.Distinct().ToArray(), Encoding.GetEncoding("iso-8859-1"));
                }
                else
                {
                    var existWords = File.ReadAllLines(path, Encoding.GetEncoding("iso-8859-1")).Select(p => p.ToLower()).ToList();
                    existWords.AddRange(importedWords);
                    File.WriteAllLines(path, existWords.Distinct().ToArray(), Encoding.GetEncoding("iso-8859-1"));
                }

                // Mirror of the whitelist case: blacklisted words are removed from the paired
                // whitelist file, which is created empty when it is missing.
                if (whiteVals.FirstOrDefault(p => p.Replace("WL_", "BL_").Equals(fieldName, StringComparison.InvariantCultureIgnoreCase)) != null)
                {
                    //Remove from whitelist if exist
                    path = Path.Combine(pop.ConvertPath(prof.BWListsPath, docProcess), fieldName.Replace("BL_", "WL_") + ".txt");
                    if (!File.Exists(path))
                    {
                        progress.Report(new ProgressMessage("Whitelist file '" + path + "' no longer exists and will be recreated", docProcess.ProcessId));
                        File.WriteAllLines(path, new string[0], Encoding.GetEncoding("iso-8859-1"));
                    }
                    else
                    {
                        var existWords = File.ReadAllLines(path, Encoding.GetEncoding("iso-8859-1")).Select(p => p.ToLower()).ToList();
                        foreach (var word in importedWords)
                        {
                            existWords.Remove(word);
                        }
                        File.WriteAllLines(path, existWords.Distinct().ToArray(), Encoding.GetEncoding("iso-8859-1"));
                    }
                }
            }
        }

        /// <summary>
        /// Writes anchor training for trainable locators into each locator's OLE DB database. The
        /// batch is skipped when its prevention flag is set. One timestamp is taken for all rows
        /// written by this batch.
        /// </summary>
        private void ExecuteValidationTraining(BaseDocumentProcess docProcess)
        {
            if (docProcess.ValidationTrainingPrevention)
            {
                progress.Report(new ProgressMessage("This batch was closed by a user without ValTraining claim and will not be used for training", docProcess.ProcessId, ProgressTypes.Info));
                return;
            }

            DateTime date = DateTime.Now;

            List<CECommon.Interfaces.ITrainable> handledLocators = new List<CECommon.Interfaces.ITrainable>();
            foreach (var doc in docProcess.CurrentExportDocuments)
            {
                handledLocators.Clear();

                //Export locators
                foreach (var result in doc.ExtractionResults.Results)
                {
                    var locator = result.ExtractionField.Locator;
                    ITrainable loc = locator as ITrainable;
                    // A combo locator trains through its first item whose locator is trainable;
                    // each trainable locator is handled once per document.
                    if (locator is CEActExtraction.Settings.ExtractionTypes.ComboLocator combo)
                    {
                        loc = combo.ComboItems.FirstOrDefault(p => p.Locator is ITrainable)?.Locator as ITrainable;
                    }
                    if (loc != null && !handledLocators.Contains(loc))
                    {
                        handledLocators.Add(loc);
                    }
                }

                foreach (var loc in handledLocators.Where(p => p.TrainingActivated))
                {
                    //Locator related field
                    List<string> ignore = new List<string>();

                    // The template key is the value of the field named by the locator's
                    // FieldTemplateId; without that field, the training for this locator throws.
                    var templateIdField = doc.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(loc.FieldTemplateId, StringComparison.InvariantCultureIgnoreCase));
                    if (templateIdField == null)
                    {
                        throw new Exception($"Training for fields of locator '{(loc as ILocator).Name}' cannot be executed. Template Id field '{loc.FieldTemplateId}' does not exist in this document");
                    }

                    var path =
                        CEActRouting.Settings.ProjectsCollection.ParseRelativePath(
                            System.IO.Path.Combine("Training", (loc as ILocator).Id.ToString()),
                            (loc as ILocator).ProjectId
                        );

                    string connection = null;
                    // The database is "Training/<locator id>.mdb" under the locator's project. A
                    // 32-bit process (IntPtr.Size 4) uses the Jet 4.0 provider and a 64-bit
                    // process uses the ACE 12.0 provider.
                    if (IntPtr.Size == 4) //32bit
                    {
                        connection = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + path + ".mdb;Persist Security Info=True";
                    }
                    else //64bit
                    {
                        connection = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + path + ".mdb;Persist Security Info=True";
                    }
                    string selectCmdText = "SELECT Id FROM Templates WHERE TemplateString = @templateString";
                    using (OleDbConnection myConnection = new OleDbConnection(connection))
                    {
                        myConnection.Open();
                        //Pass template id to training database and process each extraction result related to locator
                        foreach (var field in doc.ExtractionResults.Results.Where(p => p.TrainingState == CECommon.Interfaces.TrainingStates.Original && p.Alternatives.FirstOrDefault()?.Line != null))
                        {
                            var aLoc = field.ExtractionField.Locator;
                            var locator = aLoc as ITrainable;

                            if (aLoc is CEActExtraction.Settings.ExtractionTypes.ComboLocator combo)
                            {
                                locator = combo.ComboItems.FirstOrDefault(p => p.Locator is ITrainable)?.Locator as ITrainable;
                            }

                            if (locator != null && locator == loc)
                            {
                                var lLeft = field.Alternatives.First().Line.Left;
                                var lTop = field.Alternatives.First().Line.Top;
                                var lWidth = field.Alternatives.First().Line.Width;
                                var lHeight = field.Alternatives.First().Line.Height;
                                // Stored page numbers are one-based, while OCR page indexes are
                                // zero-based.
                                var iPage = field.Alternatives.First().Line.PageIndex + 1;

                                int templateId = 0;
                                using (OleDbCommand myCommand = new OleDbCommand(selectCmdText, myConnection))
                                {
                                    myCommand.Parameters.AddWithValue("@templateString", templateIdField.Value ?? "");
                                    // ExecuteScalar returns null when no template row matches, and
                                    // Convert.ToInt32(null) gives 0, which triggers the insert.
                                    // "Select @@Identity" on the same connection then returns the
                                    // new row's id.
                                    templateId = Convert.ToInt32(myCommand.ExecuteScalar());
                                    if (templateId == 0)
                                    {
                                        // Insert line into Data file
                                        myCommand.CommandText = "INSERT INTO Templates (TemplateString) VALUES (@templateString)";
                                        myCommand.ExecuteNonQuery();
                                        myCommand.Parameters.Clear();

                                        // Retrieve the Id of the team that was just inserted and create new template in the selected collection.
                                        myCommand.CommandText = "Select @@Identity";
                                        templateId = (int)myCommand.ExecuteScalar();
                                    }
                                    myCommand.Parameters.Clear();

                                    OcrLine selectedZone = field.Alternatives.First().Line;
                                    OcrLine fieldLeft = null, fieldRight = null, fieldTop = null, fieldBottom = null, fieldTopLeft = null;
                                    // Searches the lines of the recognition engine's OCR result on
                                    // the field's page for anchor text around the selected zone.
                                    // Each anchor candidate is accepted only if FilterLettersOnly
                                    // leaves more than three letters.
                                    foreach (var aLine in field.Media[field.Alternatives.First().MediaIndex].OcrResults.First(p => p.ResultType == RecogResultTypes.Abbyy).Pages[selectedZone.PageIndex].Lines)
                                    {
                                        // The line holding a word at exactly the zone's top-left
                                        // corner is the field's own line: its words left of the
                                        // zone form the left anchor and its words right of the
                                        // zone's right edge form the right anchor.
                                        if (aLine.Words.Any(p => p.Top == selectedZone.Top && p.Left == selectedZone.Left))
                                        {
                                            var newLine = new OcrLine();

                                            //Cut rounding issues with words on left that lead to different line assignments in horizontal merging
                                            foreach (var word in aLine.Words)
                                            {
                                                if (word.Left < selectedZone.Left)
                                                {
                                                    newLine.Words.Add(word);
                                                }
                                            }
                                            if (FilterLettersOnly(newLine.Text, ignore) != null)
                                            {
                                                fieldLeft = newLine;
                                            }

                                            newLine = new OcrLine();
                                            foreach (var word in aLine.Words)
                                            {
                                                if (word.Left > selectedZone.Right)
                                                {
                                                    newLine.Words.Add(word);
                                                }
                                            }

                                            if (FilterLettersOnly(newLine.Text, ignore) != null)
                                            {
                                                fieldRight = newLine;
                                            }

                                            continue;
                                        }

                                        // Lines that overlap the zone vertically compete for left
                                        // and right anchor. A line wholly to the left replaces the
                                        // left anchor when its right edge lies further right, and
                                        // a line wholly to the right replaces the right anchor
                                        // when its left edge is less than that anchor's right
                                        // edge.
                                        if (selectedZone.Top < aLine.Bottom && selectedZone.Bottom > aLine.Top)
                                        {
                                            if (selectedZone.Left > aLine.Right && (fieldLeft == null || aLine.Right > fieldLeft.Right))
                                            {
                                                if (FilterLettersOnly(aLine.Text, ignore) != null)
                                                {
                                                    fieldLeft = aLine;
                                                }
                                            }
                                            if (selectedZone.Right < aLine.Left && (fieldRight == null || aLine.Left < fieldRight.Right))
                                            {
                                                if (FilterLettersOnly(aLine.Text, ignore) != null)
                                                {
                                                    fieldRight = aLine;
                                                }
                                            }
                                        }

                                        if (selectedZone.Left < aLine.Right && selectedZone.Right > aLine.Left)
                                        {
                                            // For a line above the zone, only words whose right
                                            // edge lies within 0.15 of the zone's right edge are
                                            // kept. A later line replaces the top anchor when its
                                            // top is lower.
                                            if (selectedZone.Top > aLine.Top && (fieldTop == null || aLine.Top > fieldTop.Top))
                                            {
                                                var newLine = new OcrLine();
                                                //Cut rounding issues with words on right that lead to different line assignments in horizontal merging
                                                foreach (var word in aLine.Words)
                                                {
                                                    if (word.Left + word.Width > selectedZone.Right - 0.15 && word.Left + word.Width < selectedZone.Right + 0.15)
                                                    {
                                                        newLine.Words.Add(word);
                                                    }
                                                }

                                                var valCenter = (selectedZone.Left + selectedZone.Right) / 2;
                                                var centeredWord = newLine.Words.FirstOrDefault(p => p.Left < valCenter && p.Right > valCenter);
                                                // Keeps only the run of words around the word that
                                                // spans the zone's horizontal centre. A gap wider
                                                // than 0.8 times the line height cuts off everything
                                                // on the far side: with height 10, a 12-unit gap
                                                // left of the centre word drops that gap's left word
                                                // and every word to its left.
                                                if (centeredWord != null)
                                                {
                                                    var removeWords = new List<OcrWord>();
                                                    for (int j = 0; j < newLine.Words.Count - 1; j++)
                                                    {
                                                        if (newLine.Words[j].Left < centeredWord.Left && newLine.Words[j + 1].Left - newLine.Words[j].Right > newLine.Height * 0.8)
                                                        {
                                                            removeWords.Add(newLine.Words[j]);
                                                        }

                                                        if (newLine.Words[j].Left > centeredWord.Left && newLine.Words[j].Left - newLine.Words[j - 1].Right > newLine.Height * 0.8)
                                                        {
                                                            removeWords.Add(newLine.Words[j]);
                                                        }
                                                    }

                                                    foreach (var wtr in removeWords)
                                                    {
                                                        if (wtr.Left < centeredWord.Left)
                                                        {
                                                            newLine.Words.RemoveAll(p => p.Left <= wtr.Left);
                                                        }

                                                        if (wtr.Left > centeredWord.Left)
                                                        {
                                                            newLine.Words.RemoveAll(p => p.Left >= wtr.Left);
                                                        }
                                                    }
                                                }

                                                if (FilterLettersOnly(newLine.Text, ignore) != null)
                                                {
                                                    fieldTop = newLine;
                                                }
                                            }

                                            // A line below the zone keeps right-edge-aligned words
                                            // in the same way and replaces the bottom anchor when
                                            // its bottom is above the current anchor's top.
                                            if (selectedZone.Bottom < aLine.Top && (fieldBottom == null || aLine.Bottom < fieldBottom.Top))
                                            {
                                                var newLine = new OcrLine();
                                                //Cut rounding issues with words on right that lead to different line assignments in horizontal merging
                                                foreach (var word in aLine.Words)
                                                {
                                                    if (word.Left + word.Width > selectedZone.Right - 0.15 && word.Left + word.Width < selectedZone.Right + 0.15)
                                                    {
                                                        newLine.Words.Add(word);
                                                    }
                                                }


                                                if (FilterLettersOnly(newLine.Text, ignore) != null)
                                                {
                                                    fieldBottom = newLine;
                                                }
                                            }
                                        }

                                        // Check Anchor Left + Top
                                        if (selectedZone.Left > aLine.Right && selectedZone.Top > aLine.Bottom)
                                        {
                                            var newLine = new OcrLine();
                                            //Cut rounding issues with words on right that lead to different line assignments in horizontal merging
                                            foreach (var word in aLine.Words)
                                            {
                                                if (word.Left + word.Width > selectedZone.Right - 0.15 && word.Left + word.Width < selectedZone.Right + 0.15)
                                                {
                                                    newLine.Words.Add(word);
                                                }
                                            }

                                            if (FilterLettersOnly(newLine.Text, ignore) != null)
                                            {
                                                fieldTopLeft = newLine;
                                            }
                                        }
                                    }

                                    Guid extractionFieldLocatorId = new Guid();
                                    string extractionFieldLocatorFieldName = "";
                                    // A combo field is stored under its trainable item's locator
                                    // field id, or Guid.Empty when there is none. Other fields use
                                    // the alternative's TrainingInitialFieldId when set, or else
                                    // the locator field's id.
                                    if (aLoc is CEActExtraction.Settings.ExtractionTypes.ComboLocator combo2)
                                    {
                                        extractionFieldLocatorId = combo2.ComboItems.FirstOrDefault(p => p.Locator is ITrainable)?.LocatorFieldId ?? new Guid();
                                        extractionFieldLocatorFieldName = combo2.ComboItems.FirstOrDefault(p => p.Locator is ITrainable)?.LocatorField.Name;
                                    }
                                    else
                                    {
                                        extractionFieldLocatorId = field.Alternatives.First().TrainingInitialFieldId ?? field.ExtractionField.LocatorField.Id;
                                        extractionFieldLocatorFieldName = field.ExtractionField.LocatorField.Name;
                                    }


                                    myCommand.CommandText = $"SELECT ChangedCntr FROM Fields WHERE TemplateId = {templateId} AND fieldId = '{extractionFieldLocatorId}'";
                                    using (OleDbDataReader reader = myCommand.ExecuteReader())
                                    {
                                        if (reader.HasRows)
                                        {

                                            if (reader.Read())
                                            {
                                                int iMinChgCntr = 1;
                                                if (loc is CEActExtraction.Settings.ExtractionTypes.InvoiceLocator invLoc)
                                                {
                                                    iMinChgCntr = invLoc.MinChangedCounter;
                                                }

                                                // ChangedCntr gates overwriting: the minimum is 1,
                                                // or an invoice locator's MinChangedCounter. With
                                                // the minimum 1, a row at 0 is only set to 1 on the
                                                // first correction, and the next correction
                                                // overwrites the anchors and resets the counter to
                                                // 0.
                                                if (reader.GetInt32(0) >= iMinChgCntr)
                                                {
                                                    // Update training data
                                                    using (OleDbCommand updCmd = new OleDbCommand(
                                                        $"UPDATE Fields SET AnchorLeft=@anchorLeft, AnchorTop=@anchorTop, AnchorRight=@anchorRight, AnchorBottom=@anchorBottom, AnchorTopLeft=@anchorTopLeft, " +
                                                        $"AnchorLeftDistance=@anchorLeftDistance, AnchorTopDistance=@anchorTopDistance, AnchorRightDistance=@anchorRightDistance, AnchorBottomDistance=@anchorBottomDistance, AnchorTopLeftDistanceX=@anchorTopLeftDistanceX, AnchorTopLeftDistanceY=@anchorTopLeftDistanceY, " +
                                                        $"[Left]=@left, [Top]=@top, [Width]=@width, [Height]=@height, Page={iPage}, DateCreated='{date}', ChangedCntr=0 " +
                                                        $"WHERE TemplateId = {templateId} AND fieldId = '{extractionFieldLocatorId}'", myConnection))
                                                    {
                                                        // Distances are taken from the field's first
                                                        // alternative line: left and top are the field
                                                        // position minus the anchor's left and top, right
                                                        // and bottom are the anchor's right and bottom minus
                                                        // the field's left and top. A field at Left 5.0 with
                                                        // a left anchor at 1.2 stores 3.8. A missing anchor
                                                        // stores "" and 0.
                                                        updCmd.Parameters.AddRange(new OleDbParameter[]
                                                        {
                                                        new OleDbParameter("@anchorLeft", FilterLettersOnly(fieldLeft?.Text, ignore)),
                                                        new OleDbParameter("@anchorTop", FilterLettersOnly(fieldTop?.Text, ignore)),
                                                        new OleDbParameter("@anchorRight", FilterLettersOnly(fieldRight?.Text, ignore)),
                                                        new OleDbParameter("@anchorBottom", FilterLettersOnly(fieldBottom?.Text, ignore)),
                                                        new OleDbParameter("@anchorTopLeft", FilterLettersOnly(fieldTopLeft?.Text, ignore)),
                                                        new OleDbParameter("@anchorLeftDistance", fieldLeft!=null?field.Alternatives[0].Line.Left-fieldLeft.Left:0),
                                                        new OleDbParameter("@anchorTopDistance", fieldTop!=null?field.Alternatives[0].Line.Top-fieldTop.Top:0),

                                                        new OleDbParameter("@anchorRightDistance", fieldRight!=null?-field.Alternatives[0].Line.Left+fieldRight.Right:0),
                                                        new OleDbParameter("@anchorBottomDistance", fieldBottom!=null?-field.Alternatives[0].Line.Top+fieldBottom.Bottom:0),
                                                        new OleDbParameter("@anchorTopLeftDistanceX", fieldTopLeft!=null?field.Alternatives[0].Line.Left-fieldTopLeft.Left:0),
                                                        new OleDbParameter("@anchorTopLeftDistanceY", fieldTopLeft!=null?field.Alternatives[0].Line.Top-fieldTopLeft.Top:0),

                                                        new OleDbParameter("@left", lLeft),
                                                        new OleDbParameter("@top", lTop),
                                                        new OleDbParameter("@width", lWidth),
                                                        new OleDbParameter("@height", lHeight),
                                                        });
                                                        updCmd.ExecuteNonQuery();
                                                    }

                                                }
                                                else
                                                {
                                                    using (OleDbCommand updCmd = new OleDbCommand($"UPDATE Fields SET ChangedCntr=1 WHERE TemplateId = {templateId} AND fieldId = '{extractionFieldLocatorId}'", myConnection))
                                                    {
                                                        updCmd.ExecuteNonQuery();
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            //Insert template field data
                                            using (OleDbCommand insCmd = new OleDbCommand(
                                                $"INSERT INTO Fields (TemplateId, FieldId, FieldName, AnchorLeft, AnchorTop, AnchorRight, AnchorBottom, AnchorTopLeft, AnchorLeftDistance, AnchorTopDistance, AnchorRightDistance, AnchorBottomDistance, AnchorTopLeftDistanceX, AnchorTopLeftDistanceY, [Left], [Top], [Width], [Height], Page, DateCreated, ChangedCntr) " +
                                                $"VALUES ({templateId}, '{extractionFieldLocatorId}', @fieldName, @anchorLeft, @anchorTop, @anchorRight, @AnchorBottom, @AnchorTopLeft, @anchorLeftDistance, @anchorTopDistance, @anchorRightDistance, @anchorBottomDistance, @anchorTopLeftDistanceX, @anchorTopLeftDistanceY, @left, @top, @width, @height, {iPage}, '{date}', 0)", myConnection))
                                            {
                                                // A field not yet trained for this template gets a
                                                // full new row with counter 0.
                                                insCmd.Parameters.AddRange(new OleDbParameter[]
                                                {
                                                        new OleDbParameter("@fieldName", extractionFieldLocatorFieldName ?? ""),
                                                        new OleDbParameter("@anchorLeft", FilterLettersOnly(fieldLeft?.Text, ignore)),
                                                        new OleDbParameter("@anchorTop", FilterLettersOnly(fieldTop?.Text, ignore)),
                                                        new OleDbParameter("@anchorRight", FilterLettersOnly(fieldRight?.Text, ignore)),
                                                        new OleDbParameter("@anchorBottom", FilterLettersOnly(fieldBottom?.Text, ignore)),
                                                        new OleDbParameter("@anchorTopLeft", FilterLettersOnly(fieldTopLeft?.Text, ignore)),
                                                        new OleDbParameter("@anchorLeftDistance", fieldLeft!=null?field.Alternatives[0].Line.Left-fieldLeft.Left:0),
                                                        new OleDbParameter("@anchorTopDistance", fieldTop!=null?field.Alternatives[0].Line.Top-fieldTop.Top:0),

                                                        new OleDbParameter("@anchorRightDistance", fieldRight!=null?-field.Alternatives[0].Line.Left+fieldRight.Right:0),
                                                        new OleDbParameter("@anchorBottomDistance", fieldBottom!=null?-field.Alternatives[0].Line.Top+fieldBottom.Bottom:0),
                                                        new OleDbParameter("@anchorTopLeftDistanceX", fieldTopLeft!=null?field.Alternatives[0].Line.Left-fieldTopLeft.Left:0),
                                                        new OleDbParameter("@anchorTopLeftDistanceY", fieldTopLeft!=null?field.Alternatives[0].Line.Top-fieldTopLeft.Top:0),

                                                        new OleDbParameter("@left", lLeft),
                                                        new OleDbParameter("@top", lTop),
                                                        new OleDbParameter("@width", lWidth),
                                                        new OleDbParameter("@height", lHeight),
                                                });
                                                insCmd.ExecuteNonQuery();
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        //Mark fields without any changes to the template as read
                        var unchangedFields = new List<CECommon.Interfaces.IExtractionResult>();
                        // Fields the user marked as prevent-extraction or as template are
                        // collected per locator; they change stored rows without position data.
                        foreach (var field in doc.ExtractionResults.Results.Where(p => p.TrainingState == CECommon.Interfaces.TrainingStates.PreventExtraction || p.TrainingState == CECommon.Interfaces.TrainingStates.Template))
                        {
                            var locator = field.ExtractionField.Locator as ITrainable;

                            if (field.ExtractionField.Locator is CEActExtraction.Settings.ExtractionTypes.ComboLocator combo)
                            {
                                locator = combo.ComboItems.FirstOrDefault(p => p.Locator is ITrainable)?.Locator as ITrainable;
                            }

                            if (locator != null && locator == loc)
                            {
                                unchangedFields.Add(field);
                            }
                        }
                        if (unchangedFields.Any())
                        {
                            int templateId = 0;
                            using (OleDbCommand myCommand = new OleDbCommand("SELECT Id FROM Templates WHERE TemplateString = @templateString", myConnection))
                            {
                                myCommand.Parameters.AddWithValue("@templateString", templateIdField.Value ?? "");
                                templateId = Convert.ToInt32(myCommand.ExecuteScalar());
                                // Same get-or-create of the template row as above, keyed by the
                                // template id field's value or "" when it is null.
                                if (templateId == 0)
                                {
                                    // Insert line into Data file
                                    myCommand.CommandText = "INSERT INTO Templates (TemplateString) VALUES (@templateString)";
                                    myCommand.ExecuteNonQuery();
                                    myCommand.Parameters.Clear();

                                    // Retrieve the Id of the team that was just inserted and create new template in the selected collection.
                                    myCommand.CommandText = "Select @@Identity";
                                    templateId = (int)myCommand.ExecuteScalar();
                                }

                                if (templateId != 0)
                                {
                                    foreach (var field in unchangedFields)
                                    {
                                        Guid extractionFieldLocatorId = new Guid();
                                        string extractionFieldLocatorFieldName = "";
                                        if (field.ExtractionField.Locator is CEActExtraction.Settings.ExtractionTypes.ComboLocator combo)
                                        {
                                            extractionFieldLocatorId = combo.ComboItems.FirstOrDefault(p => p.Locator is ITrainable)?.LocatorFieldId ?? new Guid();
                                            extractionFieldLocatorFieldName = combo.ComboItems.FirstOrDefault(p => p.Locator is ITrainable)?.LocatorField.Name;
                                        }
                                        else
                                        {
                                            extractionFieldLocatorId = field.Alternatives.First().TrainingInitialFieldId ?? field.ExtractionField.LocatorField.Id;
                                            extractionFieldLocatorFieldName = field.ExtractionField.LocatorField.Name;
                                        }

                                        //Remove or update entry and set prevent extraction
                                        switch (field.TrainingState)
                                        {
                                            // PreventExtraction deletes the stored row for this
                                            // field and template.
                                            case CECommon.Interfaces.TrainingStates.PreventExtraction:
                                                using (OleDbCommand selCmd = new OleDbCommand($"DELETE FROM FIELDS WHERE TemplateId = {templateId} AND fieldId = '{extractionFieldLocatorId}'", myConnection))
                                                {
                                                    selCmd.ExecuteNonQuery();
                                                }
                                                break;
                                            // Template state stores PreventExtractionString as the
                                            // left anchor with every distance and position at
                                            // zero, inserting the row when none exists and
                                            // overwriting it otherwise.
                                            case CECommon.Interfaces.TrainingStates.Template:
                                                //Check first for updated entry
                                                myCommand.Parameters.Clear();
                                                myCommand.CommandText = $"SELECT fieldId FROM Fields WHERE TemplateId = {templateId} AND fieldId = '{extractionFieldLocatorId}'";
                                                if (myCommand.ExecuteScalar() == null)
                                                {
                                                    myCommand.CommandText = $"INSERT INTO Fields (TemplateId, FieldId, FieldName, AnchorLeft, DateCreated, ChangedCntr) VALUES ({templateId}, '{extractionFieldLocatorId}', @fieldName, '{CEActExtraction.Settings.ExtractionResult.PreventExtractionString}', '{date}', 0)";
                                                    myCommand.Parameters.AddWithValue("@fieldName", extractionFieldLocatorFieldName ?? "");
                                                    myCommand.ExecuteNonQuery();
                                                }
                                                else
                                                {
                                                    myCommand.CommandText = $"UPDATE Fields SET AnchorLeft = '{CEActExtraction.Settings.ExtractionResult.PreventExtractionString}', AnchorTop = '', AnchorRight = '', AnchorBottom = '', AnchorTopLeft = '', " +
                                                        $"AnchorLeftDistance=0, AnchorTopDistance=0, AnchorRightDistance=0, AnchorBottomDistance=0, AnchorTopLeftDistanceX=0, AnchorTopLeftDistanceY=0, " +
                                                        $"[Left]=0, [Top]=0, [Width]=0, [Height]=0, Page=0, DateCreated='{date}', ChangedCntr=0 " +
                                                        $"WHERE TemplateId = {templateId} AND fieldId = '{extractionFieldLocatorId}'";
                                                    myCommand.ExecuteNonQuery();
                                                }
                                                break;
                                            default:
                                                throw new Exception("Unhandled training state: " + field.TrainingState.ToString());
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reduces anchor text to lowercase letters a–z and returns null when four or fewer remain,
        /// which marks the text as unusable. Null input returns "". Text starting with an entry of
        /// ignores is returned unchanged; the callers pass an empty list.
        /// </summary>
        private string FilterLettersOnly(string val, List<string> ignores)
        {
            if (val == null)
            {
                return "";
            }

            if (ignores.Any(p => val.StartsWith(p)))
            {
                return val;
            }

            // With a '%' present, '%', '1' and '9' survive as well; when a '1' or '9' survived and
            // '%' is not first, the digits are dropped and the character before '%' is put back in
            // front of it. "Rate 19%" becomes "rate19%" and then "rate9%", while "Tax" gives "tax"
            // of length 3, so null.
            var allowedChars = val.Contains("%") ? "abcdefghijklmnopqrstuvwxyz%19" : "abcdefghijklmnopqrstuvwxyz";
            var newString = new string(val.ToLower().Where(c => allowedChars.Contains(c)).ToArray());

            //Handle special characters like 5% instead of 5%
            var idx = newString.IndexOf("%");
            if (idx > 0)
            {
                if (newString.Contains("1") || newString.Contains("9"))
                {
                    var specialChar = newString[idx - 1];
                    allowedChars = "abcdefghijklmnopqrstuvwxyz%";
                    newString = new string(newString.ToLower().Where(c => allowedChars.Contains(c)).ToArray());
                    newString = newString.Replace("%", specialChar + "%");
                }
            }

            if (newString.Length > 3)
            {
                return newString;
            }

            return null;
        }

        /// <summary>
        /// Loads the license and throws OutOfVolumeException when the document volume is exhausted
        /// and the counter call with 0 returns false. When warnings are enabled, it mails when a
        /// volume is low. OutOfVolume, InvalidLicense and RestartRequired propagate; any other
        /// error is logged and swallowed, so polling continues.
        /// </summary>
        private void ValidateLicense()
        {
            try
            {
                AddMessage("Validating license", 0);
                baseSettings.LicenseSettings.LoadLicense();
                if (LicenseSettings.License.DocTotalVolumeAvailable <= 0 && !BaseSettings.LicenseSettings.IncrementDocVolumeCounter(0, null))
                {
                    throw new Exceptions.OutOfVolumeException();
                }

                if (baseSettings.LicenseSettings.SendEmailOnRemainingVolumePercentage)
                {
                    double warnPerc = 0;

                    if (LicenseSettings.License.DocTotalVolumeYearly > 0 && !LicenseSettings.License.DocUnlimited && BaseSettings.LicenseSettings.WarningRemainingVolumePercentage > 0)
                    {
                        // The yearly warning needs both conditions: the percentage left is at or
                        // below the threshold, and threshold% of the yearly total covers the
                        // yearly plus one-time remainder. For total 10000, yearly left 800,
                        // one-time 100 and threshold 10: 8 ≤ 10 and 1000 ≥ 900 send a mail; with
                        // 300 one-time left, 1000 < 1100 and no mail is sent.
                        warnPerc = (double)LicenseSettings.License.DocTotalVolumeAvailableYearly * 100 / LicenseSettings.License.DocTotalVolumeYearly;
                        try
                        {
                            if (warnPerc <= BaseSettings.LicenseSettings.WarningRemainingVolumePercentage && BaseSettings.LicenseSettings.WarningRemainingVolumePercentage / 100d * LicenseSettings.License.DocTotalVolumeYearly >= LicenseSettings.License.DocTotalVolumeAvailableYearly + LicenseSettings.License.DocTotalVolumeAvailableOneTime)
                            {
                                AddMessage("Document license count below minimum percentage (" + ((int)warnPerc).ToString() + "%). Sending warning mail.", 0);
                                SendLicenseWarningMail(LicenseSettings.License);
                            }
                        }
                        catch (Exception e)
                        {
                            AddMessage("Error checking remaining document license volume warning: " + e.Message, 0);
                        }
                    }

                    if (LicenseSettings.License.ProcessTotalVolumeYearly > 0 && !LicenseSettings.License.ProcessUnlimited && BaseSettings.LicenseSettings.WarningRemainingVolumePercentage > 0)
                    {
                        warnPerc = (double)LicenseSettings.License.ProcessTotalVolumeAvailableYearly * 100 / LicenseSettings.License.ProcessTotalVolumeYearly;
                        try
                        {
                            if (warnPerc <= BaseSettings.LicenseSettings.WarningRemainingVolumePercentage && BaseSettings.LicenseSettings.WarningRemainingVolumePercentage / 100d * LicenseSettings.License.ProcessTotalVolumeYearly >= LicenseSettings.License.ProcessTotalVolumeAvailableYearly + LicenseSettings.License.ProcessTotalVolumeAvailableOneTime)
                            {
                                AddMessage("Process license count below minimum percentage (" + ((int)warnPerc).ToString() + "%). Sending warning mail.", 0);
                                SendLicenseWarningMail(LicenseSettings.License);
                            }
                        }
                        catch (Exception e)
                        {
                            AddMessage("Error checking remaining process license volume warning: " + e.Message, 0);
                        }
                    }

                    // One-time volumes warn on an absolute count: the remainder must be positive
                    // and at or below the configured minimum. SendLicenseWarningMail itself
                    // suppresses a repeat within two days.
                    if (LicenseSettings.License.DocTotalVolumeOneTime > 0 && !LicenseSettings.License.DocUnlimited && BaseSettings.LicenseSettings.DocWarningRemainingVolumeOneTime > 0 && LicenseSettings.License.DocTotalVolumeAvailableOneTime > 0 && LicenseSettings.License.DocTotalVolumeAvailableOneTime <= BaseSettings.LicenseSettings.DocWarningRemainingVolumeOneTime)
                    {
                        AddMessage("Document Onetime license count below minimum amount (" + LicenseSettings.License.DocTotalVolumeAvailableOneTime.ToString() + "). Sending warning mail.", 0);
                        SendLicenseWarningMail(LicenseSettings.License);
                    }

                    if (LicenseSettings.License.ProcessTotalVolumeOneTime > 0 && !LicenseSettings.License.DocUnlimited && BaseSettings.LicenseSettings.ProcessWarningRemainingVolumeOneTime > 0 && LicenseSettings.License.ProcessTotalVolumeAvailableOneTime > 0 && LicenseSettings.License.ProcessTotalVolumeAvailableOneTime <= BaseSettings.LicenseSettings.ProcessWarningRemainingVolumeOneTime)
                    {
                        AddMessage("Process Onetime license count below minimum amount (" + LicenseSettings.License.ProcessTotalVolumeAvailableOneTime.ToString() + "). Sending warning mail.", 0);
                        SendLicenseWarningMail(LicenseSettings.License);
                    }

                }

                try
                {
                    // The engine license is checked only when the engine folder exists; a failure
                    // here is logged and rethrown, and the outer generic catch logs it again and
                    // swallows it.
                    if (BaseSettings.LicenseSettings.SendEmailOnRemainingVolumePercentage && !string.IsNullOrWhiteSpace(BaseSettings.AbbyyFolder) && Directory.Exists(BaseSettings.AbbyyFolder))
                    {
                        double warnPerc = 0;
                        warnPerc = CEActRecognition.Engines.AbbyyEngine.GetLicensePercRemaining();
                        if (warnPerc <= BaseSettings.LicenseSettings.WarningRemainingVolumePercentage)
                        {
                            AddMessage("Advanced license count below minimum percentage (" + ((int)warnPerc).ToString() + "%). Sending warning mail.", 0);
                            SendLicenseWarningMail(LicenseSettings.License);
                        }
                    }

                    AddMessage("License successfully validated", 0);
                }
                catch (Exception ex)
                {
                    AddErrMessage("Error checking Advanced recognition license: " + ex.Message, ex, null, false);
                    throw;
                }
            }
            catch (CEImport.Exceptions.OutOfVolumeException)
            {
                throw;
            }
            catch (Exceptions.InvalidLicenseException e)
            {
                throw e;
            }
            catch (CECommon.Exceptions.RestartRequiredException)
            {
                throw;
            }
            catch (Exception ex)
            {
                AddErrMessage("Error validating license: " + ex.Message + " : " + ex.StackTrace, ex, null, false);
            }
        }

        /// <summary>
        /// Collects, depth first, the leaf results whose weight is Note; a Note with children only
        /// adds its descendants. A Note root with one Note leaf child returns just the child.
        /// </summary>
        private List<ValidateResult> GetBottomMessages(ValidateResult res)
        {
            List<ValidateResult> msgRes = new List<ValidateResult>();

            if (!res.Results.Any() && res.Weight == ValidateResult.Weights.Note)
            {
                msgRes.Add(res);
            }

            foreach (ValidateResult valRes in res.Results)
            {
                msgRes.AddRange(GetBottomMessages(valRes));
            }

            return msgRes;
        }

        public CECommon.Structures.Services ActiveServiceSettings { get; set; }

        /// <summary>
        /// Validates the account and reduces every result tree to its Note leaves. Any leaf makes
        /// the account invalid: the full tree is logged, a final message is sent as a mail and
        /// false is returned, which leads PollingLoop to cancel the service.
        /// </summary>
        protected bool ValidateAccount(CEImport.Settings.BaseAccountSettings account)
        {
            //Validate account
            var valRes = account.Validate(new List<Guid>());
            List<ValidateResult> validationResults = new List<ValidateResult>();

            foreach (var val in valRes)
            {
                validationResults.AddRange(GetBottomMessages(val));
            }

            if (validationResults.Count() > 0)
            {
                AddErrMessage(string.Format("Account '{0}' is not valid:", account.Name), new Exception(), null, false);
                PrintValidateResults(validationResults, 0);
                AddErrMessage(string.Format("\t{0}", "This account contains errors and will not be processed"), new Exception("This account contains errors and will not be processed<br /><br />"), null, true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Validates the whole configuration using only the top-level Note results. Any error other
        /// than a database preview failure requires a restart. When only preview failures are
        /// found, the affected workflows are marked unprocessable and Ok is returned. Every Ok path
        /// resets the registry failure counter.
        /// </summary>
        protected ValidationResult ValidateConfiguration()
        {
            UnprocessableWorkflowIds.Clear();
            //Validate account
            var valRes = baseSettings.Validate(cts.Token);
            var valResBottom = valRes.Where(p => p.Weight == ValidateResult.Weights.Note).ToList();

            if (valResBottom.Any())
            {
                if (valResBottom.Any(p => !p.ErrString.StartsWith("Error loading database preview")))
                {
                    AddErrMessage(string.Format("Configuration is not valid"), new Exception(), null, false);
                    PrintValidateResults(valResBottom, 0);
                    // The restart mail goes out only on attempts 1, 2, 4, 8, 16, 32 and 60 or on a
                    // positive multiple of 60: attempt 4 mails and attempt 5 does not.
                    var cntDb = CheckDBFailures();
                    var sendMail = new int[] { 1, 2, 4, 8, 16, 32, 60 }.Contains(cntDb) || (cntDb % 60 == 0 && cntDb / 60 > 0);
                    AddErrMessage(string.Format("\t{0}", "This configuration contains errors and will not be processed. Service will attempt to restart itself (Attempt #" + cntDb + "!"), new Exception($"This configuration contains errors and will not be processed. Service will attempt to restart itself (Attempt #{cntDb})!<br /><br />"), null, sendMail);
                    return ValidationResult.ErrorRestartRequired;
                }
                else
                {
                    AddErrMessage(string.Format("Configuration is not valid"), new Exception(), null, false);
                    PrintValidateResults(valResBottom, 0);
                    //Process validation result
                    foreach (var err in valResBottom.Where(p => p.ErrString.Contains("Error loading database preview")))
                    {
                        AddErrMessage(string.Format($"Error {err.ObjectTypeString} '{err.ObjectName}': {err.ErrString}"), new Exception(), null, false);
                        switch (err.ObjectType)
                        {
                            // A preview error on an extraction locator marks every workflow that
                            // references an extraction profile containing a field with that
                            // locator id.
                            case CECommon.Interfaces.ValidateResult.ObjectTypes.Extraction:
                                foreach (var eSet in ProfilesCollection.ExtractionSettingsProfiles)
                                {
                                    if (((CEActExtraction.Settings.ExtractionSettings)eSet).ExtractionFields.Any(p => p.LocatorId == err.ObjectId))
                                    {
                                        ProfilesCollection.WorkflowProfiles.Where(p => ((Workflow)p).HasProfileId(eSet.Id)).ToList().ForEach(r => UnprocessableWorkflowIds.Add(r.Id));
                                    }
                                }
                                break;
                            case CECommon.Interfaces.ValidateResult.ObjectTypes.Validation:
                                foreach (CEActValidation.Settings.ValidationSettings vSet in ProfilesCollection.ValidationSettingsProfiles)
                                {
                                    // Conditional validation profiles are checked through their
                                    // mapped sub-profiles, but a match marks the workflows that
                                    // reference the conditional parent profile; the rest of that
                                    // profile is then skipped by "continue".
                                    if (vSet.ProfileType == CEActValidation.Settings.ValidationProfileTypes.Conditional)
                                    {
                                        foreach (var prof in vSet.ProfileMappings)
                                        {
                                            if (prof.Profile != null)
                                            {
                                                if (((CEActValidation.Settings.ValidationSettings)prof.Profile).BatchValFields.Any(p => p.ValidationRuleId == err.ObjectId || p.ValidationRuleId2 == err.ObjectId))
                                                {
                                                    ProfilesCollection.WorkflowProfiles.Where(p => ((Workflow)p).HasProfileId(vSet.Id)).ToList().ForEach(r => UnprocessableWorkflowIds.Add(r.Id));
                                                }

                                                if (((CEActValidation.Settings.ValidationSettings)prof.Profile).DocumentValFields.Any(p => p.ValidationRuleId == err.ObjectId || p.ValidationRuleId2 == err.ObjectId))
                                                {
                                                    ProfilesCollection.WorkflowProfiles.Where(p => ((Workflow)p).HasProfileId(vSet.Id)).ToList().ForEach(r => UnprocessableWorkflowIds.Add(r.Id));
                                                }
                                            }
                                        }
                                        continue;
                                    }

                                    if (vSet.BatchValFields.Any(p => p.ValidationRuleId == err.ObjectId || p.ValidationRuleId2 == err.ObjectId))
                                    {
                                        ProfilesCollection.WorkflowProfiles.Where(p => ((Workflow)p).HasProfileId(vSet.Id)).ToList().ForEach(r => UnprocessableWorkflowIds.Add(r.Id));
                                    }

                                    if (vSet.DocumentValFields.Any(p => p.ValidationRuleId == err.ObjectId || p.ValidationRuleId2 == err.ObjectId))
                                    {
                                        ProfilesCollection.WorkflowProfiles.Where(p => ((Workflow)p).HasProfileId(vSet.Id)).ToList().ForEach(r => UnprocessableWorkflowIds.Add(r.Id));
                                    }
                                }
                                break;
                            default:
                                break;
                        }
                        UnprocessableWorkflowIds = UnprocessableWorkflowIds.Distinct().ToList();
                    }
                }
            }
            ResetDBFailures();
            return ValidationResult.Ok;
        }

        /// <summary>
        /// Keeps a failure counter in the DBFailures value under the HKLM root key; a missing value
        /// counts as 0. The counter stops growing at 10: a stored value of 10 or more is returned
        /// as is. With storeValue, a stored 3 becomes 4 and 4 is returned. Any error, including a
        /// missing key, returns 10.
        /// </summary>
        private int CheckDBFailures(bool storeValue = true)
        {
            try
            {
                using (RegistryKey srKey = Registry.LocalMachine.OpenSubKey(CECommon.Global.RegistryRootKey, true))
                {
                    var count = 0;
                    if (srKey.GetValue("DBFailures") != null)
                    {
                        count = (int)srKey.GetValue("DBFailures");
                    }

                    if (count >= 10)
                    {
                        return count;
                    }

                    if (storeValue)
                    {
                        srKey.SetValue("DBFailures", ++count);
                    }

                    return count;
                }
            }
            catch (Exception)
            {
                return 10;
            }
        }

        /// <summary>
        /// Writes 0 after a validation that did not require a restart; registry errors are ignored.
        /// </summary>
        private void ResetDBFailures()
        {
            try
            {
                using (RegistryKey srKey = Registry.LocalMachine.OpenSubKey(CECommon.Global.RegistryRootKey, true))
                {
                    srKey.SetValue("DBFailures", 0);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Logs the tree depth first, indenting each result by one tab per level; the first level
        /// gets one tab.
        /// </summary>
        private void PrintValidateResults(List<ValidateResult> res, int lvl)
        {
            lvl++;
            foreach (ValidateResult valRes in res)
            {
                AddErrMessage(string.Format(new string('\t', lvl) + "{0}", valRes.ErrString), new Exception(), null, false);
                PrintValidateResults(valRes.Results, lvl);
            }
        }

        public enum ValidationResult
        {
            Ok,
            ErrorStopService,
            ErrorIgnorePolling,
            ErrorRestartRequired
        }

        /// <summary>
        /// Renders and distributes the monthly license report when an archive path or a mail
        /// recipient is configured. Automatic runs skip when a report was already sent in the
        /// current UTC month and run only on the service named exactly "Host[Index]" in
        /// LicenseReportService. A manual run always proceeds and does not record the send time.
        /// </summary>
        public void GenerateLicenseReport(ReportDataHandler mrdh, bool isManual, CEBaseSettings baseSettings, DateTime period, License lic)
        {
            var isOwner = isManual;
            var licSettings = baseSettings.LicenseSettings;
            if (String.IsNullOrWhiteSpace(licSettings.LicenseReportArchivePath) && String.IsNullOrWhiteSpace(licSettings.LicenseReportMailTo))
            {
                return;
            }

            //If not manual check if report was send already
            if (!isManual)
            {
                if (lic.LastLicenseReportSent.Year == System.DateTime.UtcNow.Year && lic.LastLicenseReportSent.Month == System.DateTime.UtcNow.Month)
                {
                    return;
                }

                isOwner = licSettings.LicenseReportService.Equals($"{ActiveServiceSettings.HostName}[{ActiveServiceSettings.ServiceIndex}]");
            }

            if ((!String.IsNullOrWhiteSpace(licSettings.LicenseReportArchivePath) || !String.IsNullOrWhiteSpace(licSettings.LicenseReportMailTo)) && isOwner)
            {
                AddBlockMessage("Executing license report generation", 0);

                // Engine license figures are combined with the document license. UpdateLicenseInfo
                // receives the period's year only when a mail recipient is set and 0 otherwise,
                // together with the period's month.
                var lics = CEActRecognition.Engines.AbbyyEngine.GetAbbyyLicenseInfos();
                lics.Add(new LicenseInfo() { LicenseId = lic.Id.ToString(), LicenseType = LicenseInfo.Types.Document, CntRemaining = lic.DocTotalVolumeAvailableYearly, CntTotal = lic.DocTotalVolumeYearly, RenewalType = LicenseInfo.RenewalTypes.Monthly });
                var accounts = mrdh.UpdateLicenseInfo(baseSettings.DataBaseSettings, lics, !String.IsNullOrWhiteSpace(licSettings.LicenseReportMailTo) ? period.Year : 0, period.Month);

                var repPoc = new LicenseReport() { ClientId = lic.EndUserId, ClientName = lic.EndUserName, LicenseId = lic.Id.ToString(), CreationDate = DateTime.UtcNow, PeriodYear = period.Year, PeriodMonth = period.Month, Licenses = lics, Accounts = accounts };
                var repJson = Newtonsoft.Json.JsonConvert.SerializeObject(repPoc, Newtonsoft.Json.Formatting.Indented);

                #region Report
                //Render report locally
                try
                {
                    //Archive license report
                    if (!String.IsNullOrWhiteSpace(licSettings.LicenseReportArchivePath))
                    {
                        // The archive copy is rendered from Reports/LicenseReport.trdp to PDF and
                        // written as "<EndUserName>_<yyyyMM>.pdf" with the period's year and
                        // month, replacing an existing file of that name.
                        ReportProcessor reportProcessor = new ReportProcessor();
                        Hashtable deviceInfo = new System.Collections.Hashtable();
                        UriReportSource reportSource = new UriReportSource() { Uri = System.IO.Path.Combine(GetAssemblyDirectory(), @"Reports", @"LicenseReport.trdp") };

                        ReportPackager packager = new ReportPackager();
                        Telerik.Reporting.Report reportDocument = null;
                        using (FileStream fileStream = System.IO.File.OpenRead(reportSource.Uri))
                        {
                            reportDocument = (Telerik.Reporting.Report)packager.UnpackageDocument(fileStream);
                        }

                        Reporting_SetConnectionString(reportDocument, baseSettings.DataBaseSettings.ConnectionString);

                        var iSettings = new InstanceReportSource() { ReportDocument = reportDocument };
                        iSettings.Parameters.AddRange(reportSource.Parameters);
                        iSettings.Parameters.Add(new Telerik.Reporting.Parameter("CustomerName", lic.EndUserName));
                        iSettings.Parameters.Add(new Telerik.Reporting.Parameter("PeriodYear", period.Year));
                        iSettings.Parameters.Add(new Telerik.Reporting.Parameter("PeriodMonth", period.Month));

                        RenderingResult result = reportProcessor.RenderReport("PDF", iSettings, deviceInfo);

                        var path = Path.Combine(licSettings.LicenseReportArchivePath, lic.EndUserName + "_" + period.ToString("yyyyMM") + ".pdf");
                        if (File.Exists(path))
                        {
                            File.Delete(path);
                        }

                        using (FileStream fs = new FileStream(path, FileMode.Create))
                        {
                            fs.Write(result.DocumentBytes, 0, result.DocumentBytes.Length);
                        }
                    }
                }
                catch (Exception)
                {
                    throw;
                }

                #endregion

                #region Mail
                //Create and send report mail
                if (!String.IsNullOrWhiteSpace(licSettings.LicenseReportMailTo))
                {
                    #region Report
                    //Render report locally for email attachment
                    try
                    {
                        // The mailed copy is rendered from LicReport.rep beside the assembly and
                        // sent together with the JSON report data and the activated license file.
                        ReportProcessor reportProcessor = new ReportProcessor();
                        Hashtable deviceInfo = new System.Collections.Hashtable();
                        UriReportSource reportSource = new UriReportSource() { Uri = System.IO.Path.Combine(GetAssemblyDirectory(), @"LicReport.rep") };
                        AddMessage("Report : " + System.IO.Path.Combine(GetAssemblyDirectory(), @"LicReport.rep"), 0);

                        ReportPackager packager = new ReportPackager();
                        Telerik.Reporting.Report reportDocument = null;
                        using (FileStream fileStream = System.IO.File.OpenRead(reportSource.Uri))
                        {
                            reportDocument = (Telerik.Reporting.Report)packager.UnpackageDocument(fileStream);
                        }

                        var numRepls = Reporting_SetConnectionString(reportDocument, baseSettings.DataBaseSettings.ConnectionString);
                        AddMessage("CustomerName: " + lic.EndUserName, 0);
                        AddMessage("PeriodYear: " + period.Year, 0);
                        AddMessage("PeriodMonth: " + period.Month, 0);
                        AddMessage("Number of connections set: " + numRepls, 0);

                        Reporting_SetConnectionString(reportDocument, baseSettings.DataBaseSettings.ConnectionString);

                        var iSettings = new InstanceReportSource() { ReportDocument = reportDocument };
                        iSettings.Parameters.AddRange(reportSource.Parameters);
                        iSettings.Parameters.Add(new Telerik.Reporting.Parameter("CustomerName", lic.EndUserName));
                        iSettings.Parameters.Add(new Telerik.Reporting.Parameter("PeriodYear", period.Year));
                        iSettings.Parameters.Add(new Telerik.Reporting.Parameter("PeriodMonth", period.Month));

                        RenderingResult result = reportProcessor.RenderReport("PDF", iSettings, deviceInfo);

                        string reportFileName = lic.EndUserName + "_" + period.ToString("yyyyMM") + ".pdf";
                        using (MemoryStream ms = new MemoryStream())
                        {
                            ms.Write(result.DocumentBytes, 0, result.DocumentBytes.Length);
                            SendLicenseReportMail(lic.Id, licSettings.LicenseReportMailTo, ms, reportFileName, repJson, baseSettings.LicenseSettings.ActivatedLicenseFile);
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                    #endregion
                }

                #endregion


                // The send time is stored only after archive and mail both succeeded; any
                // exception before this point leaves it unset, so the next automatic cycle tries
                // again.
                if (!isManual)
                {
                    lic.LastLicenseReportSent = System.DateTime.UtcNow;
                    licSettings.SetLastLicenseReportSent();
                }
            }
        }

        /// <summary>
        /// Walks the report item tree depth first and applies the connection string to every SQL
        /// data source it finds: the report's own source, the sources of its parameters' available
        /// values, and the source of each data item. An item without children returns before
        /// anything is set.
        /// </summary>
        public int Reporting_SetConnectionString(Telerik.Reporting.ReportItemBase reportItemBase, string connectionString)
        {
            var numSet = 0;
            if (reportItemBase.Items.Count < 1)
            {
                //report does not have items 
                return numSet;
            }

            if (reportItemBase is Telerik.Reporting.Report rep)
            {
                if (rep.DataSource is Telerik.Reporting.SqlDataSource source)
                {
                    source.ConnectionString = connectionString;
                }

                foreach (Telerik.Reporting.ReportParameter para in rep.ReportParameters)
                {
                    if (para.AvailableValues.DataSource is Telerik.Reporting.SqlDataSource paraSource)
                    {
                        paraSource.ConnectionString = connectionString;
                    }
                }
            }

            foreach (Telerik.Reporting.ReportItemBase item in reportItemBase.Items)
            {
                //call recursively
                numSet += Reporting_SetConnectionString(item, connectionString);

                if (item is Telerik.Reporting.DataItem dataItem)
                {
                    if (dataItem != null && dataItem.DataSource is Telerik.Reporting.SqlDataSource dataSource)
                    {
                        dataSource.ConnectionString = connectionString;
                    }
                }
            }
            return numSet;
        }

        /// <summary>
        /// Only the server whose ServerId equals a non-empty PurgeServerId purges; a null history
        /// from the data handler means nothing was due.
        /// </summary>
        protected void PurgeArchives(ReportDataHandler dataHandler)
        {
            if (!BaseSettings.ArchivePurgeSettings.PurgeServerId.Equals(new Guid()) && BaseSettings.ArchivePurgeSettings.PurgeServerId.Equals(LicenseSettings.ServerId))
            {
                AddBlockMessage("Execute purging", 0);
                var history = dataHandler.PurgeArchives(baseSettings.DataBaseSettings, 0, baseSettings.ArchivePurgeSettings);

                if (history == null)
                {
                    AddMessage("Nothing to purge", 0);
                    return;
                }

                AddMessage("Purge result: " + (history.PurgeSuccess ? "Success" : "Failed"), 0);
                AddMessage("Purge note: " + history.PurgeNote, 0);
                AddMessage("Files purged: " + history.FilesPurged, 0);
                AddMessage("Records purged: " + history.RecordsPurged, 0);
            }
        }
        protected void CleanupLogging()
        {
            int interval = 0;
            // Maps the retention setting to days: 1, 7, 14, 30, 60, 90, 180, or 360 for a year;
            // Never returns without touching any file, and an unknown value throws.
            switch (BaseSettings.LoggingSettings.LogRemovalType)
            {
                case LoggingSettings.LogRemovalTypes.Never:
                    return;
                case LoggingSettings.LogRemovalTypes.OneDay:
                    interval = 1;
                    break;
                case LoggingSettings.LogRemovalTypes.OneWeek:
                    interval = 7;
                    break;
                case LoggingSettings.LogRemovalTypes.TwoWeeks:
                    interval = 14;
                    break;
                case LoggingSettings.LogRemovalTypes.OneMonth:
                    interval = 30;
                    break;
                case LoggingSettings.LogRemovalTypes.TwoMonths:
                    interval = 60;
                    break;
                case LoggingSettings.LogRemovalTypes.ThreeMonths:
                    interval = 90;
                    break;
                case LoggingSettings.LogRemovalTypes.SixMonths:
                    interval = 180;
                    break;
                case LoggingSettings.LogRemovalTypes.OneYear:
                    interval = 360;
                    break;
                default:
                    throw new Exception("Unhandled log removal type: " + BaseSettings.LoggingSettings.LogRemovalType.ToString());
            }

            AddMessage("Performing logging cleanup", 0);
            var di = new DirectoryInfo(baseSettings.LoggingSettings.LogFolder);
            foreach (var file in di.GetFiles("Octobox_*", SearchOption.AllDirectories))
            {
                // The date is the eight characters ending four characters before the end of the
                // name, so "<prefix>yyyyMMdd.log" yields its eight-digit date. Names without a
                // valid date there are kept.
                if (DateTime.TryParseExact(file.Name.Substring(file.Name.Length - 12, 8), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime fileDate))
                {
                    // A file dated on or before today minus the retention days is deleted; when it
                    // is the only entry in its directory, the whole directory is removed
                    // recursively.
                    if (fileDate <= DateTime.Now.Subtract(new TimeSpan(interval, 0, 0, 0)))
                    {
                        if (file.Directory.GetFileSystemInfos().Count() == 1)
                        {
                            file.Directory.Delete(true);
                        }
                        else
                        {
                            file.Delete();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends one line when logging is enabled. A "&lt;log&gt;.lck" sibling is waited on for
        /// up to five one-second retries, after which it is deleted so writing can go on. Write and
        /// close errors are swallowed, so logging never throws from here.
        /// </summary>
        public void LogMessageToFile(string msg, string logFile)
        {
            if (baseSettings.LoggingSettings.Enabled) // If logging is enabled
            {
                lock (thisLock)
                {
                    var numTry = 0;
                    while (System.IO.File.Exists(logFile + ".lck"))
                    {
                        if (numTry < 5)
                        {
                            numTry++;
                            Thread.Sleep(1000);
                        }
                        else
                        {
                            System.IO.File.Delete(logFile + ".lck");
                        }
                    }

                    StreamWriter sw = null;
                    try
                    {
                        sw = System.IO.File.AppendText(logFile);
                        sw.WriteLine(msg);
                    }
                    catch (Exception) { }
                    finally
                    {
                        try
                        {
                            sw.Close();
                        }
                        catch (Exception) { }
                    }
                }
            }
        }

        /// <summary>
        /// Routes a progress message by type. Info lines are logged, indented by two tabs, only
        /// when the configured progress level is Info. Errors with a process or a mail request use
        /// the process overload; other errors use the process-id overload.
        /// </summary>
        protected void UpdateProgress(ProgressMessage data)
        {
            switch (data.Type)
            {
                case ProgressTypes.Normal:
                    AddMessage(data.Text, data.processId);
                    break;
                case ProgressTypes.Info:
                    if (BaseSettings.LoggingSettings.ProgressType == ProgressTypes.Info)
                    {
                        AddMessage("\t\t" + data.Text, data.processId);
                    }
                    break;
                case ProgressTypes.Block:
                    AddBlockMessage(data.Text, data.processId);
                    break;
                case ProgressTypes.Error:
                    if (data.DocProcess != null || data.IsSendMail)
                    {
                        AddErrMessage(data.Text, data.Exception, data.DocProcess as BaseDocumentProcess, data.IsSendMail);
                    }
                    else
                    {
                        AddErrMessage(data.Text, data.Exception, false, data.processId);
                    }
                    break;
            }
        }

        /// <summary>
        /// Formats "yyyy-MM-dd HH:mm:ss - Thread N : [PID=p] text", leaving out the PID part when
        /// processId is 0, and sends it both to the log file, when settings are loaded, and to
        /// synch.
        /// </summary>
        public void AddMessage(string strMessage, int processId)
        {
            if (BaseSettings != null)
                LogMessageToFile((DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) + " - Thread " + Thread.CurrentThread.ManagedThreadId + " : " + (processId == 0 ? "" : "[PID=" + processId + "] ") + strMessage, baseSettings.LoggingSettings.CurrentLogFileName);
            synch?.Report(new ProgressMessage((DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) + " - Thread " + Thread.CurrentThread.ManagedThreadId + " : " + (processId == 0 ? "" : "[PID=" + processId + "] ") + strMessage));
        }
        /// <summary>
        /// Same format as AddMessage with the text framed by runs of dashes, so that section
        /// headers stand out in the log.
        /// </summary>
        public void AddBlockMessage(string strMessage, int processId)
        {
            if (BaseSettings != null)
                LogMessageToFile((DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) + " - Thread " + Thread.CurrentThread.ManagedThreadId + " : " + (processId == 0 ? "" : "[PID=" + processId + "] ") + "-----------------" + strMessage + "-----------------", baseSettings.LoggingSettings.CurrentLogFileName);
            synch?.Report(new ProgressMessage((DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) + " - Thread " + Thread.CurrentThread.ManagedThreadId + " : " + (processId == 0 ? "" : "[PID=" + processId + "] ") + "-----------------" + strMessage + "-----------------"));
        }

        /// <summary>
        /// Records the exception on the process as an Import activity error and, when requested,
        /// sends the throttled error mail. The PID shown is the database entity's id when it is
        /// non-zero and otherwise the process's own ProcessId. The stack trace goes to the log
        /// file, and synch gets the message and, when present, a separate stack trace line.
        /// </summary>
        public void AddErrMessage(string strMessage, Exception e, BaseDocumentProcess docProcess, bool bSendMail)
        {
            if (docProcess != null)
            {
                docProcess.AddException(new ProcessException(new ActivityContainer() { ActivityType = CECommon.ActivityTypes.Import }, e));
            }

            if (bSendMail)
            {
                SendGlobalErrorMailOther(e, docProcess, null);
            }

            var pId = docProcess?.EntityProcess != null && docProcess.EntityProcess.Id != 0 ? "[PID=" + docProcess.EntityProcess.Id + "] " : "";
            if (string.IsNullOrEmpty(pId))
            {
                pId = docProcess != null && docProcess.ProcessId != 0 ? "[PID=" + docProcess.ProcessId + "] " : "";
            }
            LogMessageToFile("Thread " + Thread.CurrentThread.ManagedThreadId + " ---> " + pId + strMessage + " <---\n\nStacktrace: " + e?.StackTrace + pId, baseSettings.LoggingSettings.CurrentLogFileName);
            synch?.Report(new ProgressMessage("Thread " + Thread.CurrentThread.ManagedThreadId + " ---> " + strMessage + " <---"));
            if (!string.IsNullOrEmpty(e?.StackTrace))
            {
                synch?.Report(new ProgressMessage("Stacktrace: " + e.StackTrace));
            }
        }
        /// <summary>
        /// Variant without a process object: the PID comes from processId, and the log and synch
        /// output are the same as in the other overload.
        /// </summary>
        public void AddErrMessage(string strMessage, Exception e, bool bSendMail, int processId)
        {
            var pId = processId == 0 ? "" : "[PID=" + processId + "] ";
            LogMessageToFile("Thread " + Thread.CurrentThread.ManagedThreadId + " ---> " + pId + strMessage + " <---\n\nStacktrace: " + e?.StackTrace + pId, baseSettings.LoggingSettings.CurrentLogFileName);
            synch?.Report(new ProgressMessage("Thread " + Thread.CurrentThread.ManagedThreadId + " ---> " + strMessage + " <---"));
            if (!string.IsNullOrEmpty(e?.StackTrace))
            {
                synch?.Report(new ProgressMessage("Stacktrace: " + e.StackTrace));
            }
        }

        protected internal string GenerateLinkedResources(Aspose.Email.MailMessage msg, string bodyHeader)
        {
            var reg = @"<img src="".*?""";
            var matches = System.Text.RegularExpressions.Regex.Matches(bodyHeader, reg);
            foreach (System.Text.RegularExpressions.Match match in matches)
            {
                var imgPath = match.Value.Replace("<img src=", "").Replace("'", "").Replace("\"", "").ToLower();
                if (!match.Value.ToLower().Contains("http://") && !match.Value.ToLower().Contains("https://"))
                {
                    // A missing local image or an unknown extension aborts the mail with
                    // NotificationFailedException; the lowercased path lets upper-case extensions
                    // such as ".PNG" match.
                    if (!System.IO.File.Exists(imgPath))
                    {
                        throw new Exceptions.NotificationFailedException("Embedded image '" + imgPath + "' does not exist");
                    }

                    string imgType;
                    switch (System.IO.Path.GetExtension(imgPath))
                    {
                        case ".jpg":
                        case ".jpeg":
                            imgType = "image/jpeg";
                            break;
                        case ".png":
                            imgType = "image/png";
                            break;
                        case ".bmp":
                            imgType = "image/bmp";
                            break;
                        case ".gif":
                            imgType = "image/gif";
                            break;
                        case ".tif":
                        case ".tiff":
                            imgType = "image/tiff";
                            break;
                        case ".wmf":
                            imgType = "image/x-wmf";
                            break;
                        default:
                            throw new Exceptions.NotificationFailedException("Unknown embedded image type: " + imgPath);
                    }

                    Aspose.Email.LinkedResource cImgAttach = new Aspose.Email.LinkedResource(imgPath, imgType);
                    cImgAttach.ContentId = System.IO.Path.GetFileNameWithoutExtension(imgPath);
                    bodyHeader = bodyHeader.Replace(match.Value, "<img src=cid:" + cImgAttach.ContentId);
                    msg.LinkedResources.Add(cImgAttach);
                }
            }

            return bodyHeader;
        }

        /// <summary>
        /// Sends a fixed HTML test body through the given outgoing settings and reports every step
        /// to the caller's progress; failures are reported and rethrown.
        /// </summary>
        public void SendTestMail(CEActMailNotification.Settings.OutgoingMailSettings settings, string sTo, CancellationToken ct, IProgress<object> progress)
        {
            try
            {
                progress.Report("Sending test mail to " + sTo);
                progress.Report("Sending message...");

                string msg = "<b>Test email was sent successfully</b>";
                Aspose.Email.MailMessage mailMsg = new Aspose.Email.MailMessage();
                mailMsg.From = settings.From;
                mailMsg.To = sTo;
                mailMsg.Subject = "Octobox Test Email";
                msg = GenerateLinkedResources(mailMsg, msg);

                // A body counts as HTML when it contains "html", "</" or "/>"; otherwise it is
                // sent as plain text. The same check is used for error and warning mails.
                if (msg.Contains("html") || msg.Contains("</") || msg.Contains("/>"))
                {
                    mailMsg.HtmlBody = msg;
                }
                else
                {
                    mailMsg.Body = msg;
                }

                CEActMailNotification.OutgoingMailSender.Send(settings, mailMsg, ct, new Action<string>(progress.Report), true);


                progress.Report("Testmail was send successfully!");
            }
            catch (Exception e)
            {
                progress.Report(("ERROR: failed to send test email to '" + sTo + "' ... " + e.Message));
                throw;
            }
        }

        /// <summary>
        /// Throttled entry point for error mails. A process with a unique URI is keyed by that URI;
        /// otherwise the key is the account id together with the exception message. With a
        /// 300-second interval, a repeat after 120 seconds is only logged, while one after more
        /// than 300 seconds mails again. Without an account, nothing is tracked and every error
        /// mails.
        /// </summary>
        public void SendGlobalErrorMailOther(Exception e, BaseDocumentProcess docProcess, BaseAccountSettings account)
        {
            int processId = 0;
            if (docProcess != null)
            {
                processId = docProcess.EntityProcess.Id;
            }

            // Tracking entries older than ErrorNotificationInterval seconds are removed. An
            // interval of 0 sends every error. Otherwise one mail is sent per object within the
            // interval: per UniqueUri for processes, and per account and message otherwise.
            NotificationTrackingList.RemoveAll(p => (DateTime.Now - p.LastSend).TotalSeconds > CEBaseSettings.MainErrorHandlingSettings.ErrorNotificationInterval);
            if (docProcess?.Info?.UniqueUri != null)
            {
                if (
                    CEBaseSettings.MainErrorHandlingSettings.ErrorNotificationInterval == 0
                    || !NotificationTrackingList.Any(p => p.ObjectMainId.Equals(docProcess.Info.UniqueUri))
                   )
                {
                    if (docProcess.Info != null && e.Message != null)
                    {
                        NotificationTrackingList.Add(new NotificationTracking() { ObjectMainId = docProcess.Info.UniqueUri, LastSend = DateTime.Now, Message = e.Message });
                    }

                    SendGlobalErrorMailOther(e, docProcess, account, CEBaseSettings.MainErrorHandlingSettings.BodyInitialError);
                }
                else
                {
                    AddMessage("Error notification was already send", processId);
                }
            }
            else
            {
                if (
                    CEBaseSettings.MainErrorHandlingSettings.ErrorNotificationInterval == 0
                    || !NotificationTrackingList.Any(p => p.ObjectMainId.Equals(account?.Id.ToString()) && p.Message.Equals(e?.Message))
                   )
                {
                    if (account != null && e != null)
                    {
                        NotificationTrackingList.Add(new NotificationTracking() { ObjectMainId = account.Id.ToString(), LastSend = DateTime.Now, Message = e.Message });
                    }

                    SendGlobalErrorMailOther(e, docProcess, account, CEBaseSettings.MainErrorHandlingSettings.BodyInitialError);
                }
                else
                {
                    AddMessage("Error notification was already send", processId);
                }
            }
        }

        /// <summary>
        /// A placeholder process with id 0 carries the exception and account into placeholder
        /// conversion when an error mail has no process of its own.
        /// </summary>
        protected BaseDocumentProcess CreateErrorDocProcess()
        {
            return new BaseDocumentProcess(0, BaseSettings.DataBaseSettings);
        }

        /// <summary>
        /// Sends the license report to every address in the ';'-separated recipient list, with
        /// empty text and HTML bodies and three attachments: the PDF, the JSON report data and the
        /// license file. The attachments are disposed after sending; failures are logged and
        /// rethrown.
        /// </summary>
        public void SendLicenseReportMail(Guid licenseId, string to, System.IO.Stream stream, string fileName, string licReportJson, string licenseFilePath)
        {
            var settings = CEBaseSettings.MainErrorHandlingSettings;

            try
            {
                AddBlockMessage("Sending License report to " + to, 0);
                Aspose.Email.MailMessage msg = new Aspose.Email.MailMessage();
                msg.From = new Aspose.Email.MailAddress(settings.OutgoingMailSettingsError.From);
                foreach (var mail in to.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    msg.To.Add(new Aspose.Email.MailAddress(mail));
                }

                msg.Subject = "License report for license: " + licenseId.ToString();
                string msgHeader = "";
                Aspose.Email.AlternateView simpleText = Aspose.Email.AlternateView.CreateAlternateViewFromString(msgHeader, null, "text/plain");
                Aspose.Email.AlternateView simpleHtml = Aspose.Email.AlternateView.CreateAlternateViewFromString(msgHeader, null, "text/html");

                msg.AlternateViews.Add(simpleHtml);
                msg.AlternateViews.Add(simpleText);

                List<Aspose.Email.Attachment> attachments = new List<Aspose.Email.Attachment>();
                try
                {
                    Aspose.Email.Attachment reportAttach = new Aspose.Email.Attachment(stream, fileName, "application/pdf");
                    attachments.Add(reportAttach);
                    msg.AddAttachment(reportAttach);

                    Aspose.Email.Attachment reportSrcAttach = new Aspose.Email.Attachment(new MemoryStream(Encoding.UTF8.GetBytes(licReportJson)), "LicenseReport.json", "text/plain");
                    attachments.Add(reportSrcAttach);
                    msg.AddAttachment(reportSrcAttach);

                    Aspose.Email.Attachment reportRepAttach = new Aspose.Email.Attachment(new MemoryStream(System.IO.File.ReadAllBytes(licenseFilePath)), System.IO.Path.GetFileName(licenseFilePath), "text/plain");
                    attachments.Add(reportRepAttach);
                    msg.AddAttachment(reportRepAttach);
                }
                catch (Exception)
                {
                    throw;
                }

                CEActMailNotification.OutgoingMailSender.Send(settings.OutgoingMailSettingsError, msg, cts?.Token ?? CancellationToken.None, message =>
                    AddMessage(message, 0), false);
                if (attachments != null)
                {
                    foreach (var att in attachments)
                    {
                        att.Dispose();
                    }
                }
                AddBlockMessage("Email sent successfully", 0);
            }
            catch (Exception e)
            {
                AddErrMessage("ERROR: failed to license report email to '" + to + "' ... " + e.Message + " : " + e.StackTrace, e, null, false);
                throw;
            }
        }

        /// <summary>
        /// Builds and sends the error mail when SendAlertMailOnInitialError is set. A body
        /// mentioning "corruptedimport" in any letter case gets the unfinished-imports subject, and
        /// a StopApplicationException gets the service-stopped subject. Placeholders are filled
        /// from the process, and failures are reported as an error progress message, never thrown.
        /// </summary>
        public void SendGlobalErrorMailOther(Exception e, BaseDocumentProcess docProcess, BaseAccountSettings account, string bodyFileContent)
        {
            MainErrorHandlingSettings settings = CEBaseSettings.MainErrorHandlingSettings;

            if (docProcess == null)
            {
                docProcess = CreateErrorDocProcess();
                docProcess.AddException(new ProcessException(new ActivityContainer() { ActivityType = CECommon.ActivityTypes.Import }, e));
                docProcess.AccountSettings = account;
            }

            try
            {
                int processId = 0;
                if (docProcess != null)
                {
                    processId = docProcess.EntityProcess.Id;
                }

                if (settings.SendAlertMailOnInitialError)
                {
                    progress?.Report(new ProgressMessage("Sending error mail to " + settings.OutgoingMailErrorTo, processId));

                    var subject = bodyFileContent.ToLower().Contains("corruptedimport") ? "Error: Unfinished imports found" : "Error processing account '" + (account != null ? account.Name : "") + "'";

                    if (e is CECommon.Exceptions.StopApplicationException)
                    {
                        subject = "Error processing '" + Global.LoadedPlugin.ToString() + "' service. Service was stopped!";
                    }

                    string msg = pop.ConvertText(bodyFileContent, docProcess);
                    Aspose.Email.MailMessage mailMsg = new Aspose.Email.MailMessage();
                    mailMsg.From = settings.OutgoingMailSettingsError.From;
                    mailMsg.To = settings.OutgoingMailErrorTo;
                    mailMsg.Subject = subject;
                    msg = GenerateLinkedResources(mailMsg, msg);

                    if (msg.Contains("html") || msg.Contains("</") || msg.Contains("/>"))
                    {
                        mailMsg.HtmlBody = msg;
                    }
                    else
                    {
                        mailMsg.Body = msg;
                    }

                    CEActMailNotification.OutgoingMailSender.Send(settings.OutgoingMailSettingsError, mailMsg, cts?.Token ?? CancellationToken.None, message =>
                        progress?.Report(new ProgressMessage(message, processId)), false);
                }
            }
            catch (Exception eMail)
            {
                progress?.Report(new ProgressMessage(($"ERROR: failed to error mail to '{settings.OutgoingMailErrorTo}' ... {eMail.Message} : {eMail.StackTrace}"), eMail, docProcess, false));
            }
        }

        /// <summary>
        /// Sends at most one license warning every two days, judged by LastLicenseWarningSent.
        /// Placeholders are filled with percentages computed as available × 100 / total (2500 of
        /// 10000 gives 25%), with one-time counts grouped per the current UI culture, and with
        /// "&lt;not licensed&gt;" for volumes of zero.
        /// </summary>
        public void SendLicenseWarningMail(License license)
        {
            if (license.LastLicenseWarningSent > DateTime.Now.AddDays(-2))
            {
                progress.Report(new ProgressMessage("License warning mail was already sent"));
                return;
            }

            LicenseSettings licenseSettings = BaseSettings.LicenseSettings;
            MainErrorHandlingSettings settings = CEBaseSettings.MainErrorHandlingSettings;

            try
            {
                string subj = "Octobox license warning";
                var warnMsgBody = licenseSettings.LicenseWarning.Replace("{CEDocLicensePerc}", license.DocTotalVolumeYearly > 0 ? (license.DocTotalVolumeAvailableYearly * 100 / license.DocTotalVolumeYearly).ToString() + "%" : "<not licensed>");
                warnMsgBody = warnMsgBody.Replace("{CEDocLicenseOneTime}", license.DocTotalVolumeOneTime > 0 ? (license.DocTotalVolumeAvailableOneTime).ToString("###,###,###", System.Globalization.CultureInfo.CurrentUICulture) : "<not licensed>");
                warnMsgBody = warnMsgBody.Replace("{CEProcessLicensePerc}", license.ProcessTotalVolumeYearly > 0 ? (license.ProcessTotalVolumeAvailableYearly * 100 / license.ProcessTotalVolumeYearly).ToString() + "%" : "<not licensed>");
                warnMsgBody = warnMsgBody.Replace("{CEProcessLicenseOneTime}", license.ProcessTotalVolumeOneTime > 0 ? (license.ProcessTotalVolumeAvailableOneTime).ToString("###,###,###", System.Globalization.CultureInfo.CurrentUICulture) : "<not licensed>");
                try
                {
                    if (!string.IsNullOrWhiteSpace(BaseSettings.AbbyyFolder) && Directory.Exists(BaseSettings.AbbyyFolder))
                    {
                        double warnPerc = 0;
                        warnPerc = CEActRecognition.Engines.AbbyyEngine.GetLicensePercRemaining();
                        warnMsgBody = warnMsgBody.Replace("{CEAdvancedLicensePerc}", warnPerc.ToString() + "%");
                    }
                    else
                    {
                        warnMsgBody = warnMsgBody.Replace("{CEAdvancedLicensePerc}", "<not licensed>");
                    }
                }
                catch (Exception)
                {
                    // A failure while reading the engine license still sends the mail, with
                    // "<volume check failed>" in that placeholder.
                    warnMsgBody = warnMsgBody.Replace("{CEAdvancedLicensePerc}", "<volume check failed>");
                }

                Aspose.Email.MailMessage mailMsg = new Aspose.Email.MailMessage();
                mailMsg.From = settings.OutgoingMailSettingsError.From;
                mailMsg.To = licenseSettings.OutgoingMailWarningTo;
                mailMsg.Subject = subj;

                if (warnMsgBody.Contains("html") || warnMsgBody.Contains("</") || warnMsgBody.Contains("/>"))
                {
                    mailMsg.HtmlBody = warnMsgBody;
                }
                else
                {
                    mailMsg.Body = warnMsgBody;
                }

                CEActMailNotification.OutgoingMailSender.Send(settings.OutgoingMailSettingsError, mailMsg, cts?.Token ?? CancellationToken.None, message =>
                    progress.Report(new ProgressMessage(message, 0)), false);
                // The send time is stored only after a successful send, so a failed attempt is
                // retried on the next validation.
                license.LastLicenseWarningSent = DateTime.Now;
                licenseSettings.SetLastLicenseWarningSent();
            }
            catch (Exception e)
            {
                progress.Report(new ProgressMessage(($"ERROR: failed to license warning mail to '{licenseSettings.OutgoingMailWarningTo}' ... {e.Message} : {e.StackTrace}"), e, null, false));
            }
        }

        /// <summary>
        /// Registered on ServicePointManager by every constructor; a server certificate is accepted
        /// only when the SSL policy reports no error.
        /// </summary>
        private static bool RemoteCertificateValidationHandler(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }
}
