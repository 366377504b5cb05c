/*
 * Tracks the lifecycle of one asynchronous status request. Request marks it Loading, and Success
 * or Error then records the outcome. Each call stamps only its own UTC time, so the times of the
 * other kinds keep their last values. The dashboard panel reads Status and ErrorMessage to choose
 * between its loading, error and no-statuses messages.
 */
using System;

namespace CyviRel.SmartMetadata.Dashboard.Model
{
    /// <summary>
    /// A class to hold multiple dates for asynchronous MetadataPredictor status requests
    /// </summary>
    [Serializable]
    public class AsyncRequestState
    {
        public DateTime LastRequestTime { get; set; }
        public DateTime LastSuccessTime { get; set; }
        public DateTime LastErrorTime { get; set; }
        /// <summary>
        /// Stays None, the enum default, until Request, Success or Error is first called.
        /// </summary>
        public AsyncRequestStatus Status { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Methods for updating <see cref="AsyncRequestState"/>
        /// </summary>

        public void Request()
        {
            Status = AsyncRequestStatus.Loading;
            LastRequestTime = DateTime.UtcNow;
            ErrorMessage = null;
        }

        public void Success()
        {
            Status = AsyncRequestStatus.Success;
            LastSuccessTime = DateTime.UtcNow;
            ErrorMessage = null;
        }

        /// <summary>
        /// The message is stored as given, so calling Error with no argument leaves ErrorMessage
        /// null.
        /// </summary>
        public void Error(string errorMessage = null)
        {
            Status = AsyncRequestStatus.Error;
            LastErrorTime = DateTime.UtcNow;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Asynchronous HTTP request statuses
        /// </summary>
        [Serializable]
        public enum AsyncRequestStatus
        {
            None,
            Loading,
            Success,
            Error,
        }

    }
}
