// Stand-in for Cysharp's UniTask, which NuGet does not serve: awaitable UniTask, UniTask<T> and
// UniTaskVoid over Task. As in Unity, what waits on Yield or on a finished Delay goes on at the
// host's next frame: the host (or a test) ends each frame with PlayerLoopHelper.RunFrame().
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public enum PlayerLoopTiming
    {
        Update,
        PostLateUpdate
    }

    [AsyncMethodBuilder(typeof(UniTaskMethodBuilder))]
    public readonly struct UniTask
    {
        private readonly Task _task;

        public UniTask(Task task) => _task = task;

        public static UniTask CompletedTask => default;

        /// <summary>Captures no SynchronizationContext: the rest runs where the awaited work finished.</summary>
        public ConfiguredTaskAwaitable.ConfiguredTaskAwaiter GetAwaiter()
            => (_task ?? Task.CompletedTask).ConfigureAwait(false).GetAwaiter();

        /// <summary>Goes on at the first frame once the time has passed (real time either way here).</summary>
        public static UniTask Delay(TimeSpan delay, bool ignoreTimeScale = false)
            => new UniTask(PlayerLoopHelper.Schedule(Time.realtimeSinceStartupAsDouble + delay.TotalSeconds));

        /// <summary>Goes on at the next frame.</summary>
        public static UniTask Yield(PlayerLoopTiming timing) => new UniTask(PlayerLoopHelper.Schedule(double.MinValue));
    }

    [AsyncMethodBuilder(typeof(UniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        private readonly Task<T> _task;

        public UniTask(Task<T> task) => _task = task;

        public ConfiguredTaskAwaitable<T>.ConfiguredTaskAwaiter GetAwaiter() => _task.ConfigureAwait(false).GetAwaiter();
    }

    [AsyncMethodBuilder(typeof(UniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        /// <summary>Runs on without being awaited.</summary>
        public void Forget() { }
    }

    public static class PlayerLoopHelper
    {
        private static readonly List<(double Due, TaskCompletionSource<bool> Done)> Waiting =
            new List<(double, TaskCompletionSource<bool>)>();

        internal static Task Schedule(double due)
        {
            var done = new TaskCompletionSource<bool>();
            lock (Waiting) Waiting.Add((due, done));
            return done.Task;
        }

        /// <summary>Ends a frame: what is due goes on now, on the caller's thread; what it queues waits for the next frame.</summary>
        public static void RunFrame()
        {
            var now = Time.realtimeSinceStartupAsDouble;
            List<(double Due, TaskCompletionSource<bool> Done)> due;
            lock (Waiting)
            {
                due = Waiting.FindAll(w => w.Due <= now);
                Waiting.RemoveAll(w => w.Due <= now);
            }
            // As on Unity's main thread, no SynchronizationContext stops the rest from running right here.
            var context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try { foreach (var wait in due) wait.Done.SetResult(true); }
            finally { SynchronizationContext.SetSynchronizationContext(context); }
        }
    }

    // The builders hand on to AsyncTaskMethodBuilder; the compiler wants each member on the builder itself.
    public struct UniTaskMethodBuilder
    {
        private AsyncTaskMethodBuilder _inner;
        public static UniTaskMethodBuilder Create() => new UniTaskMethodBuilder { _inner = AsyncTaskMethodBuilder.Create() };
        public UniTask Task => new UniTask(_inner.Task);
        public void SetResult() => _inner.SetResult();
        public void SetException(Exception exception) => _inner.SetException(exception);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => _inner.SetStateMachine(stateMachine);
        public void Start<TMachine>(ref TMachine machine) where TMachine : IAsyncStateMachine => _inner.Start(ref machine);
        public void AwaitOnCompleted<TAwaiter, TMachine>(ref TAwaiter awaiter, ref TMachine machine)
            where TAwaiter : INotifyCompletion where TMachine : IAsyncStateMachine => _inner.AwaitOnCompleted(ref awaiter, ref machine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TMachine>(ref TAwaiter awaiter, ref TMachine machine)
            where TAwaiter : ICriticalNotifyCompletion where TMachine : IAsyncStateMachine => _inner.AwaitUnsafeOnCompleted(ref awaiter, ref machine);
    }

    public struct UniTaskMethodBuilder<T>
    {
        private AsyncTaskMethodBuilder<T> _inner;
        public static UniTaskMethodBuilder<T> Create() => new UniTaskMethodBuilder<T> { _inner = AsyncTaskMethodBuilder<T>.Create() };
        public UniTask<T> Task => new UniTask<T>(_inner.Task);
        public void SetResult(T result) => _inner.SetResult(result);
        public void SetException(Exception exception) => _inner.SetException(exception);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => _inner.SetStateMachine(stateMachine);
        public void Start<TMachine>(ref TMachine machine) where TMachine : IAsyncStateMachine => _inner.Start(ref machine);
        public void AwaitOnCompleted<TAwaiter, TMachine>(ref TAwaiter awaiter, ref TMachine machine)
            where TAwaiter : INotifyCompletion where TMachine : IAsyncStateMachine => _inner.AwaitOnCompleted(ref awaiter, ref machine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TMachine>(ref TAwaiter awaiter, ref TMachine machine)
            where TAwaiter : ICriticalNotifyCompletion where TMachine : IAsyncStateMachine => _inner.AwaitUnsafeOnCompleted(ref awaiter, ref machine);
    }

    public struct UniTaskVoidMethodBuilder
    {
        private AsyncTaskMethodBuilder _inner;
        public static UniTaskVoidMethodBuilder Create() => new UniTaskVoidMethodBuilder { _inner = AsyncTaskMethodBuilder.Create() };
        public UniTaskVoid Task => default;
        public void SetResult() => _inner.SetResult();
        /// <summary>Nothing awaits a UniTaskVoid: its failure is written out, as Unity logs it.</summary>
        public void SetException(Exception exception) => Console.Error.WriteLine(exception);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => _inner.SetStateMachine(stateMachine);
        public void Start<TMachine>(ref TMachine machine) where TMachine : IAsyncStateMachine => _inner.Start(ref machine);
        public void AwaitOnCompleted<TAwaiter, TMachine>(ref TAwaiter awaiter, ref TMachine machine)
            where TAwaiter : INotifyCompletion where TMachine : IAsyncStateMachine => _inner.AwaitOnCompleted(ref awaiter, ref machine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TMachine>(ref TAwaiter awaiter, ref TMachine machine)
            where TAwaiter : ICriticalNotifyCompletion where TMachine : IAsyncStateMachine => _inner.AwaitUnsafeOnCompleted(ref awaiter, ref machine);
    }
}
