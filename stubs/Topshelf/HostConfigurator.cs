// Stand-in for Topshelf: the settings that the program gives the host.
namespace Topshelf.HostConfigurators;

/// <summary>
/// Collects the service, its name and description, and its service manager settings.
/// </summary>
public class HostConfigurator
{
    internal Func<ServiceControl> ServiceFactory;
    internal string ServiceName;
    internal string Description;
    internal TimeSpan? RestartDelay;
    internal bool DelayedAutoStart;
    internal Action<string> Log = Console.WriteLine;

    public void Service<T>() where T : ServiceControl, new()
    {
        ServiceFactory = () => new T();
    }

    public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure)
    {
        ServiceRecoveryConfigurator recovery = new();
        configure(recovery);
        RestartDelay = recovery.RestartDelay;
    }

    public void SetServiceName(string name)
    {
        ServiceName = name;
    }

    public void StartAutomaticallyDelayed()
    {
        DelayedAutoStart = true;
    }

    public void SetDescription(string description)
    {
        Description = description;
    }
}

/// <summary>
/// What the service manager does when the service fails.
/// </summary>
public class ServiceRecoveryConfigurator
{
    internal TimeSpan? RestartDelay;

    public void RestartService(TimeSpan delay)
    {
        RestartDelay = delay;
    }
}
