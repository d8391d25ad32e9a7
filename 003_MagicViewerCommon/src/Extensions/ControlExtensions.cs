using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MagicViewerCommon.Extensions
{
    public static class ControlExtensions
    {
        /// <summary>
        /// 必要ならUIスレッドで実行する
        /// </summary>
        public static void InvokeIfRequired(this Control control, Action action)
        {
            // This may block a worker thread for up to 5 seconds before deciding.
            WaitForHandleOnWorkerThread(control);
            if (control.InvokeRequired)
            {
                // Invoke blocks until the action has finished on the UI thread.
                control.Invoke(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// UIスレッドでないスレッド（同期コンテキストなし）から、まだ表示途中のフォームを触るときは、
        /// ハンドルができるまで待つ（ハンドルがないと InvokeRequired が false になり、このスレッドで触ってしまうため）
        /// </summary>
        private static void WaitForHandleOnWorkerThread(Control control)
        {
            // A thread with a synchronization context is treated as the UI thread, so it never
            // waits.
            if (SynchronizationContext.Current != null)
            {
                return;
            }
            // The wait is 100 × 50 ms = 5 s at most. After that it proceeds whether or not a
            // handle exists.
            for (int i = 0; i < 100 && !control.IsHandleCreated && !control.IsDisposed; i++)
            {
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// 必要ならUIスレッドに非同期で渡す
        /// </summary>
        public static Task InvokeIfRequiredAsync(this Control control, Action action)
        {
            // On the direct path, an exception from action is thrown synchronously from this call.
            return control.InvokeIfRequiredAsync(() =>
            {
                action();
                return Task.CompletedTask;
            });
        }

        public static Task InvokeIfRequiredAsync(this Control control, Func<Task> func)
        {
            if (!control.InvokeRequired)
            {
                return func();
            }
            var completion = new TaskCompletionSource<bool>();
            // The async lambda becomes async void. The completion source is the only way its
            // result or exception reaches the caller.
            control.BeginInvoke(new Action(async () =>
            {
                try
                {
                    await func();
                    completion.SetResult(true);
                }
                catch (Exception ex)
                {
                    completion.SetException(ex);
                }
            }));
            return completion.Task;
        }
    }
}
