/*
 * Sets up logging and then runs the replication work in one of two ways. log4net is configured
 * from log4net.config in the application's base directory, and every log entry is tagged with the
 * application name. If a debugger is attached, ClsReplicateBase runs directly on the current
 * thread. Otherwise Topshelf hosts ServiceMain as a Windows service with delayed automatic start
 * and a restart on failure. Test1 is a separate SMO routine that scripts one table under several
 * option sets and then scripts the tables it depends on.
 */
using log4net;
using log4net.Config;
using log4net.Repository;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Management.Smo;
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using kmSqlReplicate.ClassObj;
using Topshelf;
using Topshelf.HostConfigurators;
using Topshelf.Log4Net;
using kmSqlReplicate.DataObjClasses;
using System.Data;
using System.Diagnostics.CodeAnalysis;

namespace kmSqlReplicate
{
    class Program
    {
        /// <summary>
        /// Base directory of the running application; Main combines it with "log4net.config" to
        /// find the logging configuration.
        /// </summary>
        internal static String AppPath = AppDomain.CurrentDomain.BaseDirectory.Trim();
        internal static String AppName = AppDomain.CurrentDomain.FriendlyName.Trim();
        internal static String MachineName = Environment.MachineName.Trim();
        internal static String ProgramVersion = string.Empty;
        internal static bool exitNow = false;


        private static void Main(string[] args)
        {
            // Logging must be configured here, before anything else runs, so that every logger
            // created later picks up the configured appenders.
            ILoggerRepository rep = LogManager.GetRepository(Assembly.GetEntryAssembly());

            XmlConfigurator.Configure(rep, new FileInfo(Path.Combine(AppPath, "log4net.config")));
            // Exposes the application name as a global log4net property, so layouts can print it
            // with %property{Application}.
            GlobalContext.Properties["Application"] = AppName;

            // Fills ProgramVersion once at startup so any later code can read it.
            SetProgramVersion();

            // This path skips Topshelf entirely, and Main returns as soon as Go returns.
            if (Debugger.IsAttached)
            {
                ClsReplicateBase replicate = new ClsReplicateBase();
                replicate.Go();
            }
            else
            {
                // Topshelf reads the command line (run, install, start and so on) and blocks until
                // the service host stops.
                var exitCode = HostFactory.Run(x =>
                {
                    x.Service<ServiceMain>();
                    x.EnableServiceRecovery(r =>
                    {
                        // Recovery action registered with the service control manager: after a
                        // failure, the service is restarted 15 seconds later.
                        r.RestartService(TimeSpan.FromSeconds(15)); //restart the service after 15 seconds
                    });
                    x.SetServiceName("kmSqlReplicate");
                    x.StartAutomaticallyDelayed();
                    x.SetDescription("Will handle replicating of tables in SQL between two servers.");
                    x.UseLog4Net();
                });
            }
        }


        private static void SetProgramVersion()
        {
            // The date shown in the version string is the last write time of the executable file.
            string Filename = Process.GetCurrentProcess().MainModule.FileName;
            FileInfo fi = new FileInfo(Filename);

            // The date format "d-MMM-yyyy" gives the day without a leading zero and an abbreviated
            // month name after the version.
            ProgramVersion = string.Format("{0} ({1:d-MMM-yyyy})", FileVersionOf(Filename), fi.LastWriteTime);
        }

        internal static Version FileVersionOf(string Filename)
        {
            try
            {
                FileVersionInfo vi = FileVersionInfo.GetVersionInfo(Filename);
                string VersionString = string.Format("{0}.{1}.{2}.{3}", vi.ProductMajorPart, vi.ProductMinorPart, vi.ProductBuildPart, vi.ProductPrivatePart);
                return new Version(VersionString);
            }
            catch (Exception ex)
            {
                // Any failure, such as unreadable version info, falls back to version 1.0 instead
                // of failing startup.
                return new Version("1.0");
            }
        }


        internal static void Test1()
        {
            // SortedDictionary enumerates in ascending byte key, so the scripts come out in the
            // numeric order of the DBScriptEnums values and not in the order they are written
            // here.
            SortedDictionary<byte, ScriptingOptions> collections = new SortedDictionary<byte, ScriptingOptions>()
            {
                    { (byte)DBScriptEnums.DropObj,
                        new ScriptingOptions() {
                            Default = true,
                            ScriptDrops = true,
                            IncludeIfNotExists = true
                        }
                    },

                    { (byte)DBScriptEnums.Create,
                        new ScriptingOptions()
                        {
                            Default = true,
                            NoIdentities = false,
                           ScriptDrops = false,
                            ScriptOwner = false,
                            NoFileGroup = false,
                            NoIndexPartitioningSchemes = true,
                            NoTablePartitioningSchemes = true,
                            DriDefaults = true
                        }
                    },

                    { (byte)DBScriptEnums.Index,
                        new ScriptingOptions()
                        {
                            Default = false,
                            DriPrimaryKey = true,
                            Indexes = true,
                            ScriptOwner = false,
                            NoFileGroup = false,
                            NoIndexPartitioningSchemes = true,
                            NoTablePartitioningSchemes = true,
                            ScriptForCreateDrop = true
                        }
                    },

                    { (byte)DBScriptEnums.Permissions,
                        new ScriptingOptions()
                        {
                            Default = false,
                            Permissions = true,
                        }
                    }
                };

            StringBuilder str = new StringBuilder();

            using (SqlConnection cnt = new SqlConnection(string.Format("Server={0};Database={1};Integrated Security=SSPI;TrustServerCertificate=True;", "dbhost.example", "MyCarHQ")))
            {
                cnt.Open();
                // SMO reuses the already open SqlConnection through ServerConnection instead of
                // opening its own.
                Server sqlserver = new Server(new ServerConnection(cnt));
                Database db = sqlserver.Databases["MyCarHQ"];

                // Looks up the table by name and schema.
                Table tb = db.Tables["ConversationMaster", "conv"];

                foreach (KeyValuePair<byte, ScriptingOptions> KeyPair in collections)
                {
                    // Script returns a StringCollection. Its statements are joined with newlines,
                    // and each option set's output ends with a GO batch separator.
                    str.Append(string.Join("\n", tb.Script(KeyPair.Value).Cast<string>().ToArray()));
                    str.AppendLine("\nGO\n");
                }

                Console.WriteLine(str.ToString());
                // Pauses until Enter is pressed before the dependency walk starts.
                Console.ReadLine();


                Scripter scripter = new Scripter(sqlserver);
                scripter.Options = collections[(byte)DBScriptEnums.Create];
                DependencyWalker dw = new DependencyWalker(sqlserver);
                // Passing true discovers the objects the table depends on. WalkDependencies then
                // orders them so that dependencies come before the objects that need them.
                DependencyTree tree = dw.DiscoverDependencies(new SqlSmoObject[] { tb }, true);
                DependencyCollection depcoll = dw.WalkDependencies(tree);

                foreach (DependencyCollectionNode dep in depcoll)
                {
                    // Only tables are scripted; views, functions and other dependency types are
                    // skipped.
                    if (dep.Urn.Type != "Table")
                        continue;
                    foreach (string st in scripter.Script(new Urn[] { dep.Urn }))
                        Console.WriteLine(st);
                }
            }
        }
    }

}
