/*
 * Runs an operation up to a fixed number of times, sleeping before each retry with a wait that
 * grows by a constant factor. A retry is triggered either by an exception, which is handed to an
 * optional callback and swallowed, or by a caller-supplied test on the result. The non-generic
 * overload adapts an Action to the generic loop.
 */
using System;
using System.Threading;

namespace Calverel.Common
{
    public static class Retry
    {
        /// <summary>
        /// Four-slot format: method name, file name, attempt and exception.
        /// </summary>
        public static string ErrorLogString = "{0}() failed, fileName {1} iteration {2}, exception {3}";

        /// <summary>
        /// Generic method for performing operations that require retry logic.
        /// Has optional parameter for providing specific operation to execute on exceptions, and condition on which to evaluate for re-trying.
        /// </summary>
        /// <param name="action">The action.</param>
        /// <param name="actionOnException">Operation to execute when the method fails.</param>
        /// <param name="retryCondition"></param>
        /// <param name="retryCount">Number of times to try the action.</param>
        /// <param name="initialSleepTime">initial amount to sleep between retries in milliseconds</param>
        /// <param name="sleepFactor">exponential module of sleepTime, each attempt sleep will increase by this factor</param>
        public static void Do(Action action, Action<Exception, int> actionOnException, Func<bool> retryCondition, int retryCount = 10, int initialSleepTime = 10, int sleepFactor = 2)
        {
            // The action's result is a dummy null, so the condition is asked without it; returning
            // true retries.
            Do<object>(() => { action(); return null; }, actionOnException, retryCondition == null ? (Func<object, bool>)null : obj => retryCondition(), retryCount, initialSleepTime, sleepFactor);

        }
        /// <summary>
        /// Generic method for performing operations that require retry logic.
        /// Has two optional parameters that provide specific operation to execute on exceptions, and condition on which to evaluate for re-trying.
        /// </summary>
        /// <param name="action">
        /// The method to be performed. If no exception is thrown, then the loop will be exited, without evaluating further retry logic.
        /// If <paramref name="retryCondition"/> is not null, then retry logic will be applied.
        /// </param>
        /// <param name="actionOnException">
        /// Action to be performed when an exception is thrown by the method. The current count is provided as a parameter,
        /// along with a reference to the exception.
        /// </param>
        /// <param name="retryCondition">
        /// Action to be performed to determine if the method should be re-tried. If no return value is desired, set to null.
        /// </param>
        /// <param name="retryCount">The number of times to retry the action.</param>
        /// <param name="initialSleepTime">Initial amount to sleep between retries in milliseconds.</param>
        /// <param name="sleepFactor">Factor by which the sleep time grows after each attempt.</param>
        /// <returns>The result of the first execution that is not re-tried, or the default value if none.</returns>
        public static T Do<T>(Func<T> action, Action<Exception, int> actionOnException, Func<T, bool> retryCondition, int retryCount = 10, int initialSleepTime = 10, int sleepFactor = 2)
        {
            // With the defaults (10 tries, 10 ms, factor 2) the waits before tries 2 to 10 are 10,
            // 20, 40 … 2560 ms, 5110 ms in all.
            var sleepTime = initialSleepTime;

            for (int retry = 0; retry < retryCount; retry++)
            {
                try
                {
                    if (retry > 0)
                    {
                        Thread.Sleep(sleepTime);
                        sleepTime *= sleepFactor;
                    }
                    var result = action();
                    // A result the condition rejects is discarded; if every attempt is rejected or
                    // throws, default(T) comes back, indistinguishable from a real default result.
                    if (retryCondition != null && retryCondition(result))
                        continue;
                    return result;
                }
                catch (Exception e)
                {
                    // The attempt index is zero-based; an exception thrown by this callback
                    // escapes the loop and ends all retries.
                    if (actionOnException != null)
                        actionOnException(e, retry);
                }
            }

            // Also reached at once when retryCount is zero or negative, without running the
            // action.
            return default(T);
        }
    }
}
