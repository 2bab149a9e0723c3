// Stand-in for the controller's module base class, written from its callers: the host starts a
// module with Start (Init, then waits for ConfirmInit) and stops it with Stop (Disconnect and
// Terminate, each waiting for its confirmation).
using System;
using System.Threading;

namespace Ixvera.Ctlrsvc
{
    public abstract class Module
    {
        private static readonly TimeSpan ConfirmTimeout = TimeSpan.FromSeconds(60);
        private readonly SemaphoreSlim confirmed = new SemaphoreSlim(0);

        protected abstract void Init();
        protected abstract void Disconnect();
        protected abstract void Terminate();

        protected void ConfirmInit() => confirmed.Release();
        protected void ConfirmDisconnect() => confirmed.Release();
        protected void ConfirmTerminate() => confirmed.Release();

        public void Start() => Step(Init, "Init");

        public void Stop()
        {
            Step(Disconnect, "Disconnect");
            Step(Terminate, "Terminate");
        }

        private void Step(Action step, string name)
        {
            step();
            if (!confirmed.Wait(ConfirmTimeout))
            {
                throw new TimeoutException(GetType().Name + " did not confirm " + name);
            }
        }
    }
}
