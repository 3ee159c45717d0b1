using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace CECommon.Structures;

/// <summary>
/// A configuration (project folder with its .ocf file) known to the database.
/// </summary>
public class Projects
{
    [Key]
    public int Id { get; set; }
    public Guid ProjectGuid { get; set; }
    public string? Name { get; set; }
    public string? Path { get; set; }
    public bool IsActive { get; set; }
    public string? WorkingFolder { get; set; }
    public string? LogFolder { get; set; }
}

/// <summary>
/// State of a service as recorded in the database (CEImport.ServiceStates is the Windows service's state).
/// </summary>
public enum ServiceStates
{
    Inactive,
    InProgress,
    Stopped
}

/// <summary>
/// A service instance (host, index, type) with its activated project and polling schedule.
/// </summary>
public class Services
{
    public Services(ServiceTypes serviceType)
    {
        ServiceType = serviceType;
    }

    [Key]
    public int Id { get; set; }
    public ServiceTypes ServiceType { get; set; }
    public Guid ServerGuid { get; set; }
    public string? HostName { get; set; }
    public int ServiceIndex { get; set; }
    public string? IpV4Address { get; set; }
    public string? IpV6Address { get; set; }
    public string? MacAddress { get; set; }
    public Projects? ActivatedProject { get; set; }
    public string? LogFolder { get; set; }
    public ServiceStates State { get; set; }
    public DateTime? LastLogUpdated { get; set; }
    public DateTime? LastMonitorUpdated { get; set; }
    /// <summary>One boolean per DayOfWeek (Sunday first), separated by ';'.</summary>
    public string PollingDays { get; set; } = "True;True;True;True;True;True;True";
    public DateTime PollingStartTime { get; set; } = DateTime.MinValue;
    public DateTime PollingEndTime { get; set; } = DateTime.MinValue.AddDays(1).AddSeconds(-1);
    /// <summary>Seconds between polls.</summary>
    public int PollingInterval { get; set; } = 60;
    public bool IsProcessNewObjects { get; set; } = true;
    public bool IsProcessPendingBatches { get; set; } = true;
    public bool IsProcessPendingRuleMatching { get; set; } = true;

    /// <summary>Name the service logs its own steps under; such users never become a process's last active user.</summary>
    public string DisplayName => $"Service_{HostName}[{ServiceIndex}]";

    /// <summary>Accounts assigned to this service in the loaded configuration.</summary>
    [NotMapped]
    public List<Guid> MappedAccountIds { get; } = new();
}

public class Accounts
{
    [Key]
    public int Id { get; set; }
    public Guid AccountGuid { get; set; }
    public string? Name { get; set; }
    public Projects? Project { get; set; }
    public string? AccountHost { get; set; }
    public string? AccountUserName { get; set; }
    public string? AccountMailbox { get; set; }
    public string? AccountDomain { get; set; }
    public bool IsActive { get; set; }
    public bool IsApiVisible { get; set; }
    public ComponentBlob? ComponentBlob { get; set; }
    public List<Process> Processes { get; set; } = new();
}

public class Workflows
{
    [Key]
    public int Id { get; set; }
    public Guid ObjectGuid { get; set; }
    public string? Name { get; set; }
    public Projects? Project { get; set; }
    public bool IsActive { get; set; }
    public bool IsApiVisible { get; set; }
    /// <summary>Guids of the accounts using the workflow, separated by ';'.</summary>
    public string? AccountGuids { get; set; }
    public List<Process> Processes { get; set; } = new();
}

public class ExecutionContainers
{
    [Key]
    public int Id { get; set; }
    public Guid ContainerGuid { get; set; }
    public string? Name { get; set; }
    public string? SettingsName { get; set; }
    public RuleContainerTypes ContainerType { get; set; }
    public Projects? Project { get; set; }
    public Accounts? Account { get; set; }
    public bool IsActive { get; set; }
}

public class Profiles
{
    [Key]
    public int Id { get; set; }
    public Guid ProfileGuid { get; set; }
    public string? Name { get; set; }
    public Projects? Project { get; set; }
    public bool IsActive { get; set; }
}

public enum ComponentBlobTypes
{
    StufImportSettings
}

/// <summary>
/// A settings component of a project stored as JSON.
/// </summary>
public class ComponentBlob
{
    [Key]
    public int Id { get; set; }
    public Guid ComponentGuid { get; set; }
    public string? Name { get; set; }
    public ComponentBlobTypes ComponentType { get; set; }
    public string? Data { get; set; }
    public Projects? Project { get; set; }

    public static string ObjectToJsonString(object obj)
    {
        return JsonConvert.SerializeObject(obj, new JsonSerializerSettings
        {
            ContractResolver = new WritablePropertiesOnlyResolver(),
            TypeNameHandling = TypeNameHandling.Auto,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        });
    }
}
