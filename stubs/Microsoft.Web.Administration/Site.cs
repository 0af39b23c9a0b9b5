/*
 * Stand-in for the Microsoft.Web.Administration site classes (Site, Application, VirtualDirectory
 * and their collections), views over &lt;sites&gt; of the applicationHost.config file.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class SiteCollection : ConfigurationElementCollectionBase<Site>
    {
        internal SiteCollection(XElement element) : base(element, "site")
        {
        }

        internal override Site Wrap(XElement item) => new Site(item);
    }

    public sealed class Site : ConfigurationElement
    {
        internal Site(XElement element) : base(element)
        {
        }

        public string Name => Element.Attribute("name")?.Value;

        public ApplicationCollection Applications => new ApplicationCollection(Element);
    }

    public sealed class ApplicationCollection : ConfigurationElementCollectionBase<Application>
    {
        internal ApplicationCollection(XElement element) : base(element, "application")
        {
        }

        internal override Application Wrap(XElement item) => new Application(item);
    }

    public sealed class Application : ConfigurationElement
    {
        internal Application(XElement element) : base(element)
        {
        }

        public string Path => Element.Attribute("path")?.Value;

        /// <summary>
        /// As IIS inherits it: the application's own pool, else the applicationDefaults of its site,
        /// else those of &lt;sites&gt;, else DefaultAppPool.
        /// </summary>
        public string ApplicationPoolName =>
            Element.Attribute("applicationPool")?.Value
            ?? Element.Parent?.Element("applicationDefaults")?.Attribute("applicationPool")?.Value
            ?? Element.Parent?.Parent?.Element("applicationDefaults")?.Attribute("applicationPool")?.Value
            ?? "DefaultAppPool";

        public VirtualDirectoryCollection VirtualDirectories => new VirtualDirectoryCollection(Element);
    }

    public sealed class VirtualDirectoryCollection : ConfigurationElementCollectionBase<VirtualDirectory>
    {
        internal VirtualDirectoryCollection(XElement element) : base(element, "virtualDirectory")
        {
        }

        /// <summary>
        /// The virtual directory with this path, or null.
        /// </summary>
        public VirtualDirectory this[string path] => this.FirstOrDefault(d => string.Equals(d.Path, path, StringComparison.OrdinalIgnoreCase));

        internal override VirtualDirectory Wrap(XElement item) => new VirtualDirectory(item);
    }

    public sealed class VirtualDirectory : ConfigurationElement
    {
        internal VirtualDirectory(XElement element) : base(element)
        {
        }

        public string Path => Element.Attribute("path")?.Value;

        public string PhysicalPath => Element.Attribute("physicalPath")?.Value;
    }
}
