// Stand-in for SharePoint Server: feature definitions installed from feature.xml, activation and receivers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum SPFeatureScope
    {
        Farm,
        WebApplication,
        Site,
        Web
    }

    public partial class SPFeatureProperty
    {
        public SPFeatureProperty(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public string Value { get; set; }
    }

    public partial class SPFeaturePropertyCollection : IEnumerable<SPFeatureProperty>
    {
        private readonly List<SPFeatureProperty> properties = new List<SPFeatureProperty>();

        /// <summary>The property with this key, or null.</summary>
        public SPFeatureProperty this[string key]
        {
            get { return properties.Find(p => p.Name.Equals(key, StringComparison.OrdinalIgnoreCase)); }
        }

        public int Count
        {
            get { return properties.Count; }
        }

        public void Add(SPFeatureProperty property)
        {
            properties.Add(property);
        }

        public IEnumerator<SPFeatureProperty> GetEnumerator()
        {
            return properties.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>An installed feature, read from its feature.xml.</summary>
    public partial class SPFeatureDefinition
    {
        private readonly string receiverAssembly;
        private readonly string receiverClass;

        /// <summary>
        /// Only the Id, Title, Scope and receiver attributes and the Property elements are read.
        /// Element manifests and activation dependencies are ignored, so activating provisions no
        /// files or lists and checks no dependencies, unlike SharePoint, which deploys a feature's
        /// elements and enforces its dependencies.
        /// </summary>
        internal SPFeatureDefinition(string featureXmlPath)
        {
            XElement feature = XElement.Load(featureXmlPath);
            XNamespace ns = feature.Name.Namespace;
            Id = new Guid((string)feature.Attribute("Id"));
            DisplayName = (string)feature.Attribute("Title");
            Scope = (SPFeatureScope)Enum.Parse(typeof(SPFeatureScope), (string)feature.Attribute("Scope"), true);
            receiverAssembly = (string)feature.Attribute("ReceiverAssembly");
            receiverClass = (string)feature.Attribute("ReceiverClass");
            Properties = new SPFeaturePropertyCollection();
            foreach (XElement property in feature.Descendants(ns + "Property"))
                Properties.Add(new SPFeatureProperty((string)property.Attribute("Key"), (string)property.Attribute("Value")));
        }

        public Guid Id { get; private set; }
        public string DisplayName { get; private set; }
        public SPFeatureScope Scope { get; private set; }
        public SPFeaturePropertyCollection Properties { get; private set; }

        /// <summary>A new instance of the feature's receiver class, or null when it has none.</summary>
        internal SPFeatureReceiver CreateReceiver()
        {
            if (string.IsNullOrEmpty(receiverClass)) return null;
            // Only the simple name before the first comma is used, so the version and public key
            // token are ignored. SharePoint loads the receiver by its full assembly name.
            string assemblyName = receiverAssembly.Split(',')[0].Trim();
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == assemblyName)
                ?? Assembly.Load(new AssemblyName(assemblyName));
            return (SPFeatureReceiver)Activator.CreateInstance(assembly.GetType(receiverClass, true));
        }
    }

    /// <summary>The features installed in the farm.</summary>
    public partial class SPFeatureDefinitionCollection : IEnumerable<SPFeatureDefinition>
    {
        private readonly Dictionary<Guid, SPFeatureDefinition> definitions = new Dictionary<Guid, SPFeatureDefinition>();

        internal SPFeatureDefinitionCollection()
        {
        }

        /// <summary>The installed feature with this id, or null.</summary>
        public SPFeatureDefinition this[Guid featureId]
        {
            get
            {
                SPFeatureDefinition definition;
                lock (Store.Sync) definitions.TryGetValue(featureId, out definition);
                return definition;
            }
        }

        /// <summary>Installs the feature a feature.xml describes; force replaces one installed with the same id.</summary>
        public SPFeatureDefinition Add(string featureXmlPath, Guid solutionId, bool force)
        {
            // The solution id is ignored, and no receiver's FeatureInstalled runs here, unlike
            // SharePoint, which calls FeatureInstalled when a feature is installed.
            SPFeatureDefinition definition = new SPFeatureDefinition(featureXmlPath);
            lock (Store.Sync)
            {
                if (definitions.ContainsKey(definition.Id) && !force)
                    throw new SPException("A feature with ID " + definition.Id + " has already been installed in this farm. Use the force attribute to explicitly re-install the feature.");
                definitions[definition.Id] = definition;
            }
            return definition;
        }

        public IEnumerator<SPFeatureDefinition> GetEnumerator()
        {
            lock (Store.Sync) return new List<SPFeatureDefinition>(definitions.Values).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>A feature active on a web or site collection; Parent is the SPWeb or SPSite handle it was reached through.</summary>
    public partial class SPFeature
    {
        internal SPFeature(SPFeatureDefinition definition, object parent)
        {
            Definition = definition;
            Parent = parent;
        }

        public Guid DefinitionId
        {
            get { return Definition.Id; }
        }

        public SPFeatureDefinition Definition { get; private set; }
        public object Parent { get; private set; }
    }

    /// <summary>The features active on a web or site collection (enumerates a snapshot).</summary>
    public partial class SPFeatureCollection : IEnumerable<SPFeature>
    {
        private readonly object parent;
        private readonly Dictionary<Guid, SPFeatureDefinition> active;
        private readonly SPFeatureScope scope;

        internal SPFeatureCollection(object parent, Dictionary<Guid, SPFeatureDefinition> active, SPFeatureScope scope)
        {
            this.parent = parent;
            this.active = active;
            this.scope = scope;
        }

        /// <summary>The active feature with this definition id, or null.</summary>
        public SPFeature this[Guid featureId]
        {
            get
            {
                SPFeatureDefinition definition;
                lock (Store.Sync) active.TryGetValue(featureId, out definition);
                return definition == null ? null : new SPFeature(definition, parent);
            }
        }

        public int Count
        {
            get { lock (Store.Sync) return active.Count; }
        }

        public SPFeature Add(Guid featureId)
        {
            return Add(featureId, false);
        }

        /// <summary>Activates an installed feature here, then runs its receiver's FeatureActivated; force activates again.</summary>
        public SPFeature Add(Guid featureId, bool force)
        {
            SPFeatureDefinition definition = SPFarm.Local.FeatureDefinitions[featureId];
            if (definition == null)
                throw new SPException("Feature '" + featureId + "' is not installed in this farm, and can not be added to this scope.");
            if (definition.Scope != scope)
                throw new SPException("Feature '" + definition.DisplayName + "' is scoped to " + definition.Scope + " and can not be activated on a " + scope + ".");
            lock (Store.Sync)
            {
                if (active.ContainsKey(featureId) && !force)
                    throw new SPException("Feature '" + definition.DisplayName + "' (ID: " + featureId + ") is already activated at this scope.");
                active[featureId] = definition;
            }
            SPFeature feature = new SPFeature(definition, parent);
            try
            {
                SPFeatureReceiver receiver = definition.CreateReceiver();
                if (receiver != null) receiver.FeatureActivated(new SPFeatureReceiverProperties(feature));
            }
            catch
            {
                lock (Store.Sync) active.Remove(featureId);
                throw;
            }
            return feature;
        }

        /// <summary>Runs the receiver's FeatureDeactivating, then deactivates the feature here.</summary>
        public void Remove(Guid featureId)
        {
            SPFeature feature = this[featureId];
            if (feature == null)
                throw new SPException("Feature with the Id '" + featureId + "' is not activated at this scope.");
            SPFeatureReceiver receiver = feature.Definition.CreateReceiver();
            if (receiver != null) receiver.FeatureDeactivating(new SPFeatureReceiverProperties(feature));
            lock (Store.Sync) active.Remove(featureId);
        }

        public IEnumerator<SPFeature> GetEnumerator()
        {
            List<SPFeatureDefinition> definitions;
            lock (Store.Sync) definitions = new List<SPFeatureDefinition>(active.Values);
            return definitions.ConvertAll(d => new SPFeature(d, parent)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public abstract class SPFeatureReceiver
    {
        public abstract void FeatureActivated(SPFeatureReceiverProperties properties);
        public abstract void FeatureDeactivating(SPFeatureReceiverProperties properties);
        public abstract void FeatureInstalled(SPFeatureReceiverProperties properties);
        public abstract void FeatureUninstalling(SPFeatureReceiverProperties properties);
    }

    public partial class SPFeatureReceiverProperties
    {
        internal SPFeatureReceiverProperties(SPFeature feature)
        {
            Feature = feature;
        }

        public SPFeature Feature { get; private set; }

        public SPFeatureDefinition Definition
        {
            get { return Feature.Definition; }
        }
    }
}
