// Stand-in for the persistence server: the in-memory resource tree behind the Persisti API and
// its XML file, written from its callers only.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Ixvera.ctlrsvc.Persist.Types;

namespace Ixvera.IFace.Persisti
{
    /// <summary>
    /// One tree loaded from one file. All access goes through Sync. The file looks like
    /// &lt;Persist&gt;&lt;Resource id="RES_ROOT_ITEM"&gt;&lt;Attribute id="RA_NAME"&gt;value&lt;/Attribute&gt;...
    /// with enum names as ids; a null value is written as null="true".
    /// </summary>
    internal class Store
    {
        public readonly object Sync = new object();
        public readonly string FilePath;
        public Resource Root { get; private set; }

        private Store(string file)
        {
            FilePath = file;
        }

        public static Store Load(string file)
        {
            var store = new Store(file);
            XElement top = XDocument.Load(file, LoadOptions.PreserveWhitespace).Root;
            store.Root = new Resource(store, 0, null);
            foreach (XElement e in top.Elements("Resource")) {
                store.Root.Children.Add(Read(store, e, store.Root));
            }
            return store;
        }

        private static Resource Read(Store store, XElement e, Resource parent)
        {
            var r = new Resource(store, ParseId<Resources>((string)e.Attribute("id")), null) { Parent = parent };
            foreach (XElement a in e.Elements("Attribute")) {
                string value = (string)a.Attribute("null") == "true" ? null : a.Value;
                r.Attributes.Add(new Resource.Attr { Id = ParseId<Attributes>((string)a.Attribute("id")), Value = value });
            }
            foreach (XElement c in e.Elements("Resource")) {
                r.Children.Add(Read(store, c, r));
            }
            return r;
        }

        /// <summary>Writes the whole tree. Call with Sync held.</summary>
        public void Save()
        {
            var doc = new XDocument(new XElement("Persist", Root.Children.Select(Write)));
            string tmp = FilePath + ".tmp";
            doc.Save(tmp);
            File.Move(tmp, FilePath, true);
        }

        private static XElement Write(Resource r)
        {
            return new XElement("Resource", new XAttribute("id", IdName<Resources>(r.Id)),
                r.Attributes.Select(a => a.Value == null
                    ? new XElement("Attribute", new XAttribute("id", IdName<Attributes>(a.Id)), new XAttribute("null", "true"))
                    : new XElement("Attribute", new XAttribute("id", IdName<Attributes>(a.Id)), a.Value)),
                r.Children.Select(Write));
        }

        private static string IdName<T>(int id) where T : struct, Enum
        {
            return Enum.GetName(typeof(T), id) ?? id.ToString(CultureInfo.InvariantCulture);
        }

        private static int ParseId<T>(string name) where T : struct, Enum
        {
            if (int.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id)) {
                return id;
            }
            return Convert.ToInt32(Enum.Parse<T>(name));
        }
    }

    internal class Resource : IResource
    {
        internal class Attr
        {
            public int Id;
            public string Value;
            public AttributeProperties Properties;
        }

        private readonly Store store;
        public readonly int Id;
        public readonly ResourceProperties Properties;
        public Resource Parent;
        public readonly List<Resource> Children = new List<Resource>();
        public readonly List<Attr> Attributes = new List<Attr>();

        public Resource(Store store, int id, ResourceProperties properties)
        {
            this.store = store;
            Id = id;
            Properties = properties;
        }

        private bool IsAttached()
        {
            Resource r = this;
            while (r.Parent != null) {
                r = r.Parent;
            }
            return r == store.Root;
        }

        /// <summary>Runs a change under the lock and saves the tree when this resource is attached.</summary>
        private T Change<T>(Func<T> change)
        {
            lock (store.Sync) {
                T result = change();
                if (IsAttached()) {
                    store.Save();
                }
                return result;
            }
        }

        private T Read<T>(Func<T> read)
        {
            lock (store.Sync) {
                return read();
            }
        }

        private Attr Find(int attributeId)
        {
            return Attributes.Find(a => a.Id == attributeId);
        }

        private Resource FindChild(int attributeId, string value)
        {
            return Children.Find(c => c.Find(attributeId) is Attr a && a.Value == value);
        }

        /// <summary>A child can be attached when it is a parentless, non-root resource of this store
        /// and not an ancestor of this resource.</summary>
        private bool CanAdopt(Resource child)
        {
            if (child == null || child.store != store || child.Parent != null || child == store.Root) {
                return false;
            }
            for (Resource r = this; r != null; r = r.Parent) {
                if (r == child) {
                    return false;
                }
            }
            return true;
        }

        public int GetResourceId() => Id;

        public IResource GetChildResource(int resId) => Read(() => Children.Find(c => c.Id == resId));

        public bool HasChildResource(int resId) => Read(() => Children.Exists(c => c.Id == resId));

        public List<IResource> GetAllChildResources() => Read(() => new List<IResource>(Children));

        public IResource GetChildResourceByAttributeValue(int attributeId, string value, out bool success)
        {
            Resource child = Read(() => FindChild(attributeId, value));
            success = child != null;
            return child;
        }

        public IResource CreateChildResource(int resId, ResourceProperties properties, out bool success)
        {
            var child = new Resource(store, resId, properties) { Parent = this };
            success = Change(() => { Children.Add(child); return true; });
            return child;
        }

        public bool AddChildResource(IResource child)
        {
            var c = child as Resource;
            return Change(() => {
                if (!CanAdopt(c)) {
                    return false;
                }
                c.Parent = this;
                Children.Add(c);
                return true;
            });
        }

        public bool RemoveChildResource(IResource child)
        {
            var c = child as Resource;
            return Change(() => {
                if (c == null || !Children.Remove(c)) {
                    return false;
                }
                c.Parent = null;
                return true;
            });
        }

        public bool ReplaceChildResource(IResource oldChild, IResource newChild)
        {
            var o = oldChild as Resource;
            var n = newChild as Resource;
            return Change(() => {
                int index = o == null ? -1 : Children.IndexOf(o);
                if (index < 0 || !CanAdopt(n)) {
                    return false;
                }
                o.Parent = null;
                n.Parent = this;
                Children[index] = n;
                return true;
            });
        }

        public void RemoveAllChildResources()
        {
            Change(() => {
                Children.ForEach(c => c.Parent = null);
                Children.Clear();
                return true;
            });
        }

        public bool RemoveChildResourceByAttributeValue(int attributeId, string value)
        {
            return Change(() => {
                Resource c = FindChild(attributeId, value);
                if (c == null) {
                    return false;
                }
                Children.Remove(c);
                c.Parent = null;
                return true;
            });
        }

        public bool CreateAttribute(AttributeItem item)
        {
            return Change(() => {
                if (item == null || Find(item.Id) != null) {
                    return false;
                }
                Attributes.Add(new Attr { Id = item.Id, Value = item.Value, Properties = item.Properties });
                return true;
            });
        }

        public bool HasAttribute(int attributeId) => Read(() => Find(attributeId) != null);

        public string GetStringAttribute(int attributeId) => Read(() => Find(attributeId)?.Value);

        public int GetIntAttribute(int attributeId)
        {
            string value = GetStringAttribute(attributeId);
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : 0;
        }

        public bool GetBooleanAttribute(int attributeId) => GetIntAttribute(attributeId) != 0;

        public bool SetStringAttribute(int attributeId, string value)
        {
            return Change(() => {
                Attr a = Find(attributeId);
                if (a == null) {
                    Attributes.Add(new Attr { Id = attributeId, Value = value });
                } else {
                    a.Value = value;
                }
                return true;
            });
        }

        public bool SetBooleanAttribute(int attributeId, bool value) => SetStringAttribute(attributeId, value ? "1" : "0");
    }
}
