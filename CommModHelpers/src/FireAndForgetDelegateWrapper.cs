using System;
using System.Threading;

namespace CommModHelpers
{
    public class FireAndForgetDelegateWrapper
    {
        public delegate void CallbackDelegate(object result);
        public CallbackDelegate Callback; // optional callback

        // delegate used for invoking the target delegate asynchronously
        private delegate object InvokerDelegate(Delegate d,
                            object[] args);

        // reference for invoking our delegate wrapper
        private InvokerDelegate Invoker;

        // reference for our cleanup delegate to be called
        // when the async operation is done
        private AsyncCallback CleanUpDelegate;

        // variables for synchronization
        private object _result;
        private bool _resultIsSetflag = false;

        // the result that came in might've been
        // an exception
        public object Result
        {
            get
            {
                // thread safe check:            
                lock (this)
                {
                    // Blocks only until the first value is set. The flag never resets, so later
                    // reads return at once.
                    if (!_resultIsSetflag)
                    {
                        Monitor.Wait(this);
                    }

                    return _result;
                }
            }
            set
            {
                // thread safe set:
                lock (this)
                {
                    _result = value;
                    _resultIsSetflag = true;
                    // PulseAll wakes every reader waiting in the getter, not just one.
                    Monitor.PulseAll(this);
                }
            }
        }

        public FireAndForgetDelegateWrapper()
        {
            Invoker = new InvokerDelegate(InvokeWrapper);
            CleanUpDelegate = new AsyncCallback(CleanUp);
        }

        public IAsyncResult Invoke(Delegate d, params object[] args)
        {
            return Invoker.BeginInvoke(d, args, new AsyncCallback(CleanUp), null);
        }

        private object InvokeWrapper(Delegate d, object[] args)
        {
            // catch cases where we have the wrong number of params
            if (args != null && args.Length != d.Method.GetParameters().Length)
                throw new ArgumentException("Invalid number of arguments");

            return d.DynamicInvoke(args);
        }

        private void CleanUp(IAsyncResult res)
        {
            try
            {
                // sets the wait on result method to proceed
                // w/ the result of the end invoke.
                // if an exception is thrown i catch it and use that
                // as the result
                this.Result = Invoker.EndInvoke(res);
            }
            catch (Exception exc)
            {
                // Exceptions are stored as the Result, with target exceptions wrapped in
                // TargetInvocationException by DynamicInvoke, so readers must check the type.
                this.Result = exc;
            }
            finally 
            {
                // if we have a user callback let's call it:
                if (Callback != null) 
                {
                    // Runs on the completing worker thread and receives the same value as Result,
                    // including a caught exception.
                    Callback(this._result);
                }
            }
        }
    }
}
