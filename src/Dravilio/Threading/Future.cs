using System;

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
}
