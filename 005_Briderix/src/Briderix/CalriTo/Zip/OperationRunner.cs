using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Briderix.CalriTo.Zip
{
    /// <summary>
    /// Runs the operations of an Archive, one at a time: synchronously (Run) or on a worker thread
    /// with an End callback (BeginRun), and raises the archive's events, through the SynchronizingObject
    /// when one is set.
    /// </summary>
    internal class OperationRunner
    {
        private Archive owner;
        private bool busy;
        private bool aborting;
        private bool doEvents = true;
        private ISynchronizeInvoke synchronizingObject;

        internal OperationRunner(Archive owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Raised when Busy changes.
        /// </summary>
        internal event EventHandler BusyChanged;

        internal bool Busy
        {
            get { return busy; }
        }

        /// <summary>
        /// Gets or sets whether pending window messages are processed whenever an event is raised
        /// during a blocking call. This only happens on a thread that runs a message loop.
        /// </summary>
        internal bool DoEvents
        {
            get { return doEvents; }
            set { doEvents = value; }
        }

        internal ISynchronizeInvoke SynchronizingObject
        {
            get { return synchronizingObject; }
            set { synchronizingObject = value; }
        }

        /// <summary>
        /// Set by Archive.Abort through its items; each new operation starts with false.
        /// </summary>
        internal bool Aborting
        {
            get { return aborting; }
            set { aborting = value; }
        }

        /// <summary>
        /// Runs method synchronously. The exceptions of method reach the caller unchanged.
        /// </summary>
        internal void Run(Delegate method, object[] args)
        {
            SetBusy(true);
            try
            {
                method.DynamicInvoke(args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Runs method on a worker thread. Afterwards endCallback is called with (null, state, error),
        /// error being null or the ZipException that ended the operation.
        /// </summary>
        internal IAsyncResult BeginRun(Delegate method, Delegate endCallback, object state, object[] args)
        {
            SetBusy(true);
            return Task.Factory.StartNew(delegate(object callState)
            {
                ZipException error = null;
                try
                {
                    method.DynamicInvoke(args);
                }
                catch (TargetInvocationException e)
                {
                    error = e.InnerException as ZipException;
                    if (error == null)
                    {
                        error = new ZipException(ErrorCode.Abort, e.InnerException);
                    }
                }
                finally
                {
                    SetBusy(false);
                }
                endCallback.DynamicInvoke(null, callState, error);
            }, state);
        }

        /// <summary>
        /// Raises an event of the owner. Through the SynchronizingObject the handler runs on its
        /// thread, waited for when sync is true.
        /// </summary>
        internal void RaiseEvent(Delegate handler, EventArgs args, bool sync)
        {
            // Application.DoEvents needs a message loop (and under Mono a display), so it is only
            // called on a thread that runs one.
            if (doEvents && Application.MessageLoop)
            {
                Application.DoEvents();
            }

            if (handler == null)
            {
                return;
            }

            object[] handlerArgs = new object[] { owner, args };
            if (synchronizingObject != null && synchronizingObject.InvokeRequired)
            {
                if (sync)
                {
                    synchronizingObject.Invoke(handler, handlerArgs);
                }
                else
                {
                    synchronizingObject.BeginInvoke(handler, handlerArgs);
                }
                return;
            }

            try
            {
                handler.DynamicInvoke(handlerArgs);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        private void SetBusy(bool value)
        {
            lock (this)
            {
                if (value && busy)
                {
                    throw new BusyException();
                }
                busy = value;
                if (value)
                {
                    aborting = false;
                }
            }
            RaiseEvent(BusyChanged, EventArgs.Empty, true);
        }
    }
}
