/*
 * Defines the result codes and states for service control, and the contract of a service handler:
 * starting and stopping a service, changing its credentials and start mode, refreshing server and
 * event log data, and exposing state, logon name and start mode as strings and flags.
 */
using System.Collections.Generic;

namespace CEImport;

/// <summary>
/// Ignored is -1, apart from Success at 0, and the other codes run from 1 to 24.
/// </summary>
public enum ServiceErrorCodes {
  Ignored = -1,
  Success = 0,
  NotSupported = 1,
  AccessDenied = 2,
  DependentServicesRunning = 3,
  InvalidServiceControl = 4,
  ServiceCannotAcceptControl = 5,
  ServiceNotActive = 6,
  ServiceRequestTimeout = 7,
  UnknownFailure = 8,
  PathNotFound = 9,
  ServiceAlreadyRunning = 10,
  ServiceDatabaseLocked = 11,
  ServiceDependencyDeleted = 12,
  ServiceDependencyFailure = 13,
  ServiceDisabled = 14,
  ServiceLogonFailure = 15,
  ServiceMarkedForDeletion = 16,
  ServiceNoThread = 17,
  StatusCircularDependency = 18,
  StatusDuplicateName = 19,
  StatusInvalidName = 20,
  StatusInvalidParameter = 21,
  StatusInvalidServiceAccount = 22,
  StatusServiceExists = 23,
  ServiceAlreadyPaused = 24,
};

public enum ServiceStates {
  /// <summary>
  /// Only NotInstalled is set explicitly, so Started to Stopping take 1 to 4 and NotInstalled is
  /// the default value.
  /// </summary>
  NotInstalled = 0,
  Started,
  Stopped,
  Starting,
  Stopping
};

public interface IServiceHandler {
  ServiceErrorCodes ChangeServiceCredentials(string userName, string passWord, string startMode, string ServiceName, bool bAuto);
  List<EventLogInfo> EventLogInfos { get; set; }
  void RefreshEventLogs();
  bool IsServiceConnected { get; }
  bool IsServiceRunning { get; }
  bool IsServiceStopped { get; }
  void RefreshServer(IProgress<object> progress);
  string ServerStateString { get; }
  string ServiceLogonName { get; }
  string ServiceName { get; }
  string ServiceNames { get; set; }
  string ServiceStateString { get; }
  string StartMode { get;}
  ServiceErrorCodes StartService();
  ServiceErrorCodes StopService();
}
