// Stand-in for Cysharp's UniTask: UniTask and UniTask<T> over Task, so `async UniTask` methods run as tasks
// do; Yield resumes on EngineLoop's next frame, WaitUntil polls once a frame.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    [AsyncMethodBuilder(typeof(UniTaskMethodBuilder))]
    public readonly struct UniTask
    {
        private readonly Task _task;

        public UniTask(Task task)
        {
            _task = task;
        }

        public static UniTask CompletedTask => default;

        public Task AsTask() => _task ?? Task.CompletedTask;

        public TaskAwaiter GetAwaiter() => AsTask().GetAwaiter();

        public static UniTask Yield() => new(EngineLoop.NextFrame());

        /// <summary>
        /// Task.Delay counts real time, so ignoreTimeScale is ignored here. In UniTask a false
        /// value counts scaled game time instead.
        /// </summary>
        public static UniTask Delay(int milliseconds, bool ignoreTimeScale = false, CancellationToken cancellationToken = default) =>
            new(Task.Delay(milliseconds, cancellationToken));

        /// <summary>
        /// ignoreTimeScale is ignored here too, unlike UniTask.
        /// </summary>
        public static UniTask Delay(TimeSpan delay, bool ignoreTimeScale = false, CancellationToken cancellationToken = default) =>
            new(Task.Delay(delay, cancellationToken));

        public static UniTask<T> FromResult<T>(T value) => new(Task.FromResult(value));

        public static UniTask WhenAll(params UniTask[] tasks) => new(Task.WhenAll(System.Linq.Enumerable.Select(tasks, t => t.AsTask())));

        /// <summary>Completes at the end of the frame: here, when the next one begins.</summary>
        public static async UniTask WaitForEndOfFrame(UnityEngine.MonoBehaviour behaviour, CancellationToken cancellationToken = default)
        {
            // The behaviour argument is ignored here, whereas UniTask uses it to start a coroutine
            // that waits for Unity's end of frame.
            await EngineLoop.NextFrame();
            cancellationToken.ThrowIfCancellationRequested();
        }

        public static async UniTask WaitUntil(Func<bool> predicate, CancellationToken cancellationToken = default)
        {
            while (!predicate())
            {
                cancellationToken.ThrowIfCancellationRequested();
                await EngineLoop.NextFrame();
            }
        }
    }

    [AsyncMethodBuilder(typeof(UniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        private readonly Task<T> _task;

        public UniTask(Task<T> task)
        {
            _task = task;
        }

        public Task<T> AsTask() => _task ?? Task.FromResult<T>(default);

        public TaskAwaiter<T> GetAwaiter() => AsTask().GetAwaiter();

        public static implicit operator UniTask(UniTask<T> task) => new(task.AsTask());
    }

    /// <summary>A fire-and-forget async method: its failure is logged, not thrown.</summary>
    [AsyncMethodBuilder(typeof(UniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        public void Forget()
        {
        }
    }

    public class UniTaskCompletionSource<T>
    {
        private readonly TaskCompletionSource<T> _source = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public UniTask<T> Task => new(_source.Task);

        public bool TrySetResult(T result) => _source.TrySetResult(result);
        public bool TrySetException(Exception exception) => _source.TrySetException(exception);
    }

    public static class UniTaskExtensions
    {
        public static void Forget(this UniTask task) => Observe(task.AsTask());

        public static void Forget<T>(this UniTask<T> task) => Observe(task.AsTask());

        internal static void Observe(Task task) =>
            task.ContinueWith(t => Debug.LogException(t.Exception!.GetBaseException()), TaskContinuationOptions.OnlyOnFaulted);
    }

    public struct UniTaskMethodBuilder
    {
        private AsyncTaskMethodBuilder _builder;

        public static UniTaskMethodBuilder Create() => new() { _builder = AsyncTaskMethodBuilder.Create() };
        public UniTask Task => new(_builder.Task);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => _builder.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => _builder.SetStateMachine(stateMachine);
        public void SetResult() => _builder.SetResult();
        public void SetException(Exception exception) => _builder.SetException(exception);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitOnCompleted(ref awaiter, ref stateMachine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }

    public struct UniTaskMethodBuilder<T>
    {
        private AsyncTaskMethodBuilder<T> _builder;

        public static UniTaskMethodBuilder<T> Create() => new() { _builder = AsyncTaskMethodBuilder<T>.Create() };
        public UniTask<T> Task => new(_builder.Task);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => _builder.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => _builder.SetStateMachine(stateMachine);
        public void SetResult(T result) => _builder.SetResult(result);
        public void SetException(Exception exception) => _builder.SetException(exception);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitOnCompleted(ref awaiter, ref stateMachine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }

    public struct UniTaskVoidMethodBuilder
    {
        private AsyncTaskMethodBuilder _builder;

        public static UniTaskVoidMethodBuilder Create()
        {
            var created = new UniTaskVoidMethodBuilder { _builder = AsyncTaskMethodBuilder.Create() };
            UniTaskExtensions.Observe(created._builder.Task);
            return created;
        }

        public UniTaskVoid Task => default;
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => _builder.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => _builder.SetStateMachine(stateMachine);
        public void SetResult() => _builder.SetResult();
        public void SetException(Exception exception) => _builder.SetException(exception);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitOnCompleted(ref awaiter, ref stateMachine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }
}
