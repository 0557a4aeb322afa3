using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using Agent.Data.Remote;
using Agent.SnmpService.Manager;
using ConfigServer;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The stand-ins the agent's tests run against: the config server (started once, in this
    /// process) and the printers that test.sh starts (colour on 127.0.0.2, mono on 127.0.0.3).
    /// </summary>
    internal static class StandIns
    {
        public const string Colour = "127.0.0.2";
        public const string Mono = "127.0.0.3";
        public static readonly Guid Location = Guid.Parse("3f2b8c1e-6a4d-4e2f-9b71-5c0d8e2a1f47");
        public static readonly string Output = TempFolder();
        private static readonly Lazy<ConfigServerHost> LazyServer = new Lazy<ConfigServerHost>(() =>
        {
            ConfigServerHost server = null;
            OnOwnThread(() => server = new ConfigServerHost(18733, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"), Output));
            return server;
        });
        private static readonly MemoryAppender Log = StartLog();

        public static ConfigServerHost Server { get { return LazyServer.Value; } }

        /// <summary>
        /// A connection to the config server stand-in, for its one location.
        /// </summary>
        public static ConfigConnection Connection(Uri server = null)
        {
            return new ConfigConnection { LocationGuid = Location, ServerUri = server ?? Server.ServiceUri, ProxyType = ProxyType.None };
        }

        /// <summary>
        /// The agent's data folder with a config file for the stand-in and no poll.db.
        /// </summary>
        public static EnvironmentSettings FreshDataFolder()
        {
            var settings = new EnvironmentSettings();
            settings.SetConfigConnection(Connection());
            File.Delete(settings.GetFullFilePath("poll.db"));
            return new EnvironmentSettings();
        }

        public static string TempFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "agent-tests-" + Guid.NewGuid())).FullName;
        }

        /// <summary>
        /// Runs the action on a thread of its own and waits for it. Opening a WCF host under Mono
        /// leaves an ambient transaction on the opening thread, in which SQLite connections opened
        /// later on that thread would enlist; the service's own start runs on a thread of its own too.
        /// </summary>
        public static void OnOwnThread(Action action)
        {
            var thread = new Thread(() => action());
            thread.Start();
            thread.Join();
        }

        public static void WaitFor(Func<bool> condition, int seconds = 60)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "Timed out waiting");
                Thread.Sleep(200);
            }
        }

        public static bool Logged(string message)
        {
            return Logged(message, 0);
        }

        /// <summary>
        /// True when more than that many log lines hold the message.
        /// </summary>
        public static bool Logged(string message, int times)
        {
            return Count(message) > times;
        }

        /// <summary>
        /// How many log lines hold the message.
        /// </summary>
        public static int Count(string message)
        {
            return Log.GetEvents().Count(e => e.RenderedMessage.Contains(message));
        }

        private static MemoryAppender StartLog()
        {
            var memory = new MemoryAppender { Threshold = Level.Info };
            BasicConfigurator.Configure(memory);
            return memory;
        }

        /// <summary>
        /// The rows a query on a database file gives, each as its columns' text.
        /// </summary>
        public static string[][] Query(string dbFile, string sql)
        {
            using (var connection = new SQLiteConnection("Data Source=" + dbFile))
            {
                connection.Open();
                using (var command = new SQLiteCommand(sql, connection))
                using (var reader = command.ExecuteReader())
                {
                    var rows = new System.Collections.Generic.List<string[]>();
                    while (reader.Read())
                        rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader[i])).ToArray());
                    return rows.ToArray();
                }
            }
        }
    }
}
