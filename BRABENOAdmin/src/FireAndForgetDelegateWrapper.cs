using System;
using System.Threading;

namespace BRABENOAdmin
{
    /// <summary>
    /// A delegate which can be used to invoke fire-and-forget style without any argument or return checks
    /// Its return _result is of type object, though it is a void function
    /// after invoking BeginInvoke, object result will be null
    /// After the async operation EndInvoke, object result will be set to the ReturnValue
    /// However, if the operation has thrown an Exception, the result will be set to this exception
    /// </summary>
    public class FireAndForgetDelegateWrapper
    {
        /// <summary>
        /// Runs the target delegate on a thread-pool thread through BeginInvoke, so callers never
        /// block on it.
        /// </summary>
        private delegate object InvokerDelegate(Delegate d, object[] args);
        public delegate void CallbackDelegate(object result);
        public CallbackDelegate Callback;
        private InvokerDelegate Invoker;
        private AsyncCallback CleanUpDelegate;
        private object _result;
        private bool _resultIsSetflag;

        public object Result
        {
            get
            {
                lock (this)
                {
                    if (!this._resultIsSetflag)
                    {
                        // Blocks until the setter runs; the setter pulses all waiters, so a reader
                        // that arrives after completion returns at once.
                        Monitor.Wait(this);
                    }
                    return _result;
                }
            }
            set
            {
                lock (this)
                {
                    _result = value;
                    _resultIsSetflag = true;
                    // Wakes every thread parked in the getter, not just one, so several readers
                    // can wait on the same result.
                    Monitor.PulseAll(this);
                }
            }
        }

        public FireAndForgetDelegateWrapper()
        {
            this.Invoker = new InvokerDelegate(this.InvokeWrapper);
            this.CleanUpDelegate = new AsyncCallback(this.CleanUp);
        }

        public IAsyncResult Invoke(Delegate d, params object[] args)
        {
            lock (this)
            {
                // Cleared per call, so Result waits for this call and not a previous one.
                _result = null;
                _resultIsSetflag = false;
            }
            return this.Invoker.BeginInvoke(d, args, new AsyncCallback(this.CleanUp), null);
        }

        private object InvokeWrapper(Delegate d, object[] args)
        {
            // A null args array skips the count check and is passed on to DynamicInvoke as is.
            if ((args != null) && (args.Length != d.Method.GetParameters().Length))
                throw new ArgumentException("Invalid number of arguments");

            return d.DynamicInvoke(args);
        }

        private void CleanUp(IAsyncResult res)
        {
            try
            {
                // EndInvoke rethrows anything the target threw, so the catch below stores that
                // exception as the result.
                this.Result = this.Invoker.EndInvoke(res);
            }
            catch (Exception e)
            {
                //Set Result to exception
                this.Result = e;
            }
            finally
            {
                if (this.Callback != null)
                {
                    // Runs on the thread-pool thread that completed the call, not on the caller's
                    // thread.
                    this.Callback(_result);
                }
            }
        }
    }
}
