// Stand-in for Topshelf: runs the configured service in the console until Ctrl+C.
using Topshelf.HostConfigurators;

namespace Topshelf;

/// <summary>
/// Configures, starts and stops one service in the console.
/// </summary>
public static class HostFactory
{
    /// <summary>
    /// Applies the configuration, starts the service, waits for Ctrl+C, then stops it.
    /// </summary>
    /// <returns>0 when the service started and stopped, else 1.</returns>
    public static int Run(Action<HostConfigurator> configure)
    {
        HostConfigurator host = new();
        configure(host);

        ServiceControl service = host.ServiceFactory();
        HostControl control = new ConsoleHostControl();
        using ManualResetEventSlim stopRequested = new();
        ConsoleCancelEventHandler onCancel = (sender, e) =>
        {
            // The process is kept alive so the service can be stopped in order.
            e.Cancel = true;
            stopRequested.Set();
        };
        Console.CancelKeyPress += onCancel;

        try
        {
            host.Log($"Starting {host.ServiceName}: {host.Description}");
            // Recovery and delayed automatic start are settings of the Windows service manager.
            host.Log($"Not applied without a service manager: restart after {host.RestartDelay}, delayed automatic start {host.DelayedAutoStart}");
            if (!service.Start(control))
            {
                host.Log($"{host.ServiceName} failed to start");
                return 1;
            }
            host.Log($"{host.ServiceName} started; press Ctrl+C to stop");

            stopRequested.Wait();
            host.Log($"Stopping {host.ServiceName}");
            bool stopped = service.Stop(control);
            host.Log(stopped ? $"{host.ServiceName} stopped" : $"{host.ServiceName} failed to stop");
            return stopped ? 0 : 1;
        }
        finally
        {
            Console.CancelKeyPress -= onCancel;
        }
    }

    private class ConsoleHostControl : HostControl
    {
    }
}
