using CyviRel.Extensibility.ExternalRepositories;
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace CyviRel.Extensibility.Framework.ExternalRepositories
{
    /// <summary>
    /// Custom enumerator for reading objects from an external repository.
    /// </summary>
    /// <typeparam name="TCrawlerPosition">Type for enumerator position.</typeparam>
    public abstract class CustomCrawler<TCrawlerPosition> :
        MarshalByRefObject, IFullCrawler, IDeltaCrawler
    {
        /// <summary>
        /// If true, some objects located after current position are known.
        /// </summary>
        public abstract bool HasMoreObjects { get; }

        /// <summary>
        /// If true, the possibility to return removed objects is available.
        /// </summary>
        public abstract bool CanReturnRemovedObjects { get; }

        /// <summary>
        /// Move to a specific enumerator position.
        /// </summary>
        /// <param name="position">Typed enumerator position.</param>
        /// <returns></returns>
        public abstract bool MoveToPosition(TCrawlerPosition position);

        /// <summary>
        /// Move to the position for the first objects in the external repository.
        /// </summary>
        public abstract void MoveToFirstPosition();

        /// <summary>
        /// Move to the position for the latest changes in the external repository.
        /// </summary>
        public abstract void MoveToLatestPosition();

        /// <summary>
        /// Returns the current position of the enumerator.
        /// </summary>
        /// <returns>The current typed position.</returns>
        public abstract TCrawlerPosition GetCurrentPosition();

        /// <summary>
        /// Gets the next batch of objects and their properties.
        /// </summary>
        /// <param name="preferredBatchSize">Preferred number of batches to retrieve.</param>
        /// <returns>Container with the results.</returns>
        public abstract CrawlerResponse GetNextBatch(int preferredBatchSize);

        /// <summary>
        /// Move to a specific enumerator position.
        /// </summary>
        /// <param name="position">Serialized enumerator position.</param>
        /// <returns></returns>
        public bool MoveToPosition(string position)
        {
            // Must use the same serializer settings as GetCurrentPositionAsString, or saved
            // positions will not read back.
            var serializer = new DataContractJsonSerializer(typeof(TCrawlerPosition), new DataContractJsonSerializerSettings()
            {
                UseSimpleDictionaryFormat = true
            });
            using (var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(position)))
            {
                TCrawlerPosition typedPosition;
                try
                {
                    typedPosition = (TCrawlerPosition)serializer.ReadObject(memoryStream);
                }
                catch (Exception e)
                {
                    // ReportError decides: true means report failure and return false, false means
                    // rethrow.
                    if (ReportError(string.Format(ErrorStrings.FailedDeserializingCrawlerPosition, e), ErrorLevel.FatalError))
                        return false;
                    throw;
                }
                return this.MoveToPosition(typedPosition);
            }
        }

        /// <summary>
        /// Returns the current position of the enumerator.
        /// </summary>
        /// <returns>The current serialized position.</returns>
        public string GetCurrentPositionAsString()
        {
            var position = this.GetCurrentPosition();
            var serializer = new DataContractJsonSerializer(typeof(TCrawlerPosition), new DataContractJsonSerializerSettings()
            {
                UseSimpleDictionaryFormat = true
            });
            using (var memoryStream = new MemoryStream())
            {
                serializer.WriteObject(memoryStream, position);
                // UTF-8 matches the decoding in MoveToPosition.
                return Encoding.UTF8.GetString(memoryStream.ToArray());
            }
        }

        /// <summary>
        /// Reports an error that occurred during enumeration. Returns <c>true</c> if the enumeration should continue, <c>false</c> if it should be terminated.
        /// </summary>
        /// <param name="msg">The error message.</param>
        /// <param name="errorLevel">The error level of the error.</param>
        /// <returns><c>true</c> to continue enumeration, <c>false</c> otherwise.</returns>
        protected virtual bool ReportError(string msg, ErrorLevel errorLevel)
        {
            // Levels below 100 continue; 100 and above stop the crawl.
            return ((int)errorLevel < 100);
        }

        #region IDisposable
        private bool disposedValue = false;

        /// <summary>
        /// No resources are held here; subclasses override to release their own and then call the
        /// base.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                this.disposedValue = true;
            }
        }

        ~CustomCrawler()
        {
            this.Dispose(false);
        }        

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion IDisposable
    }
}
