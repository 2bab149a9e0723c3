// Stand-in for the active-object library Ixvera.Proglibs.AO, written from its callers: one worker
// thread runs the scheduled work in FIFO order; RunSynchronously blocks, and runs inline when called
// on the worker thread itself.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvera.Proglibs.AO
{
    public interface IInner<T>
    {
        T Value { get; }
    }

    public interface IActiveObject
    {
        Task Schedule(Action action);
        Task<T> Schedule<T>(Func<T> function);
        void RunSynchronously(Action action);
        T RunSynchronously<T>(Func<T> function);
        IInner<T> CreateInner<T>(T value);
    }

    public static class ActiveObjectFactory
    {
        public static IActiveObject CreateActiveObject() => new ActiveObject();
    }

    internal class ActiveObject : IActiveObject
    {
        private class Inner<T> : IInner<T>
        {
            public T Value { get; init; }
        }

        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private readonly Thread worker;

        internal ActiveObject()
        {
            worker = new Thread(() =>
            {
                foreach (var work in queue.GetConsumingEnumerable())
                {
                    work();
                }
            }) { IsBackground = true, Name = "ActiveObject" };
            worker.Start();
        }

        public Task Schedule(Action action) => Schedule(() => { action(); return true; });

        public Task<T> Schedule<T>(Func<T> function)
        {
            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            queue.Add(() =>
            {
                try
                {
                    completion.SetResult(function());
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("[ao] scheduled work failed: " + e);
                    completion.SetException(e);
                }
            });
            return completion.Task;
        }

        public void RunSynchronously(Action action) => RunSynchronously(() => { action(); return true; });

        public T RunSynchronously<T>(Func<T> function)
        {
            if (Thread.CurrentThread == worker)
            {
                return function();
            }
            return Schedule(function).GetAwaiter().GetResult();
        }

        public IInner<T> CreateInner<T>(T value) => new Inner<T> { Value = value };
    }
}
