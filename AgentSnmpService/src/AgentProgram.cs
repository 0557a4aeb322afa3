namespace Agent.SnmpService
{
    using System;
    using System.Linq;
    using System.ServiceProcess;
    using Agent.SnmpService.Manager;

    /// <summary>
    /// The agent's start: runs the service as a Windows service (mono-service here), or with
    /// --console in the terminal until Enter is pressed.
    /// </summary>
    public static class AgentProgram
    {
        public static AgentSnmpService Service { get; private set; }

        public static PrinterManager PrinterManager { get; private set; }

        /// <summary>
        /// Reads the config file and opens poll.db in the settings' data folder, and joins the
        /// printer manager and the service on them.
        /// </summary>
        public static void Create(EnvironmentSettings settings)
        {
            settings.ReadConfiguration();
            var database = new Database(settings);
            PrinterManager = new PrinterManager(database);
            Service = new AgentSnmpService(settings, PrinterManager, database);
        }

        public static void Main(string[] args)
        {
            log4net.Config.XmlConfigurator.Configure();
            Create(new EnvironmentSettings());
            if (!args.Contains("--console"))
            {
                ServiceBase.Run(new ServiceWrapper(Service));
                return;
            }

            Service.OnStart(args);
            Console.WriteLine("Agent started, press Enter to stop it.");
            Console.ReadLine();
            Service.OnStop();
        }
    }
}
