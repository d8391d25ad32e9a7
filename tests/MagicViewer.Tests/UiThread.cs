using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace MagicViewer.Tests
{
    /// <summary>
    /// 画面を扱う処理を実行する、テスト全体で一つのUIスレッド
    /// （Mono の WinForms は最初のUIスレッドに結びつくため、テストごとにスレッドを変えない）
    /// </summary>
    public static class UiThread
    {
        /// <summary>
        /// A single consumer runs the queued actions in order, so two actions never overlap.
        /// </summary>
        private static readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();

        static UiThread()
        {
            var thread = new Thread(() =>
            {
                foreach (var action in Queue.GetConsumingEnumerable())
                {
                    action();
                }
            });
            // WinForms expects a single-threaded apartment on its UI thread.
            thread.SetApartmentState(ApartmentState.STA);
            // Background, so this thread never keeps the test process alive.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// UIスレッドで実行して終わるのを待つ（例外はそのまま投げ直す）
        /// </summary>
        public static void Run(Action action)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Queue.Add(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        // The exception is kept and rethrown on the caller with its original stack
                        // trace.
                        error = ex;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                // Blocks until the action finishes. Calling Run from the UI thread itself would
                // wait forever behind the current action.
                done.Wait();
            }
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        public static T Run<T>(Func<T> func)
        {
            T result = default(T);
            Run(() => { result = func(); });
            return result;
        }

        /// <summary>
        /// UIスレッドで実行を始め、終わりを知らせるイベントを返す
        /// </summary>
        public static ManualResetEventSlim Start(Action action)
        {
            var done = new ManualResetEventSlim();
            Queue.Add(() =>
            {
                try
                {
                    action();
                }
                finally
                {
                    // The event is set even if the action throws, so waiters are released.
                    done.Set();
                }
            });
            return done;
        }
    }
}
