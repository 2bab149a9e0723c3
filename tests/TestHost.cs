using System;
using System.Collections.Generic;
using System.IO;
using Ixvera.Ctlrsvc.Mcat2.Host;
using Ixvera.IFace.Mcat;

namespace Mcat2.Tests
{
    /// <summary>Starts the program as its host does, on a fresh data folder, and records what clients hear.</summary>
    public sealed class TestHost : IDisposable, IClientSession
    {
        public string DataFolder { get; }
        public McatHost Host { get; private set; }
        public List<string> Heard { get; } = new List<string>();

        public TestHost(string dataFolder = null)
        {
            DataFolder = dataFolder ?? Path.Combine(Path.GetTempPath(), "mcat2-test-" + Guid.NewGuid().ToString("N"));
            Host = McatHost.Start(new HostOptions { DataFolder = DataFolder });
        }

        public IServerSession Register() => Host.Server.Register(this);

        /// <summary>Stops the program and starts it again on the same data folder.</summary>
        public void Restart(Action whileStopped = null)
        {
            Host.Stop();
            whileStopped?.Invoke();
            Host = McatHost.Start(new HostOptions { DataFolder = DataFolder });
        }

        public void Dispose()
        {
            Host.Stop();
            Directory.Delete(DataFolder, true);
        }

        void IClientSession.CatalogChanged() { lock (Heard) Heard.Add("CatalogChanged"); }
        void IClientSession.SpecialMediaChanged(SpecialMediaId id) { lock (Heard) Heard.Add("SpecialMediaChanged " + id); }
    }
}
