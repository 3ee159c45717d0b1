/*
 * Manages one Windows service, local or remote, through a WMI connection to the machine's
 * root\cimv2 namespace. RefreshServer must run first: it opens or reuses the ManagementScope,
 * caches the matching Win32_Service object in mo, sets the server state text, loads recent
 * Application log events and reports progress. The state and account properties read that cached
 * snapshot, so they stay stale until the next refresh. StartService, StopService and
 * ChangeServiceCredentials query the service again and invoke WMI methods on it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.ServiceProcess;



namespace CEImport
{
    public class ServiceHandlerWmi : IServiceHandler
    {
        /// <summary>
        /// The last Win32_Service object found by RefreshServer; null until a match is found.
        /// </summary>
        ManagementObject mo;
        ManagementScope scope;
        private string serverName;
        private string serviceName;
        private string serverStateString;
        /// <summary>
        /// Set while RefreshServer runs, so a second call during a refresh returns at once; because
        /// the catch block handles every exception, the flag is cleared after a failure too.
        /// </summary>
        private bool isRefreshing = false;

        public ServiceHandlerWmi(string serverName, string serviceName)
        {
            this.serverName = serverName;
            this.serviceName = serviceName;
        }
        public string ServiceNames { get; set; }

        public void RefreshServer(IProgress<object> progress)
        {
            if(isRefreshing) return;
            isRefreshing = true;

            ConnectionOptions options = new ConnectionOptions();
            // One specific host name gets explicit credentials and impersonation; every other host
            // connects with the caller's identity.
            if (serverName.Equals("TEST-SERVER.example"))
            {
                options.Password = "<password>";
                options.Username = "Administrator";
                options.Impersonation = ImpersonationLevel.Impersonate;
            }
            try
            {
                // The scope is reused across refreshes and only rebuilt when it is missing or
                // disconnected.
                if (scope == null || !scope.IsConnected)
                {
                    serverStateString = "Connecting...";
                    // Reports the Connecting... text before Connect blocks, so listeners can show
                    // it.
                    progress.Report(this);
                    scope = new ManagementScope($@"\\{serverName}\root\cimv2", options);
                    scope.Connect();
                }
                //select the service name from win 32 classes
                string query = string.Format("select * from Win32_Service where Name = '{0}'", EscapeWql(serviceName));
                // The name is escaped before it is placed inside the single-quoted WQL string
                // literal.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query));
                ManagementObjectCollection retObjectCollection = searcher.Get();
                // If several objects match, the last one is kept; if none match, mo keeps its
                // earlier value.
                foreach (ManagementObject obj in retObjectCollection)
                {

                    mo = obj;
                }

                serverStateString = "Connected";
                // On this machine, events come from EventLog over 30 days and cover every name in
                // ServiceNames; on other machines, WMI returns one day of events for serviceName
                // only. The name comparison is case-sensitive.
                if (serverName.Equals(Environment.MachineName))
                {
                    RefreshEventLogs();
                }
                else
                {
                    // The ref arguments let the method overwrite the caller's query, searcher and
                    // result collection.
                    GetEventLogsWmi(ref query, ref searcher, ref retObjectCollection);
                }

                progress.Report(this);




            }
            catch (Exception ex)
            {
                // Any failure, whether in connecting or in the event query, ends up as state text
                // instead of an exception.
                serverStateString = "Unable to connect (" + ex.Message + ")";
                progress.Report(this);
            }
            isRefreshing = false;


        }

        private void GetEventLogsWmi(ref string query, ref ManagementObjectSearcher searcher, ref ManagementObjectCollection retObjectCollection)
        {
            // WMI compares TimeGenerated as a DMTF datetime string, hence the conversion of the
            // cut-off set one day back.
            query = string.Format("select TimeGenerated, Type, Message from Win32_NTLogEvent where LogFile = '{0}' AND SourceName = '{1}' AND TimeGenerated > '{2}'",
                     "Application", EscapeWql(serviceName), ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now.AddDays(-1)));

            searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query));
            retObjectCollection = searcher.Get();

            // A new list is built on each call; Source is not filled in on this path, and events
            // keep the order WMI returns them in.
            EventLogInfos = new List<EventLogInfo>();
            foreach (ManagementObject obj in retObjectCollection)
            {
                EventLogInfos.Add(new EventLogInfo()
                {
                    Date = ManagementDateTimeConverter.ToDateTime((string)obj.GetPropertyValue("TimeGenerated")),
                    Message = obj.GetPropertyValue("Message").ToString(),
                    Type = obj.GetPropertyValue("Type").ToString()
                });
                // Writes each event's MOF text to the console.
                Console.WriteLine(obj.GetText(TextFormat.Mof));
            }
        }

        public void RefreshEventLogs()
        {
            var eventLog = new EventLog();
            eventLog.Log = "Application";

            // Uses the same filter as the local handler: whole-name source match, a 30-day window,
            // newest first.
            string src = "";
            if (string.IsNullOrEmpty(ServiceNames))
            {
                src = ";" + serviceName + ";";
            }
            else{
                src = ";" + ServiceNames + ";";
            }

            DateTime fromDate = DateTime.Now.AddDays(-30);
            // The before and after console lines bracket the log scan, so its duration can be read
            // off.
            Console.WriteLine("Before geteventlogs: " + DateTime.Now.ToString());
            EventLogInfos = eventLog.Entries.Cast<EventLogEntry>().Where(e =>  src.Contains(";" + e.Source + ";") && e.TimeGenerated >= fromDate)
                .OrderByDescending(e => e.TimeGenerated).Select(e => new EventLogInfo() {
                Date = e.TimeGenerated,
                Message = e.Message,
                Type = e.EntryType.ToString(),
                Source = e.Source
            }).ToList();

            Console.WriteLine("After geteventlogs: " + DateTime.Now.ToString());
           
            
        }

        public bool IsServiceConnected
        {
            get
            {
                return (mo != null) ? true : false;
            }
        }

        public string ServerStateString
        {
            get
            {
                return serverStateString;
            }
        }

        public string ServiceStateString
        {
            get
            {
                if (mo == null)
                {
                    return "Not Installed";
                }
                else
                {
                    return mo.GetPropertyValue("State").ToString();
                }
            }
        }


        public bool IsServiceRunning
        {
            get
            {
                // GetPropertyValue returns an object, and Equals on the boxed string compares
                // text, so only the exact value Running matches.
                return (mo != null) && mo.GetPropertyValue("State").Equals("Running");
            }
        }

        public bool IsServiceStopped
        {
            get
            {
                return (mo != null) && mo.GetPropertyValue("State").Equals("Stopped");
            }
        }

        public string ServiceLogonName
        {
            get
            {
                if (mo == null)
                {
                    return "N/A";
                }
                else
                {
                    // StartName is the account the service runs as.
                    return mo.GetPropertyValue("StartName").ToString();
                }
            }
        }

        public string ServiceName
        {
            get
            {
                if (mo == null)
                {
                    return "N/A";
                }
                else
                {
                    // A failed property read returns the exception message in place of the name.
                    try
                    {
                        return mo.GetPropertyValue("Name").ToString();

                    }
                    catch (Exception ex)
                    {
                        return ex.Message;
                    }
                }
            }


        }

        public string StartMode
        {
            get
            {
                if (mo == null)
                {
                    return "N/A";
                }
                else
                {
                    try
                    {
                        // A failed read returns the exception message in place of the start mode.
                        return mo.GetPropertyValue("StartMode").ToString();

                    }
                    catch (Exception ex)
                    {
                        return ex.Message;
                    }
                }
            }
        }

        public List<EventLogInfo> EventLogInfos { get; set; }


        public ServiceErrorCodes StartService()
        {
            // ServiceName comes from mo, so a prior successful RefreshServer is needed. With mo
            // null, it yields N/A, which passes this check but matches no service.
            if (scope != null && !string.IsNullOrWhiteSpace(ServiceName))
            {
                try
                {


                    WqlObjectQuery selectQuery = new WqlObjectQuery("SELECT * FROM Win32_Service  " +
                              "WHERE Name=\"" + EscapeWql(ServiceName) + "\"");

                    foreach (ManagementObject objResult in
                    (new ManagementObjectSearcher(scope, selectQuery)).Get())
                    {
                        // Returns the StartService code of the first match, cast to
                        // ServiceErrorCodes; with no match, the loop ends and Ignored is returned.
                        return (ServiceErrorCodes)(uint)objResult.InvokeMethod("StartService", new object[0]);


                    }
                }
                catch (Exception ex)
                {
                    throw;
                }

            }
            return ServiceErrorCodes.Ignored;
        }

        public ServiceErrorCodes StopService()
        {
            if (scope != null && !string.IsNullOrWhiteSpace(ServiceName))
            {
                try
                {


                    WqlObjectQuery selectQuery = new WqlObjectQuery("SELECT * FROM Win32_Service  " +
                              "WHERE Name=\"" + EscapeWql(ServiceName) + "\"");

                    foreach (ManagementObject objResult in
                    (new ManagementObjectSearcher(scope, selectQuery)).Get())
                    {

                        // Same flow as StartService, but invokes StopService.
                        return (ServiceErrorCodes)(uint)objResult.InvokeMethod("StopService", new object[0]);
                    }
                }
                catch (Exception ex)
                {
                    throw;
                }
            }
            return ServiceErrorCodes.Ignored;
        }


        public ServiceErrorCodes ChangeServiceCredentials(string userName, string passWord, string startMode, string ServiceName, bool bAuto)
        {

            using System.ServiceProcess.ServiceController scm = new System.ServiceProcess.ServiceController();
            // A ServiceController aimed at serverName reads the current status from the target
            // machine's service manager, not from the cached mo.
            scm.ServiceName = ServiceName;
            scm.MachineName = serverName;
            object returnValue = null;

            //check if the service has stopped running (otherwise credentials cannot be updated)
            var status = scm.Status;
            // Credentials are changed only while the service is stopped; any other state returns
            // Ignored.
            if (!status.ToString().Equals("Stopped"))
            {
                return ServiceErrorCodes.Ignored;

            }
            // With bAuto set, the account changes only when the service currently runs as
            // LocalSystem, compared case-insensitively.
            if (bAuto)
            {
                //change service credentials only if the service currently runs as Local System
                WqlObjectQuery selectQuery = new WqlObjectQuery("SELECT * FROM Win32_Service  " +
                              "WHERE Name=\"" + EscapeWql(ServiceName) + "\"");

                foreach (ManagementObject objResult in
                (new ManagementObjectSearcher(scope, selectQuery)).Get())
                {

                    if (objResult.GetPropertyValue("StartName").ToString().ToLower().Equals("localsystem"))
                    {
                        // Change argument positions: fifth is StartMode, seventh StartName, eighth
                        // StartPassword; null keeps the existing value.
                        returnValue = objResult.InvokeMethod(

                          "Change",


        new object[] {

            null, null, null,null,startMode , null, userName,
            passWord, null, null, null
        });
                    }

                }
            }
            else if (scope != null)
            {
                // Reached only with a scope; without one, returnValue stays null and Ignored is
                // returned.
                try
                {


                    WqlObjectQuery selectQuery =  new WqlObjectQuery("SELECT * FROM Win32_Service  " +
                              "WHERE Name=\"" + EscapeWql(ServiceName) + "\"");
                    foreach (ManagementObject objResult in
                    (new ManagementObjectSearcher(scope, selectQuery)).Get())
                    {

                        // An empty or localhost user name reverts the service to LocalSystem with
                        // an empty password.
                        if (string.IsNullOrEmpty(userName) || userName.ToLower().Equals("localhost"))
                        {

                            returnValue = objResult.InvokeMethod(
                          "Change",
        new object[] {

            null, null, null,null, startMode, null, "LocalSystem",
            "", null, null, null
        });

                        }
                        else
                        {
                            returnValue = objResult.InvokeMethod(

                          "Change",


        new object[] {

            null, null, null,null, startMode, null, userName,
            passWord, null, null, null
        });

                        }
                    }
                }
                catch (Exception ex)
                {
                    throw;
                }


            }

            // Null when no service matched, the bAuto condition failed, or there was no scope.
            if (returnValue == null)
            {
                return ServiceErrorCodes.Ignored;

            }
            // The uint return code of Change is cast directly to ServiceErrorCodes.
            return (ServiceErrorCodes)(uint)returnValue;
        }

        private static string EscapeWql(string value)
        {
            // Doubles backslashes before escaping quotes, so the inserted escape characters stay
            // single.
            return value?.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"");
        }
    }
}
