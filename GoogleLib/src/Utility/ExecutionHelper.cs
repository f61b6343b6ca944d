/*
 * Retries an action with pauses that grow each time, and rethrows the last failure once all
 * attempts are used.
 */
using System;
using System.Threading;



namespace GoogleLib.Utility
{
	public class ExecutionHelper
	{
		public static void ExecuteWithRetry(Action action, TimeSpan retryInterval, int retryCount)
		{
			// A retryCount of zero or less throws this bare exception without calling action.
			Exception exception = new Exception();
			TimeSpan incrementalRetry = retryInterval;
			for (int i = 0; i < retryCount; i++)
			{
				try
				{
					action();
					return;
				}
				catch (System.Threading.ThreadAbortException) { throw; }
				catch (System.Threading.ThreadInterruptedException) { throw; }
				catch (Exception ex)
				{
					exception = ex;
					// no wait after the last attempt
					if (i < retryCount - 1)
						Thread.Sleep(incrementalRetry);
					// With a 2 s interval and three attempts, the pauses are 2 s, then 4 s.
					incrementalRetry += retryInterval;
				}
			}

			throw exception;
		}
	}
}
