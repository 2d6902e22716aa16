// Stand-in for Topshelf: the service contract that a hosted service implements.
namespace Topshelf;

/// <summary>
/// A service that the host starts and stops.
/// </summary>
public interface ServiceControl
{
    bool Start(HostControl hostControl);

    bool Stop(HostControl hostControl);
}

/// <summary>
/// The host, as handed to the service.
/// </summary>
public interface HostControl
{
}
