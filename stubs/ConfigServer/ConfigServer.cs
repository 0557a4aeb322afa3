// Stand-in for the central config server, which is not part of this code and can't be had here.
// It serves each location's settings, the poll task definitions and the vendor table from the
// files in its data folder, writes what agents upload to its output folder, and serves the
// auto-update descriptor and installer from data/updates over plain HTTP on the same host and port.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Threading;
using System.Xml;
using Server.Data;
using Server.Data.PollTasks;
using Shared.Interfaces;

namespace ConfigServer
{
    public static class Program
    {
        /// <summary>
        /// ConfigServer.exe [port [output folder]]: port 8733 and ./output unless given.
        /// </summary>
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8733;
            var output = args.Length > 1 ? args[1] : "output";
            using (var server = new ConfigServerHost(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"), output))
            {
                Console.WriteLine("Config service at {0}, files at {1}; output in {2}", server.ServiceUri, server.FilesUri, Path.GetFullPath(output));
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }

    public class ConfigServerHost : IDisposable
    {
        private readonly ServiceHost _service;
        private readonly HttpListener _files = new HttpListener();
        private readonly string _updates;

        public ConfigServerHost(int port, string dataFolder, string outputFolder)
        {
            Directory.CreateDirectory(outputFolder);
            FilesUri = new Uri("http://127.0.0.1:" + port + "/");
            ServiceUri = new Uri(FilesUri, "ConfigService");
            _updates = Path.Combine(dataFolder, "updates");

            _service = new ServiceHost(new ConfigService(dataFolder, outputFolder), ServiceUri);
            _service.AddServiceEndpoint(typeof(INewAgentConfigService), new BasicHttpBinding { MaxReceivedMessageSize = 16 * 1024 * 1024 }, "");
            _service.Open();

            _files.Prefixes.Add("http://*:" + port + "/");
            _files.Start();
            new Thread(ServeFiles) { IsBackground = true }.Start();
        }

        public Uri ServiceUri { get; private set; }

        public Uri FilesUri { get; private set; }

        private void ServeFiles()
        {
            while (_files.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _files.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                var file = Path.Combine(_updates, Path.GetFileName(context.Request.Url.LocalPath));
                if (File.Exists(file))
                {
                    var bytes = File.ReadAllBytes(file);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _files.Close();
            _service.Close();
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class ConfigService : INewAgentConfigService
    {
        private readonly string _data;
        private readonly string _output;
        private int _uploads;

        public ConfigService(string dataFolder, string outputFolder)
        {
            _data = dataFolder;
            _output = outputFolder;
        }

        private T Read<T>(string file)
        {
            using (var reader = XmlReader.Create(Path.Combine(_data, file)))
                return (T)new DataContractSerializer(typeof(T)).ReadObject(reader);
        }

        /// <summary>
        /// One readable XML file per upload: name-time-number.xml.
        /// </summary>
        private void Write<T>(string name, T upload)
        {
            name = string.Format("{0}-{1:yyyyMMdd-HHmmss}-{2}.xml", name, DateTime.Now, Interlocked.Increment(ref _uploads));
            using (var writer = XmlWriter.Create(Path.Combine(_output, name), new XmlWriterSettings { Indent = true }))
                new DataContractSerializer(typeof(T)).WriteObject(writer, upload);
        }

        private void Record(string call, Guid location)
        {
            var line = string.Format("{0:s} {1} {2}", DateTime.Now, call, location);
            Console.WriteLine(line);
            File.AppendAllText(Path.Combine(_output, "autoupdate.log"), line + Environment.NewLine);
        }

        /// <summary>
        /// data/locations/GUID.xml, or null for a location that has no file.
        /// </summary>
        public Location GetLocationSettings(Guid location)
        {
            var file = Path.Combine("locations", location + ".xml");
            return File.Exists(Path.Combine(_data, file)) ? Read<Location>(file) : null;
        }

        /// <summary>
        /// The definitions in data/readers.xml whose OidPrefix starts the sysObjectId, arc by arc.
        /// </summary>
        public List<PollTaskDefinition> GetReadersFor(string printerKey, string sysObjectId)
        {
            var arcs = sysObjectId.Split('.');
            return Read<List<PollTaskDefinition>>("readers.xml")
                .Where(r => r.OidPrefix.Split('.').Select((arc, i) => i < arcs.Length && arcs[i] == arc).All(same => same))
                .ToList();
        }

        /// <summary>
        /// data/vendors.txt, one "enterprise number=name" a line.
        /// </summary>
        public Dictionary<string, string> GetVendors()
        {
            return File.ReadAllLines(Path.Combine(_data, "vendors.txt"))
                .Where(line => line.Contains("="))
                .Select(line => line.Split(new[] { '=' }, 2))
                .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim());
        }

        public void UploadLocationReport(Guid location, ReportData report)
        {
            Write("data-report-" + location, report);
        }

        public void UploadLocationDtoReport(Guid location, _valrevel.SnmpReportDto.Report report)
        {
            Write("report-" + location, report);
        }

        public void UploadLocationPrinterModels(IList<PrinterModel> discoveredPrinterModels)
        {
            Write("models", discoveredPrinterModels.ToList());
        }

        public void AutoUpdateStarted(Guid location)
        {
            Record("AutoUpdateStarted", location);
        }

        public void AutoUpdateFinished(Guid location)
        {
            Record("AutoUpdateFinished", location);
        }
    }
}
