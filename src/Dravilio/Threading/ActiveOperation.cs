namespace Dravilio.Threading
{
    using System;
    using System.Diagnostics;
    using System.Threading;

    // A thin WaitHandle wrapper for an operation.
    // Completion can be observed by calling Wait.
    internal sealed class ActiveOperation
    {
        private int _hasCompleted;
        private ManualResetEvent _waitEvent;

        /// <summary>
        /// 0 means pending and 1 means completed. The value only ever moves from 0 to 1.
        /// </summary>
        internal bool HasCompleted { get { return _hasCompleted == 1; } }

        internal ActiveOperation()
        {
        }

        internal void Completed()
        {
            Debug.Assert(!HasCompleted, "ActiveOperation has already been completed");

            // Only the first caller to switch the flag from 0 to 1 signals the event, so a
            // repeated call does nothing.
            if (Interlocked.CompareExchange(ref _hasCompleted, 1, 0) == 0)
            {
                try
                {
                    // The field is copied to a local once, so the null check and Set act on the
                    // same event even if Wait swaps the field.
                    ManualResetEvent evt = _waitEvent;
                    if (evt != null)
                    {
                        evt.Set();
                    }
                }
                catch (ObjectDisposedException) // Ignore any race conditions with Wait()
                {
                }
            }
        }

        internal void Wait()
        {
            // If we know the operation has already completed, avoid allocating the ManualResetEvent.
            if (HasCompleted) return;

            // If we know a wait handle has already been allocated, we obviously can just wait on it.
            if (_waitEvent != null)
            {
                Debug.Assert(!HasCompleted, "_waitEvent != null but completed");
                WaitOnEvent(_waitEvent);
            }

            ManualResetEvent newEvent = null, originalEvent = null;
            try
            {
                // Create a new event and set it atomically if we are in a suitable state (not completed, etc).
                newEvent = new ManualResetEvent(false);
                // The new event is installed only if no event is present. originalEvent then holds
                // whichever event was already there.
                originalEvent = Interlocked.CompareExchange(ref _waitEvent, newEvent, null);

                // Even though we cannot have more than one waiter, WaitHandle.WaitOne is not safe for concurrent access.
                // In that case, wait on the event that was actually set as a result of the race condition.
                if (originalEvent != null)
                {
                    // Dispose of our unused event and wait on the actual event.
                    newEvent.Close();
                    newEvent = null;

                    WaitOnEvent(originalEvent);
                }
                else if (HasCompleted)
                {
                    // Note that we assign this.waitEvent before checking HasCompleted.  Either, 1) we will see that
                    // HasCompleted was true and simply return or 2) Completed() will ensure the event gets set. This avoids
                    // explicit locking since the only alternative was checking HasCompleted again after the Interlocked.CompareExchange.
                    newEvent.Close();
                    newEvent = null;
                }
                else
                {
                    // Our event object was in place - wait on it knowing we are not racing with another waiter.
                    newEvent.WaitOne();
                }
            }
            finally
            {
                // Only the waiter whose event got installed clears the field. A waiter that lost
                // the race leaves the other waiter's event in place.
                if (originalEvent == null)
                {
                    Interlocked.Exchange(ref _waitEvent, null);
                }

                // This is non-null only in the branch that waited on our own event, so that event
                // is closed after the wait.
                if (newEvent != null)
                {
                    newEvent.Close();
                }
            }
        }

        private static void WaitOnEvent(ManualResetEvent evt)
        {
            try
            {
                // The event may be closed by the owning waiter while this call is waiting. The
                // resulting ObjectDisposedException is treated as the end of the wait.
                evt.WaitOne();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
