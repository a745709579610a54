// Part of the Unity stand-in, standing in for the player's own loop: each Frame advances Time, resumes what
// waits for the next frame, runs Start/Update on the live behaviours, and runs the continuations posted to
// the main thread's SynchronizationContext, then lays out the UI panels.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static FrameContext Main = new();
        private static List<TaskCompletionSource> _nextFrame = new();

        /// <summary>Makes the calling thread the main thread: continuations posted there run in <see cref="Frame"/>.</summary>
        public static void Install() => SynchronizationContext.SetSynchronizationContext(Main);

        /// <summary>Completes when the next frame begins.</summary>
        public static Task NextFrame()
        {
            var waiter = new TaskCompletionSource();
            lock (Main) _nextFrame.Add(waiter);
            return waiter.Task;
        }

        public static void Frame(float deltaTime = 1f / 60f)
        {
            Install();
            Time.deltaTime = deltaTime;
            Time.frameCount++;
            List<TaskCompletionSource> waiting;
            lock (Main) (waiting, _nextFrame) = (_nextFrame, new());
            foreach (var waiter in waiting) waiter.TrySetResult();
            Main.Pump();
            foreach (var behaviour in MonoBehaviour.Running.ToArray()) behaviour.Tick();
            Main.Pump();
            UnityEngine.UIElements.Panel.LayoutAll();
        }

        /// <summary>The player quits: each live behaviour is sent OnApplicationQuit, and its frame loop stops: what waits
        /// for a frame or was posted to it never runs. A player started after it gets a loop of its own.</summary>
        public static void Quit()
        {
            foreach (var behaviour in MonoBehaviour.Running.ToArray()) behaviour.Send("OnApplicationQuit");
            lock (Main) (Main, _nextFrame) = (new(), new());
        }

        private sealed class FrameContext : SynchronizationContext
        {
            private readonly Queue<(SendOrPostCallback, object)> _posted = new();

            public override void Post(SendOrPostCallback d, object state)
            {
                lock (_posted) _posted.Enqueue((d, state));
            }

            public override void Send(SendOrPostCallback d, object state) => d(state);

            public void Pump()
            {
                for (int budget = 10_000; budget > 0; budget--)
                {
                    (SendOrPostCallback, object) next;
                    lock (_posted)
                        if (!_posted.TryDequeue(out next)) return;
                    try
                    {
                        next.Item1(next.Item2);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }
}
