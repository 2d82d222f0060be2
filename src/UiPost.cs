/*
 * Creates a hidden control on the constructing thread and queues actions to that thread with
 * BeginInvoke.
 */
using System;
using System.Windows.Forms;
namespace SolleTor
{
    /// <summary>Queues work onto the UI thread without depending on SynchronizationContext.</summary>
    internal sealed class UiPost : IDisposable
    {
        private readonly Control target = new Control();

        public UiPost()
        {
            target.CreateControl();
            // Reading Handle makes sure the window handle exists, because Post drops work while
            // IsHandleCreated is false.
            var _ = target.Handle;
        }

        public void Post(Action a)
        {
            // After disposal, or if the handle is torn down during the call, the action is
            // dropped.
            try { if (!target.IsDisposed && target.IsHandleCreated) target.BeginInvoke(a); }
            catch (InvalidOperationException) { }
        }
        public void Dispose() => target.Dispose();
    }
}
