/*
 * Runs replication as a Topshelf service. Start launches ClsReplicateBase.Go on a background task
 * and returns at once. Stop sets Program.exitNow, then blocks until every started task has
 * finished.
 */
using System;
using System.Threading.Tasks;

using Topshelf;
using log4net;


using static kmSqlReplicate.ClassObj.ClsDeclarations;

namespace kmSqlReplicate.ClassObj;

internal class ServiceMain : ServiceControl
{
    
    public bool Start(HostControl hostControl)
    {
        _tasks.Add(Task.Run(() =>
        {
            ClsReplicateBase r = new ClsReplicateBase();
            r.Go();
        }));

        return true;
    }
    
    public bool Stop(HostControl hostControl)
    {
        // The shared exit flag is set before waiting on the tasks.
        Program.exitNow = true;

        Task.WaitAll(_tasks.ToArray());
        Console.WriteLine("I've Successfully Killed All Tasks!");
        
        return true;
    }

    /// <summary>
    /// Holds each task that Start launches, so Stop can wait on all of them.
    /// </summary>
    private System.Collections.Concurrent.ConcurrentBag<Task> _tasks = new();

    internal ILog appLog = LogManager.GetLogger(Program.AppName);
}
