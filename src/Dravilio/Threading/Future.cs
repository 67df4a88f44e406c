using System;
using System.Threading;

namespace Dravilio.Threading
{
    /// <summary>
    /// Exception thrown for futures.
    /// </summary>
    [Serializable]
    public class FutureException : Exception
    {
        /// <summary>
        /// Initializes a new instance of <see cref="FutureException"/>.
        /// </summary>
        public FutureException()
            : this("Future Exception")
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="FutureException"/>.
        /// </summary>
        /// <param name="message">The exception message.</param>
        public FutureException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="FutureException"/>.
        /// </summary>
        /// <param name="message">The exception message.</param>
        /// <param name="inner">The inner exception.</param>
        public FutureException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="FutureException"/>.
        /// </summary>
        /// <param name="info">The serialization info.</param>
        /// <param name="context">The streaming context.</param>
        protected FutureException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Exception thrown for futures that have been aborted.
    /// </summary>
    [Serializable]
    public class FutureAbortedException : FutureException
    {
        /// <summary>
        /// Initializes a new instance of <see cref="FutureAbortedException"/>.
        /// </summary>
        public FutureAbortedException()
            : this("Future Aborted Exception")
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="FutureAbortedException"/>.
        /// </summary>
        /// <param name="message">The exception message.</param>
        public FutureAbortedException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="FutureAbortedException"/>.
        /// </summary>
        /// <param name="message">The exception message.</param>
        /// <param name="inner">The inner exception.</param>
        public FutureAbortedException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="FutureAbortedException"/>.
        /// </summary>
        /// <param name="info">The serialization info.</param>
        /// <param name="context">The streaming context.</param>
        protected FutureAbortedException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// An action that runs on a thread of its own. Wait blocks until it has finished.
    /// </summary>
    public class Future
    {
        private readonly Action _action;
        private readonly ActiveOperation _operation = new ActiveOperation();
        private Exception _exception;

        /// <summary>
        /// Does not start execution; call <see cref="RunAsync"/> for that.
        /// </summary>
        internal Future(Action action)
        {
            _action = action;
        }

        /// <summary>
        /// True once the action has returned, thrown or been aborted.
        /// </summary>
        public bool HasCompleted
        {
            get { return _operation.HasCompleted; }
        }

        /// <summary>
        /// Starts the action on a new background thread.
        /// </summary>
        public void RunAsync()
        {
            Thread thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Blocks until the action has finished. An exception thrown by the action comes out as a
        /// <see cref="FutureException"/> holding it, an aborted thread as a
        /// <see cref="FutureAbortedException"/>.
        /// </summary>
        public void Wait()
        {
            _operation.Wait();

            if (_exception is ThreadAbortException)
            {
                throw new FutureAbortedException("The future was aborted.", _exception);
            }
            if (_exception != null)
            {
                throw new FutureException("The future threw an exception.", _exception);
            }
        }

        private void Run()
        {
            try
            {
                _action();
            }
            catch (Exception e)
            {
                // A ThreadAbortException is raised again when this block ends; the finally block
                // still marks the operation completed.
                _exception = e;
            }
            finally
            {
                _operation.Completed();
            }
        }
    }

    /// <summary>
    /// A <see cref="Future"/> whose function returns a value.
    /// </summary>
    /// <typeparam name="T">The return type.</typeparam>
    public class Future<T> : Future
    {
        private readonly T[] _result;

        /// <summary>
        /// Does not start execution; call <see cref="Future.RunAsync"/> for that.
        /// </summary>
        internal Future(Func<T> function)
            : this(function, new T[1])
        {
        }

        private Future(Func<T> function, T[] result)
            : base(() => result[0] = function())
        {
            _result = result;
        }

        /// <summary>
        /// Waits for the function and returns its value; throws as <see cref="Future.Wait"/> does.
        /// </summary>
        public T Result
        {
            get
            {
                Wait();
                return _result[0];
            }
        }
    }
}
