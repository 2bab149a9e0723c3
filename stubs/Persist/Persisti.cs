// Stand-in for the persistence server and its interface library (Ixvera.IFace.Persisti): the
// connector, session and resource API that MCat2 calls, written from its callers only.
using System;
using System.Collections.Generic;
using System.IO;

namespace Ixvera.IFace.Persisti
{
    public enum AccessType { READ_ONLY, READ_WRITE, WRITE_ONLY }

    public enum BackupType { STORE_NORMAL }

    /// <summary>Stored with the resource, never enforced.</summary>
    public class ResourceProperties
    {
        public AccessType Access { get; set; }
        public BackupType Backup { get; set; }
        public bool DynamicList { get; set; }
        public bool Temporary { get; set; }
    }

    /// <summary>Stored with the attribute, never enforced.</summary>
    public class AttributeProperties
    {
        public AccessType Access { get; set; }
        public BackupType Backup { get; set; }
        public bool Notification { get; set; }
        public bool Temporary { get; set; }
    }

    public class AttributeItem
    {
        public int Id { get; set; }
        public int ParentId { get; set; }
        public string Value { get; set; }
        public AttributeProperties Properties { get; set; }
    }

    public interface IPersist
    {
        IServerSession RegisterClient(string clientName);
    }

    public interface IServerSession
    {
        /// <summary>The top of the tree; RES_ROOT_ITEM is its child.</summary>
        IResource GetRoot();
        void UnregisterClient();
        /// <summary>Creates a detached resource. It is saved once it is attached with Add or Replace.</summary>
        IResource CreateResource(int resId, ResourceProperties properties, out bool success);
    }

    /// <summary>
    /// A node of the tree. Ids are the int values of Resources and Attributes. Every change to a
    /// resource that hangs under the root writes the whole tree back to the data file.
    /// </summary>
    public interface IResource
    {
        int GetResourceId();
        IResource GetChildResource(int resId);
        bool HasChildResource(int resId);
        /// <summary>A new list of the children, in insertion order.</summary>
        List<IResource> GetAllChildResources();
        IResource GetChildResourceByAttributeValue(int attributeId, string value, out bool success);
        /// <summary>Creates the child, appends it and returns it.</summary>
        IResource CreateChildResource(int resId, ResourceProperties properties, out bool success);
        bool AddChildResource(IResource child);
        bool RemoveChildResource(IResource child);
        /// <summary>The new child takes the old child's position.</summary>
        bool ReplaceChildResource(IResource oldChild, IResource newChild);
        void RemoveAllChildResources();
        /// <summary>Removes the first child whose attribute equals the value.</summary>
        bool RemoveChildResourceByAttributeValue(int attributeId, string value);
        /// <summary>False when the attribute already exists.</summary>
        bool CreateAttribute(AttributeItem item);
        bool HasAttribute(int attributeId);
        /// <summary>Null when the attribute is missing.</summary>
        string GetStringAttribute(int attributeId);
        /// <summary>Parses the stored string; 0 when missing or not a number.</summary>
        int GetIntAttribute(int attributeId);
        /// <summary>True when the stored string is a non-zero number ("1"); missing is false.</summary>
        bool GetBooleanAttribute(int attributeId);
        /// <summary>Creates the attribute when it is missing.</summary>
        bool SetStringAttribute(int attributeId, string value);
        /// <summary>Writes "1" or "0"; creates the attribute when it is missing.</summary>
        bool SetBooleanAttribute(int attributeId, bool value);
    }

    public static class PersistConnector
    {
        /// <summary>The XML file holding the tree. Set by the host before Connect.</summary>
        public static string DataFile { get; set; }

        /// <summary>
        /// Loads the tree from DataFile. A missing file is first copied from the seed.xml that
        /// ships beside this assembly.
        /// </summary>
        public static IPersist Connect()
        {
            if (string.IsNullOrEmpty(DataFile)) {
                throw new InvalidOperationException("PersistConnector.DataFile is not set");
            }
            string file = Path.GetFullPath(DataFile);
            if (!File.Exists(file)) {
                string seed = Path.Combine(AppContext.BaseDirectory, "seed.xml");
                if (!File.Exists(seed)) {
                    throw new FileNotFoundException("Persist seed file not found", seed);
                }
                string dir = Path.GetDirectoryName(file);
                if (!string.IsNullOrEmpty(dir)) {
                    Directory.CreateDirectory(dir);
                }
                File.Copy(seed, file);
            }
            return new Persist(Store.Load(file));
        }

        private class Persist : IPersist
        {
            private readonly Store store;

            public Persist(Store store)
            {
                this.store = store;
            }

            public IServerSession RegisterClient(string clientName)
            {
                return new ServerSession(store);
            }
        }

        private class ServerSession : IServerSession
        {
            private readonly Store store;
            private bool registered = true;

            public ServerSession(Store store)
            {
                this.store = store;
            }

            public IResource GetRoot()
            {
                CheckRegistered();
                return store.Root;
            }

            public void UnregisterClient()
            {
                registered = false;
            }

            public IResource CreateResource(int resId, ResourceProperties properties, out bool success)
            {
                CheckRegistered();
                success = true;
                return new Resource(store, resId, properties);
            }

            private void CheckRegistered()
            {
                if (!registered) {
                    throw new InvalidOperationException("Persist client is unregistered");
                }
            }
        }
    }
}
