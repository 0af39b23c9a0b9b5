/*
 * Stand-in for Microsoft.Web.Administration.ServerManager. Instead of
 * %windir%\system32\inetsrv\config\applicationHost.config it reads the file that the environment
 * setting Elrolix_IISConfigPath names (same shape: configuration/system.applicationHost with
 * applicationPools and sites), when first used, and CommitChanges writes it back.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class ServerManager : IDisposable
    {
        public const string ConfigPathSetting = "Elrolix_IISConfigPath";

        private string _path;
        private XDocument _document;

        private XDocument Document
        {
            get
            {
                if (_document == null)
                {
                    _path = Environment.GetEnvironmentVariable(ConfigPathSetting);
                    if (string.IsNullOrEmpty(_path) || !File.Exists(_path))
                    {
                        throw new FileNotFoundException($"IIS is not configured here: {ConfigPathSetting} names no applicationHost.config file.", _path);
                    }

                    _document = XDocument.Load(_path);
                }

                return _document;
            }
        }

        private XElement ApplicationHost => ConfigurationElement.Child(Document.Root, "system.applicationHost");

        public SiteCollection Sites => new SiteCollection(ConfigurationElement.Child(ApplicationHost, "sites"));

        public ApplicationPoolCollection ApplicationPools => new ApplicationPoolCollection(ConfigurationElement.Child(ApplicationHost, "applicationPools"));

        public Configuration GetApplicationHostConfiguration() => new Configuration(Document.Root);

        public void CommitChanges()
        {
            Document.Save(_path);
        }

        /// <summary>
        /// Does nothing in this stub, unlike the library's ServerManager, whose Dispose releases
        /// the configuration it opened; here the loaded document stays held by the instance.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
