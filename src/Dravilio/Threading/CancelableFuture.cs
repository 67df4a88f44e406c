using System;

namespace Dravilio.Threading
{
    /// <summary>
    /// A <see cref="Future"/> that can be canceled.
    /// </summary>
    public class CancelableFuture : Future
    {
        /// <summary>
        /// Stored but only invoked from Cancel; the future never runs it by itself, so ending the
        /// work on cancel is entirely up to this delegate.
        /// </summary>
        private readonly Action _cancelAction;

        /// <summary>
        /// Does not start execution. A null cancelAction is accepted here and only checked when
        /// Cancel is called.
        /// </summary>
        internal CancelableFuture(Action action, Action cancelAction)
            : base(action)
        {
            _cancelAction = cancelAction;
        }

        /// <summary>
        /// Cancels the future.  Does nothing if the future has completed.
        /// </summary>
        public void Cancel()
        {
            Contract.ThrowIfNull(_cancelAction);

            // Completion is checked and the action called in two separate steps, so a future that
            // finishes just after the check still gets its cancel action run; the delegate must
            // tolerate that.
            if (!HasCompleted)
            {
                _cancelAction();
            }
        }

        /// <summary>
        /// Initiates execution of an asynchronous action.
        /// </summary>
        /// <param name="action">The action to execute.</param>
        /// <param name="cancelAction">The action to execute if cancelation is requested.  The delegate has no arguments.</param>
        /// <returns>A <see cref="CancelableFuture"/> object that can be used to obtain the result of the asynchronous operation.</returns>
        public static CancelableFuture Create(Action action, Action cancelAction)
        {
            // The object is built before RunAsync so it exists, with its cancel action, before the
            // action begins running.
            var future = new CancelableFuture(action, cancelAction);

            future.RunAsync();

            return future;
        }

        /// <summary>
        /// Initiates execution of an asynchronous function that has one argument.
        /// </summary>
        /// <param name="action">The action to execute.</param>
        /// <param name="arg">The argument to the action.</param>
        /// <param name="cancelAction">The action to execute if cancelation is requested.  The delegate has no arguments.</param>
        /// <typeparam name="TArg">The type of the argument to the function.</typeparam>
        /// <returns>A <see cref="CancelableFuture"/> object that can be used to obtain the result of the asynchronous operation.</returns>
        public static CancelableFuture Create<TArg>(Action<TArg> action, TArg arg, Action cancelAction)
        {
            // The argument is bound in a closure, so the action receives exactly the value passed
            // here when it later runs.
            return Create(() => action(arg), cancelAction);
        }

        /// <summary>
        /// Initiates execution of an asynchronous action that has two arguments.
        /// </summary>
        /// <param name="action">The action to execute.</param>
        /// <param name="arg1">The first argument to the action.</param>
        /// <param name="arg2">The second argument to the action.</param>
        /// <param name="cancelAction">The action to execute if cancelation is requested.  The delegate has no arguments.</param>
        /// <typeparam name="TArg1">The type of the first argument to the action.</typeparam>
        /// <typeparam name="TArg2">The type of the second argument to the action.</typeparam>
        /// <returns>A <see cref="CancelableFuture"/> object that can be used to obtain the result of the asynchronous operation.</returns>
        public static CancelableFuture Create<TArg1, TArg2>(Action<TArg1, TArg2> action, TArg1 arg1, TArg2 arg2, Action cancelAction)
        {
            // Both arguments are bound in a closure, so the action receives exactly the values
            // passed here.
            return Create(() => action(arg1, arg2), cancelAction);
        }

        /// <summary>
        /// Initiates execution of an asynchronous action, but does not actually start the asynchronous execution.
        /// </summary>
        /// <param name="action">The delegate.</param>
        /// <param name="cancelAction">The action to execute if cancelation is requested.  The delegate has no arguments.</param>
        /// <returns>A <see cref="CancelableFuture"/> object. You must call <see cref="Future.RunAsync"/> to start the asynchronous execution before calling any method or accessing any property of the <see cref="CancelableFuture"/> object.</returns>
        public static CancelableFuture CreateWithoutRunning(Action action, Action cancelAction)
        {
            // Nothing runs until the caller calls RunAsync; Cancel before that still invokes the
            // cancel action, because HasCompleted is false.
            return new CancelableFuture(action, cancelAction);
        }
    }

    /// <summary>
    /// A cancelable <see cref="Future{T}"/> that can be canceled.
    /// </summary>
    /// <typeparam name="T">The return type.</typeparam>
    public class CancelableFuture<T> : Future<T>
    {
        /// <summary>
        /// Same role as in the non-generic class: only Cancel ever invokes this delegate.
        /// </summary>
        private readonly Action _cancelAction;

        /// <summary>
        /// Does not start execution; a null cancelAction is only checked when Cancel is called.
        /// </summary>
        internal CancelableFuture(Func<T> function, Action cancelAction)
            : base(function)
        {
            _cancelAction = cancelAction;
        }

        /// <summary>
        /// Cancels the future.
        /// </summary>
        public void Cancel()
        {
            Contract.ThrowIfNull(_cancelAction);
            // Unlike the non-generic Cancel, this runs the cancel action without checking
            // HasCompleted, so it also runs after the function has returned.
            _cancelAction();
        }

        /// <summary>
        /// Initiates execution of an asynchronous function.
        /// </summary>
        /// <param name="function">The function to execute.</param>
        /// <param name="cancelAction">The action to execute if cancelation is requested.  The delegate has no arguments.</param>
        /// <returns>A cancelable <see cref="Future{T}"/> that can be used to obtain the result of the asynchronous operation.</returns>
        public static CancelableFuture<T> Create(Func<T> function, Action cancelAction)
        {
            // Calls made through CancelableFuture<T> get a started future that carries the cancel
            // action.
            var future = new CancelableFuture<T>(function, cancelAction);

            future.RunAsync();

            return future;
        }

        /// <summary>
        /// Initiates execution of an asynchronous function that has one argument.
        /// </summary>
        /// <param name="function">The function to execute.</param>
        /// <param name="arg">The argument to the function.</param>
        /// <param name="cancelAction">The action to execute if cancelation is requested.  The delegate has no arguments.</param>
        /// <typeparam name="TArg">The type of the argument to the function.</typeparam>
        /// <returns>A cancelable <see cref="Future{T}"/> that can be used to obtain the result of the asynchronous operation.</returns>
        public static CancelableFuture<T> Create<TArg>(Func<TArg, T> function, TArg arg, Action cancelAction)
        {
            // Routed through the cancelable Create above so the result is started and keeps its
            // cancel action.
            return CancelableFuture<T>.Create(() => function(arg), cancelAction);
        }

        /// <summary>
        /// Initiates execution of an asynchronous function that has two arguments.
        /// </summary>
        /// <param name="function">The function to execute.</param>
        /// <param name="arg1">The first argument to the function.</param>
        /// <param name="arg2">The second argument to the function.</param>
        /// <param name="cancelAction">The action to execute if cancelation is requested.  The delegate has no arguments.</param>
        /// <typeparam name="TArg1">The type of the first argument to the function.</typeparam>
        /// <typeparam name="TArg2">The type of the second argument to the function.</typeparam>
        /// <returns>A cancelable <see cref="Future{T}"/> that can be used to obtain the result of the asynchronous operation.</returns>
        public static CancelableFuture<T> Create<TArg1, TArg2>(Func<TArg1, TArg2, T> function, TArg1 arg1, TArg2 arg2, Action cancelAction)
        {
            return CancelableFuture<T>.Create(() => function(arg1, arg2), cancelAction);
        }

        /// <summary>
        /// Initiates execution of an asynchronous function, but does not actually start the asynchronous execution.
        /// </summary>
        /// <param name="function">The function to execute.</param>
        /// <param name="cancelAction">The action to execute if cancelation is requested.  The delegate has no arguments.</param>
        /// <returns>A cancelable <see cref="Future{T}"/> object. You must call <see cref="Future.RunAsync"/> to start the asynchronous execution before calling any method or accessing any property of the <see cref="Future{T}"/> object.</returns>
        public static CancelableFuture<T> CreateWithoutRunning(Func<T> function, Action cancelAction)
        {
            // Returned unstarted; RunAsync must be called before any other member is used.
            return new CancelableFuture<T>(function, cancelAction);
        }
    }
}
