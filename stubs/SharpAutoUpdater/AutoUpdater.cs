// Stand-in for the outside library SharpAutoUpdater (not served by any registry here), written
// from the agent's calls. The update descriptor is the plainest XML that names a version and the
// installer's address (absolute, or relative to the descriptor):
//   <update><version>2.1.0.0</version><url>agent-setup.msi</url></update>
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Xml.Linq;

namespace SharpAutoUpdater
{
    public class AutoUpdater
    {
        private readonly string _configUrl;

        public AutoUpdater(string configUrl)
        {
            _configUrl = configUrl;
        }

        public bool ProxyEnabled { get; set; }
        public string ProxyURL { get; set; }
        public string LoginUserName { get; set; }
        public string LoginUserPass { get; set; }

        /// <summary>
        /// Raised once the descriptor is read: true when it offers a newer version.
        /// </summary>
        public event Action<bool> OnConfigFileDownloaded;

        /// <summary>
        /// Raised with the local path of the downloaded installer.
        /// </summary>
        public event Action<string> OnAutoUpdateFileDownloadComplete;

        /// <summary>
        /// Raised with a message and the exception when any step fails, the handlers' included.
        /// </summary>
        public event Action<string, Exception> OnAutoUpdateError;

        /// <summary>
        /// The version the last descriptor offered.
        /// </summary>
        public Version LatestConfigVersion { get; private set; }

        /// <summary>
        /// The running program's version.
        /// </summary>
        public Version CurrentAppVersion
        {
            get { return (Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly()).GetName().Version; }
        }

        /// <summary>
        /// Reads the descriptor and, when it offers a newer version than the running program's,
        /// downloads the installer into a temporary folder. Reports through the events and never
        /// throws.
        /// </summary>
        public void TryUpdate()
        {
            try
            {
                using (var client = new WebClient())
                {
                    if (ProxyEnabled)
                        client.Proxy = new WebProxy(ProxyURL) { Credentials = LoginUserName == null ? null : new NetworkCredential(LoginUserName, LoginUserPass) };

                    var descriptor = XElement.Parse(client.DownloadString(_configUrl));
                    LatestConfigVersion = new Version(descriptor.Element("version").Value);
                    var newer = LatestConfigVersion > CurrentAppVersion;
                    if (OnConfigFileDownloaded != null)
                        OnConfigFileDownloaded(newer);
                    if (!newer)
                        return;

                    var installer = new Uri(new Uri(_configUrl), descriptor.Element("url").Value);
                    var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SharpAutoUpdater")).FullName;
                    var path = Path.Combine(folder, Path.GetFileName(installer.LocalPath));
                    client.DownloadFile(installer, path);
                    if (OnAutoUpdateFileDownloadComplete != null)
                        OnAutoUpdateFileDownloadComplete(path);
                }
            }
            catch (Exception e)
            {
                if (OnAutoUpdateError != null)
                    OnAutoUpdateError("Auto update failed: " + e.Message, e);
            }
        }
    }
}
