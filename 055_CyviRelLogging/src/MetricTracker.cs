using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;

namespace CyviRel.Logging
{
    /// <summary>
    /// This class is used to track the execution time of its usage scope (later referred to as the "tracked code").
    /// Execution time as well as the method name, tracked code file path and individual line number in the tracked code are
    /// logged on method enter and exit.
    /// <para/>
    /// <para>
    /// The tracking can be started by calling <see cref="StartTracking(InputInfo[])"/> either during or after the initialization.
    /// If tracking is started after the invocation, calling <see cref="StartTracking(InputInfo[])"/> will log the end of function
    /// and the duration. After tracking has started, tracking can be stopped by calling <see cref="StopTracking(object)"/> which
    /// logs the end of function and the duration.
    /// An end of function log can be provided by calling <see cref="StopTracking(object)"/>. In this case the return value object
    /// is logged by converting it to a string representation.
    /// </para>
    ///
    /// <para>
    /// The most convenient way of using is within a `using` pattern which can be used by creating an instance with default constructor.
    /// Usage of <see cref="StopTracking(object)"/> is not supported in this way. It is preferred to call <see cref="StartTracking(InputInfo[])"/>
    /// inside the `using` scope
    /// </para>
    ///
    /// <para>
    /// If the tracked code is extracted to a own method, the <see cref="MetricTracker(bool, string, string)"/> constructor can be called
    /// inside the child method. In this case the self-reported file path and line can be passed to the constructor using
    /// <see cref="CallerMemberNameAttribute"/> and <see cref="CallerFilePathAttribute"/>.
    /// </para>
    /// </summary>
    public sealed class MetricTracker : IDisposable
    {
        /// <summary>
        /// When true, log lines carry the meta flag and go only to the application log; activity
        /// targets exclude them.
        /// </summary>
        private readonly bool meta;
        private readonly string callerMemberName;
        private readonly string callerFilePath;
        private Stopwatch stopWatch;

        /// <summary>
        /// Stays false until MfLogManager initializes logging, so trackers created before then do
        /// nothing.
        /// </summary>
        internal static bool EnableTracking = false;

        /// <summary>
        /// Create instance of the <see cref="MetricTracker"/> wiht custom configuration.
        /// </summary>
        /// <param name="meta">True if the logging should be labeled as meta logging, false otherwise. If true, logging will be written to the application
        /// log file.</param>
        /// <param name="callerMemberName">The name of the method that the logging will reference. Pass <c>null</c> to
        /// fill using <see cref="CallerMemberNameAttribute"/></param>
        /// <param name="callerFilePath">The path of the method's file that the logging will reference. Pass <c>null</c> to
        /// fill using <see cref="CallerFilePathAttribute"/></param>
        public MetricTracker(bool meta = false,
            [CallerMemberName] string callerMemberName = null,
            [CallerFilePath] string callerFilePath = null
        )
        {
            this.meta = meta;
            this.callerMemberName = callerMemberName;
            this.callerFilePath = callerFilePath;
        }

        /// <summary>
        /// Starts tracking the execution of its usage scope (the "tracked code"). A log of the entry of tracked code is written
        /// including the self-reported file path and line information as well as all the <paramref name="inputInfos"/> passed to the
        /// method.
        /// </summary>
        /// <param name="inputInfos">Input information as (name, value) pairs that will be logged. If the tracked code
        /// accepts multiple input parameters these can be passed as a list</param>
        /// <returns>Returns itself, so that it may be invoked directly after constructing the instance</returns>
        public MetricTracker StartTracking(params InputInfo[] inputInfos)
        {
            // With tracking off the stopwatch stays null, so a later StopTracking or Dispose
            // writes nothing.
            if (!MetricTracker.EnableTracking)
            {
                return this;
            }

            LogMethodStart(inputInfos);
            // Started after the start message is written, so the time spent formatting inputs is
            // not counted.
            stopWatch = Stopwatch.StartNew();

            return this;
        }

        /// <summary>
        /// Stop tracking of the execution of the tracked code if tracking has been started previously. A log of the exit of tracked code is written
        /// including the self-reported file path and line information as well as the return value object if it is passed. If
        /// tracking hasn't been started previously, this method doesn't have any effect.
        /// </summary>
        /// <param name="returnValue">Return value of the tracked code, can be omitted if the tracked code includes no
        /// return value</param>
        public void StopTracking(object returnValue = null)
        {
            // A null stopwatch means StartTracking was not called, or ran while tracking was off.
            // Such instances never log an end.
            if (!MetricTracker.EnableTracking || stopWatch == null)
            {
                return;
            }

            stopWatch.Stop();
            LogMethodEnd(returnValue);
        }

        private string GetStringRepresentationOfParameterValue(object parameterValue)
        {
            string parameterString = "";

            // Only reference-type sequences match IEnumerable<object>; an int[] falls to the
            // single-value branch. Strings do not match, since they enumerate chars.
            if (parameterValue is IEnumerable<object> enumerator)
            {
                string enumeratorValuesString = string.Join(", ", enumerator.Select(ObjectDescriptions.GetDescription));

                // Enumerates the sequence a second time for Count, so one-shot enumerables may
                // report 0 or differ from the joined values.
                parameterString =
                    $"Total: {enumerator.Count()} " +
                    $"{enumeratorValuesString}";
            }
            else
            {
                parameterString = ObjectDescriptions.GetDescription(parameterValue);
            }

            return parameterString;
        }

        private void Log(string message)
        {
            // 150 is passed unchanged to MfLog.Debug with the caller name and file captured at
            // construction.
            MfLog.Debug(
                message,
                meta,
                callerMemberName,
                callerFilePath,
                150);
        }

        private void LogMethodEnd(object returnValue)
        {
            string message = $"Finished execution. Duration: {stopWatch.ElapsedMilliseconds} ms.";

            if (returnValue != null)
            {
                message += " Return value: " + GetStringRepresentationOfParameterValue(returnValue);
            }

            Log(message);
        }

        private void LogMethodStart(params InputInfo[] inputInfos)
        {
            string message = "Starting execution";
            List<string> parametersString = new List<string>();

            // Each parameter is written as "name: [value]", e.g. "id: [42], names: [Total: 2 a,
            // b]".
            foreach (InputInfo inputInfo in inputInfos)
            {
                string parameterName = inputInfo.Name;
                string parameterValueString = GetStringRepresentationOfParameterValue(inputInfo.Value);
                parametersString.Add(parameterName + ": [" + parameterValueString + "]");
            }

            if (parametersString.Count > 0)
            {
                message += " Input parameters: " + string.Join(", ", parametersString);
            }

            Log(message);
        }

        /// <summary>
        /// Stop tracking of the execution of the tracked code if tracking has been started previously. A log of the exit of tracked code is written
        /// including the self-reported file path and line information. If tracking hasn't been started previously,
        /// this method doesn't have any effect.
        /// </summary>
        public void Dispose()
        {
            StopTracking();
        }
    }
}
