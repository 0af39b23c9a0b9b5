/*
 * Stand-in for the Microsoft.Web.Administration configuration classes (Configuration,
 * ConfigurationSection, ConfigurationElement and its collections), each a view over an element of
 * the applicationHost.config file the ServerManager stand-in loaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ConfigurationElement
    {
        internal ConfigurationElement(XElement element)
        {
            Element = element;
        }

        internal XElement Element { get; }

        public string ElementTagName => Element.Name.LocalName;

        /// <summary>
        /// Null when the attribute is not set.
        /// </summary>
        public object GetAttributeValue(string attributeName) => Element.Attribute(attributeName)?.Value;

        public void SetAttributeValue(string attributeName, object value)
        {
            Element.SetAttributeValue(attributeName, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The "add" entries of this element, as in &lt;applicationPools&gt;.
        /// </summary>
        public ConfigurationElementCollection GetCollection() => new ConfigurationElementCollection(Element);

        /// <summary>
        /// The "add" entries of the named child element, as in &lt;environmentVariables&gt;; the child
        /// is created when it is not there yet.
        /// </summary>
        public ConfigurationElementCollection GetCollection(string collectionName) => new ConfigurationElementCollection(Child(Element, collectionName));

        internal static XElement Child(XElement parent, string name)
        {
            var child = parent.Element(name);
            if (child == null)
            {
                child = new XElement(name);
                parent.Add(child);
            }

            return child;
        }
    }

    public abstract class ConfigurationElementCollectionBase<T> : ConfigurationElement, IEnumerable<T> where T : ConfigurationElement
    {
        private readonly string _itemTagName;

        internal ConfigurationElementCollectionBase(XElement element, string itemTagName) : base(element)
        {
            _itemTagName = itemTagName;
        }

        internal abstract T Wrap(XElement item);

        public T CreateElement(string elementTagName) => Wrap(new XElement(elementTagName));

        public T Add(T element)
        {
            Element.Add(element.Element);
            return element;
        }

        public void Remove(T element)
        {
            element.Element.Remove();
        }

        public IEnumerator<T> GetEnumerator() => Element.Elements(_itemTagName).Select(Wrap).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ConfigurationElementCollection : ConfigurationElementCollectionBase<ConfigurationElement>
    {
        internal ConfigurationElementCollection(XElement element) : base(element, "add")
        {
        }

        internal override ConfigurationElement Wrap(XElement item) => new ConfigurationElement(item);
    }

    public sealed class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XElement element) : base(element)
        {
        }
    }

    public sealed class Configuration
    {
        private readonly XElement _root;

        internal Configuration(XElement root)
        {
            _root = root;
        }

        /// <summary>
        /// A section by its path below &lt;configuration&gt;, e.g.
        /// "system.applicationHost/applicationPools"; an absent section is created empty.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath) =>
            new ConfigurationSection(sectionPath.Split('/').Aggregate(_root, ConfigurationElement.Child));
    }
}
