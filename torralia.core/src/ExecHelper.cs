/*
 * Runs an action and retries it only when the exception message contains one of the listed
 * phrases, ignoring case. The wait between attempts grows each time, and the last exception is
 * rethrown once retries run out or an error is not retryable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace torralia.core{
    class ExecHelper {
        public static void ExecuteWithRetry(Action action, int intervalMs = 3000, int retryCount = 10)
        {
            var ex = new Exception();
            var errorMessages = new List<string>{ "parseError", "Rate Limit", "Parse Error"  };

            for (int i = 0; i < retryCount; i++)
            {
                try
                {
                    action();

                    return;
                }
                catch (Exception exception)
                {
                    ex = exception;

                    var errorMessage = Controller.GetExceptionMessage(exception);

                    if (!errorMessages.Any(x => errorMessage.ToLower().Contains(x.ToLower())))
                    {
                        break;
                    }

                    // No sleep after the final attempt.
                    if (i >= retryCount - 1)
                    {
                        break;
                    }

                    // The delay compounds: with 3000 ms it sleeps 3000, then 6000, then 18000,
                    // then 72000, capped at int.MaxValue.
                    intervalMs = (int)Math.Min(int.MaxValue, (long)intervalMs + ((long)intervalMs * i));
                    Thread.Sleep(TimeSpan.FromMilliseconds(intervalMs));
                }
            }

            // If retryCount is zero or less, this throws the blank Exception created at the start.
            throw ex;
        }
    }
}
