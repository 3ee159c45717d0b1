/*
 * Manages one Windows service on the local machine through ServiceController, the registry and
 * WMI. The constructor looks the service up once by exact name; a null result counts as not
 * installed, and most members then return placeholder text or do nothing. The status properties
 * read the controller's cached status, which RefreshServer and IsServiceStopped update.
 * RefreshEventLogs fills EventLogInfos from the Application log, and ChangeServiceCredentials
 * rewrites the logon account through Win32_Service.Change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Security.Policy;
using System.ServiceProcess;

namespace CEImport
{
    public class ServiceHandlerLocal : IServiceHandler
    {
        private ServiceController sc;
        private string serverName;
        private string serviceName;

        public ServiceHandlerLocal(string serverName, string serviceName)
        {
            this.serverName = serverName;
            this.serviceName = serviceName;

            ServiceController[] services = ServiceController.GetServices();

            // The comparison is case-sensitive: a service whose name differs only in case is not
            // found, and sc stays null.
            sc = services.FirstOrDefault(s => s.ServiceName.Equals(serviceName));

        }

        public void RefreshServer(IProgress<object> progress)
        {
            // The progress reporter is not used; only the cached status is re-read.
            sc?.Refresh();
        }


        public void RefreshEventLogs()
        {
            var eventLog = new EventLog();
            eventLog.Log = "Application";

            // Sources are wrapped in semicolons so only whole names match. For example,
            // ServiceNames "SvcA;SvcB" becomes ";SvcA;SvcB;", which contains ";SvcB;" but not
            // ";Svc;". A non-empty ServiceNames replaces serviceName.
            string src = "";
            if (string.IsNullOrEmpty(ServiceNames))
            {
                src = ";" + serviceName + ";";
            }
            else
            {
                src = ";" + ServiceNames + ";";
            }

            DateTime fromDate = DateTime.Now.AddDays(-30);
            // Enumerates every entry of the Application log, keeps those from the last 30 days,
            // and lists them newest first.
            EventLogInfos = eventLog.Entries.Cast<EventLogEntry>()
                .Where(e => src.Contains(";" + e.Source + ";") && e.TimeGenerated >= fromDate)
                .OrderByDescending(e => e.TimeGenerated)
                .Select(e => new EventLogInfo()
            {
                Date = e.TimeGenerated,
                Message = e.Message,
                Type = e.EntryType.ToString(),
                Source = e.Source
            })
                .ToList();


        }

        public bool IsServiceConnected
        {
            get
            {
                return (sc != null) ? true : false;
            }
        }

        public string ServerStateString
        {
            get
            {
                // Always reports connected, since no remote connection is involved here.
                return "Connected";
            }
        }

        public string ServiceStateString
        {
            get
            {
                if (sc == null)
                {
                    return "Not Installed";
                }
                else
                {
                    return sc.Status.ToString();
                }
            }
        }


        public bool IsServiceRunning
        {
            get
            {
                if (sc != null)
                {
                    // Reads the status cached at the last refresh, unlike IsServiceStopped.
                    string stateString = sc.Status.ToString();
                    return stateString.Equals("Running") ? true : false;
                }
                return false;
            }
        }

        public bool IsServiceStopped
        {
            get
            {
                if (sc != null)
                {
                    // Refreshes first so that a caller polling after StopService sees the change.
                    sc.Refresh();
                    string stateString = sc.Status.ToString();
                    return stateString.Equals("Stopped") ? true : false;
                }
                return false;
            }
        }

        public string ServiceLogonName
        {
            get
            {
                if (sc == null)
                {
                    return "N/A";
                }
                else
                {

                    // The service's ObjectName registry value holds its logon account.
                    string keyPath = @"SYSTEM\CurrentControlSet\Services\" + sc.ServiceName;
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath))
                    {
                        return (string)key.GetValue("ObjectName");
                    }
                }
            }
        }

        public string ServiceName
        {
            get
            {
                return serviceName;
            }


        }

        public string ServiceNames { get; set; }

        public string StartMode
        {
            get
            {
                if (sc == null)
                {
                    return "Not installed";
                }
                else
                {
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\services\" + sc.ServiceName))
                    {
                        // Maps the standard Start values 0 to 4; any other value reads as Unknown.
                        int start = (int)key.GetValue("Start");

                        switch (start)
                        {
                            case 0: return "Boot";
                            case 1: return "System";
                            case 2: return "Automatic";
                            case 3: return "Manual";
                            case 4: return "Disabled";
                            default:
                                return "Unknown";
                        }
                    }
                }
            }
        }

        public List<EventLogInfo> EventLogInfos { get; set; }


        public ServiceErrorCodes StartService()
        {
            try
            {
                // When no service was found, nothing is started, yet Success is still returned.
                sc?.Start();
            }
            catch (Exception ex)
            {
                throw;
            }
            return ServiceErrorCodes.Success;
        }

        public ServiceErrorCodes StopService()
        {
            try
            {
                sc?.Stop();
            }
            catch (Exception ex)
            {
                throw;
            }
            return ServiceErrorCodes.Success;
        }


        public ServiceErrorCodes ChangeServiceCredentials(string userName, string passWord, string startMode, string ServiceName, bool bAuto)
        {

            // Refreshes first so the status check below sees the current state.
            sc?.Refresh();
            object returnValue = null;

            //check if the service has stopped running (otherwise credentials cannot be updated)
            var status = sc?.Status;
            // When sc is null, status is an empty Nullable whose ToString is an empty string, so
            // the method returns Ignored.
            if (!status.ToString().Equals("Stopped"))
            {
                return ServiceErrorCodes.Ignored;

            }
            // With bAuto set, the account changes only for a service whose StartName is
            // LocalSystem, compared case-insensitively; any other service leaves returnValue null.
            if (bAuto)
            {
                //change service credentials only if the service currently runs as Local System
                foreach (ManagementObject objResult in
                (new ManagementObjectSearcher("SELECT * FROM Win32_Service  " +
                        "WHERE Name=\"" + EscapeWql(ServiceName) + "\"")).Get())
                {

                    if (objResult.GetPropertyValue("StartName").ToString().ToLower().Equals("localsystem"))
                    {
                        // Win32_Service.Change takes eleven arguments: position five is StartMode,
                        // seven is StartName and eight is StartPassword, and null leaves a setting
                        // unchanged.
                        returnValue = objResult.InvokeMethod(

                          "Change",


        new object[] {

            null, null, null,null,startMode , null, userName,
            passWord, null, null, null
        });
                    }

                }
            }
            else
            {
                try
                {
                    // A searcher without a scope queries the local root\cimv2 namespace; the
                    // ServiceName parameter, not the property, selects the service.
                    foreach (ManagementObject objResult in
                    (new ManagementObjectSearcher("SELECT * FROM Win32_Service  " +
                            "WHERE Name=\"" + EscapeWql(ServiceName) + "\"")).Get())
                    {

                        // An empty user name or "localhost" switches the service back to
                        // LocalSystem with an empty password.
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

            // Null means either no matching service was found or, with bAuto, the service did not
            // run as LocalSystem.
            if (returnValue == null)
            {
                return ServiceErrorCodes.Ignored;

            }
            // The uint status code returned by Change is cast directly to ServiceErrorCodes.
            return (ServiceErrorCodes)(uint)returnValue;
        }

        private static string EscapeWql(string value)
        {
            // Backslashes are doubled first so the escapes added for quotes are not doubled again;
            // for example, a\b becomes a\\b and a"b becomes a\"b. Null stays null.
            return value?.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"");
        }
    }
}
