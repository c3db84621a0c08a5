/*
 * Starts the updater toolkit and turns its callback-based initialization and driver install into
 * blocking waits. Each SDK call reports back through a static handler, which completes a
 * TaskCompletionSource that Main waits on. The handlers check the returned context against the
 * value passed in before passing a result on. Main returns 0 only when every synchronous return
 * code and every callback code is 0; otherwise the first nonzero code becomes the exit code.
 */
using System;
using RenriVel;
using System.Threading.Tasks;
using ObsaRio;

namespace DriverInstaller
{
    class Program
    {
        /// <summary>
        /// Passed to each SDK call and compared in each handler to match a callback to this run.
        /// </summary>
        private static readonly ulong _context = 0;
        /// <summary>
        /// Milliseconds Main waits for the database event before carrying on anyway.
        /// </summary>
        private static readonly int _dbInitializeTimeout = 10000;
        static TaskCompletionSource<int> initTCS;
        static TaskCompletionSource<bool> initDbTCS;
        static TaskCompletionSource<int> installTCS;
        
        static int Main(string[] args)
        {
            try
            {
                // Both sources exist before Initialize, so a callback that arrives at once has
                // something to complete.
                initTCS = new TaskCompletionSource<int>();
                initDbTCS = new TaskCompletionSource<bool>();

                var ret = ELLEVIOUpdaterApi.Initialize(SdkInitializeHandler,
                      context: _context,
                      dataSourceMode: ObsaRio.ELLEVIOEnums.SdkDataSourceMode.Offline,
                      serverType: ObsaRio.ELLEVIOEnums.ServerType.Production);

                if (ret != 0)
                {
                    LogWriter.Error($"Failed to initialize SDK API, return code is {ret}");
                    return ret;
                }

                // Blocks until SdkInitializeHandler completes the task; if it set an exception
                // instead, reading Result throws an AggregateException that the catch below logs
                // and rethrows.
                var result = initTCS.Task.Result;
                if (result != 0)
                {
                    LogWriter.Error($"Failed to initialize SDK API, return code is {result}");
                    return result;
                }

                // A timeout only logs a warning; installation still runs after 10000 ms with no
                // event.
                if (!initDbTCS.Task.Wait(_dbInitializeTimeout))
                {
                    LogWriter.Warn($"Did not receive SDK database updated event within {_dbInitializeTimeout}ms timeout");
                }

               
                // Created before InstallDrivers so that SdkInstallDriversHandler can complete it.
                installTCS = new TaskCompletionSource<int>();
                ret = ELLEVIOUpdaterApi.Instance.InstallDrivers(SdkInstallDriversHandler, _context);
                if (ret != 0)
                {
                    LogWriter.Error($"Failed to initialize SDK API, return code is {ret}");
                    return ret;
                }

                result = installTCS.Task.Result;
                
                if (result != 0)
                {
                    LogWriter.Error($"Failed to install drivers, return code is {result}");
                    return result;
                }

                return 0;
            }
            catch (Exception ex)
            {
                LogWriter.Error($"Exception caught during driver installation: {ex}");
                // Rethrowing ends the process with the exception instead of an exit code.
                throw;
            }
        }

        private static void SdkInitializeHandler(int resultCode, ELLEVIOUpdaterApi api, ulong context)
        {
            try
            {
                // A mismatched context faults the task instead of completing it, so Main never
                // reads a code from another caller's callback.
                if (context == _context)
                {
                    // Subscribes to the database event before initTCS completes, so the handler is
                    // in place by the time Main starts waiting on initDbTCS.
                    ELLEVIOUpdaterApi.Instance.SubscribeEvents(
                            null,
                            null,
                            null,
                            DbInitializedHandler);

                    initTCS?.SetResult(resultCode);
                }
                else
                {
                    initTCS?.SetException(new Exception("Invalid context returned by SDK"));
                    LogWriter.Error("Invalid context returned by SDK.");
                }
            }
            catch(Exception ex)
            {
                // Exceptions are logged here and not passed back to the SDK code that invoked the
                // handler.
                LogWriter.Error("Exception caught while trying to handle SDK initialized event");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
            }
        }

        private static void DbInitializedHandler()
        {
            // Carries no data; Main uses it only as a readiness signal.
            initDbTCS?.SetResult(true);
        }

        private static void SdkInstallDriversHandler(int resultCode, ulong context)
        {
            try
            {
                // Uses the same context check as initialization and faults installTCS on a
                // mismatch.
                if (context == _context)
                {
                    installTCS?.SetResult(resultCode);
                }
                else
                {
                    installTCS?.SetException(new Exception("Invalid context returned by SDK"));
                    LogWriter.Error("Invalid context returned by SDK.");
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception caught while trying to handle install drivers");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
            }
        }
    }
}
