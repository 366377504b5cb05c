using CyviRel.ServerBackends.Common;
using CyviRel.ServerBackends.Common.Http;
using HttpClientConfiguration = CyviRel.ServerBackends.Client.Http.HttpClientConfiguration;
using HttpClientException = CyviRel.ServerBackends.Client.Http.HttpClientException;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace CyviRel.ServerBackends.ClassifierClient
{
	/// <summary>
	/// The document classifier service client.
	/// </summary>
	public sealed partial class ClassifierClient : AbstractClient, ITrainableClassifierService, IClassifierService
	{
		public static readonly string DefaultProperty = "Classification";

		// Public initialization methods

		/// <summary>
		/// Create a new instance and configure the client to use the provided settings.
		/// </summary>
		/// <param name="configuration">The configuration to read settings from and modify (e.g. bearer token)</param>
		public ClassifierClient(HttpClientConfiguration configuration)
			: base(configuration)
		{
		}

		/// <summary>
		/// Classify a document file.
		/// Uploads the file to the cloud classifier service and returns the deserialized classification result.
		/// </summary>
		/// <param name="filename">A path to a file on the disk.</param>
		/// <param name="timeLimit">Not used, will be removed in later versions.</param>
		/// <param name="fileLanguage">Two-digit ISO 639-1 code or language tag (i.e. "en-US") of the language model to use. Defaults to "en-US".</param>
		/// <returns>The suggested classes for the document.</returns>
		/// <exception cref="HttpClientException">A failure with detailed information.</exception>
		public async Task<MultinomialClassificationResult> ClassifyAsync(string filename, int timeLimit, string fileLanguage = "en-US")
		{
			// Passing CancellationToken.None means this call can never be cancelled.
			return await ClassifyAsync(filename, timeLimit, fileLanguage, CancellationToken.None);
		}

        /// <summary>
		/// Classify a document file.
		/// Uploads the file to the cloud classifier service and returns the deserialized classification result.
		/// </summary>
		/// <param name="filename">A path to a file on the disk.</param>
		/// <param name="timeLimit">Not used, will be removed in later versions.</param>
		/// <param name="fileLanguage">Two-digit ISO 639-1 code or language tag (i.e. "en-US") of the language model to use.</param>
		/// <returns>The suggested classes for the document.</returns>
		/// <exception cref="HttpClientException">A failure with detailed information.</exception>
		public async Task<MultinomialClassificationResult> ClassifyAsync(string filename, int timeLimit, string fileLanguage, CancellationToken cancellationToken)
        {
            if (!IsConfigured())
            {
                throw new HttpClientException("Client has not been configured.");
            }

            bool firstTry = true;
			// Every retry runs the whole lambda again. Because of that, the file stream and the
			// form content are recreated on each attempt.
			return await RetryOnUnauthorizedAsync<MultinomialClassificationResult>(async () =>
			{
				MultinomialClassificationResult responseData = null;
				using (Stream stream = File.OpenRead(filename))
				{
					using (var content = new MultipartFormDataContent()
						{
                            {new StreamContent(stream), "file", filename},
                            {new StringContent(fileLanguage), "language"}
                        }
					)
					{
                        try
                        {
                            // CloudEndpoint is joined to the path with a slash, so it must not end
                            // with one.
                            using (HttpResponseMessage response = await Client.PostAsync(CloudEndpoint + "/classify", content, cancellationToken).ConfigureAwait(false))
                            {
                                try
                                {
                                    response.EnsureSuccessStatusCode();
                                }
                                catch (HttpRequestException ex)
                                {
                                    throw new HttpClientException(response.StatusCode, ex.Message, ex);
                                }

                                responseData = JsonConvert.DeserializeObject<MultinomialClassificationResult>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                            }
                        }
                        catch (HttpClientException hce)
                        {
                            // Only a 401 is rethrown, so the retry wrapper can see it. Every other
                            // HTTP failure becomes an error label on a result, not an exception.
                            if (hce.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                throw;
                            }

                            responseData = new MultinomialClassificationResult();
                            responseData.errorLabels.Add("Classification Failed to call service: " + hce.Message);
                        }
                        catch (Exception e)
                        {
                            var baseException = e.GetBaseException() ?? e;

                            // On the first attempt only, a socket-level connection failure is
                            // rethrown as a 401 so the wrapper retries it once. From the second
                            // attempt on, it becomes an error label.
                            if (firstTry && e is HttpRequestException && baseException is SocketException)
                            {
                                firstTry = false;

                                throw new HttpClientException(HttpStatusCode.Unauthorized, baseException.Message, e);
                            }

                            responseData = new MultinomialClassificationResult();
                            responseData.errorLabels.Add("Classification Failed: " + baseException.Message);
                        }
                    }
				}

				return responseData;
			}, cancellationToken);
        }

        /// <summary>
        /// Train the cloud service model for a collection of documents in a single batch</summary>
        /// <remarks>
        /// <para>Documents are stored as files, inside trainZipFilename file, in a folder named as the document class label ("Salesman", "Technician" ... or anything depending on the label of the document).</para>
        /// <para>In addition, control for the trained models may be executed for collections of documents clasified exclusivlely in one of the classes under training and in junk folder, overriding the model evaluation.</para>
        /// <para>Control set does not effect training, it is just to give additional test to the model.</para>
        /// <para>Model is in training for about 10 minutes for 1000s of documents.</para>
        /// <para>Until the training completes, the model is still serviced with its old version (if any).</para>
        /// </remarks>
        /// <param name="trainZipFilename"></param>
        /// <param name="controlZipFilename">Optional.</param>
        /// <param name="modelLanguage">ISO3166 language, such as en-US.</param>
        /// <param name="propertyId">Examples: "vs0" (class) or "vs1" (category).</param>
        /// <param name="fMeasureThreshold">Optional. For control accuracy checks. Between 0 and 1. When not specified, New model f-measure must be equal or larger than the old model.</param>
        /// <exception cref="HttpClientException"></exception>
        /// <returns></returns>
        public async Task<ModelStatus> TrainBatchAsync(string trainZipFilename, string controlZipFilename, string modelLanguage, string propertyId, double fMeasureThreshold = 0)
        {
            return await TrainBatchAsync(trainZipFilename, controlZipFilename, modelLanguage, propertyId, fMeasureThreshold, CancellationToken.None);
        }

        /// <summary>
        /// Backward training method with training and control datasets combined in a single file.
        /// 
        /// Deprecated: Use TrainBatchAsync(trainZipFilename, controlZipFilename, modelLanguage, propertyId, fMeasureThreshold, cancelToken)
        /// </summary>
        public async Task<ModelStatus> TrainBatchAsync(string zipFilename, string modelLanguage, string propertyId, double fMeasureThreshold, CancellationToken cancellationToken)
        {
            return await TrainBatchAsync(zipFilename, null, modelLanguage, propertyId, fMeasureThreshold, cancellationToken);
        }

        /// <summary>
        /// Train the cloud service model for a collection of documents in a single batch.</summary>
        /// <remarks>
        /// <para>Documents are stored as files, inside trainZipFilename file, in a folder named as the document class label ("Salesman", "Technician" ... or anything depending on the label of the document).</para>
        /// <para>In addition, control for the trained models may be executed for collections of documents clasified exclusivlely in one of the classes under training and in junk folder, overriding the model evaluation.</para>
        /// <para>Control set does not effect training, it is just to give additional test to the model.</para>
        /// <para>Model is in training for about 10 minutes for 1000s of documents.</para>
        /// <para>Until the training completes, the model is still serviced with its old version (if any).</para>
        /// </remarks>
        /// <param name="trainZipFilename"></param>
        /// <param name="controlZipFilename">Optional.</param>
        /// <param name="modelLanguage">ISO3166 language, such as en-US.</param>
        /// <param name="propertyId">Examples: "vs0" (class) or "vs1" (category).</param>
        /// <param name="fMeasureThreshold">For control accuracy checks. Between 0 and 1.</param>
        /// <exception cref="HttpClientException"></exception>
        public async Task<ModelStatus> TrainBatchAsync(
            string trainZipFilename, string controlZipFilename, 
            string modelLanguage, string propertyId, double fMeasureThreshold, CancellationToken cancellationToken)
        {

            if (!IsConfigured())
            {
                throw new HttpClientException("Client has not been configured.");
            }

            bool firstTry = true;
            // Both a null and an empty control path mean that no control set is sent.
            bool hasControlSet = !string.IsNullOrEmpty(controlZipFilename);

            return await RetryOnUnauthorizedAsync<ModelStatus>(async () =>
            {
                // This is inside lambda because the stream may not be disposed after training. It was failing inside next retry.
                using (var trainStream = File.OpenRead(trainZipFilename))
                using (var controlStream = hasControlSet ? File.OpenRead(controlZipFilename) : null)
                {
                    using (var content = new MultipartFormDataContent()
                        {
                            {new StreamContent(trainStream), "training", trainZipFilename},
                            {new StringContent(modelLanguage), "language"},
                            {new StringContent(propertyId), "propertyId"},
                            {new StringContent(fMeasureThreshold.ToString("G", CultureInfo.InvariantCulture)), "fMeasure"}
                        }
                    )
                    {
                        if (hasControlSet)
                        {
                            content.Add(new StreamContent(controlStream), "control", controlZipFilename);
                        }

                        // This adds a header for receiving a typical json-format reply.
                        var acceptHeader = new MediaTypeWithQualityHeaderValue("application/json");
                        // This header goes on the shared client's default headers, so the finally
                        // block must remove it again. Without that, it would leak into later
                        // requests and build up across retries. Concurrent calls on the same
                        // client can also see it while it is set.
                        Client.DefaultRequestHeaders.Accept.Add(acceptHeader);

                        try
                        {
                            using (HttpResponseMessage response = await Client.PostAsync(CloudEndpoint + "/train", content, cancellationToken).ConfigureAwait(false))
                            {
                                try
                                {
                                    response.EnsureSuccessStatusCode();
                                }
                                catch (HttpRequestException ex)
                                {
                                    throw new HttpClientException(response.StatusCode, ex.Message, ex);
                                }

                                return JsonConvert.DeserializeObject<ModelStatus>(await response.Content.ReadAsStringAsync());
                            }
                        }
                        catch (Exception e)
                        {
                            var baseException = e.GetBaseException() ?? e;
                            // This is the same one-time conversion of a connection failure into a
                            // 401 as in ClassifyAsync. Unlike ClassifyAsync, every other failure
                            // is rethrown here rather than reported in the result.
                            if (firstTry && e is HttpRequestException && baseException is SocketException)
                            {
                                firstTry = false;

                                throw new HttpClientException(HttpStatusCode.Unauthorized, baseException.Message, e);
                            }

                            throw;
                        }
                        finally
                        {
                            Client.DefaultRequestHeaders.Accept.Remove(acceptHeader);
                        }
                    }
                }
            }, cancellationToken);
        }

        public async Task<bool> DeleteModelsAsync(string propertyId)
        {
            return await DeleteModelsAsync(propertyId, CancellationToken.None);
        }

        public async Task<bool> DeleteModelsAsync(string propertyId, CancellationToken cancellationToken)
        {
            if (!IsConfigured())
            {
                throw new HttpClientException("Client has not been configured.");
            }

            return await RetryOnUnauthorizedAsync<bool>(async () =>
            {
                // The property id is appended to the query string without escaping, so it must
                // already be URL-safe.
                var url = CloudEndpoint + "/delete?propertyId=" + propertyId;
                // this might throw exception as well
                HttpResponseMessage response = await Client.DeleteAsync(url, cancellationToken).ConfigureAwait(false);
                try
                {
                   // A 404 counts as success, so deleting models that do not exist still returns
                   // true. The method never returns false; all failures surface as exceptions.
                   if (response.StatusCode != HttpStatusCode.NotFound)
                   {
                       response.EnsureSuccessStatusCode();
                    }
                }
                catch (HttpRequestException ex)
                {
                    throw new HttpClientException(response.StatusCode, ex.Message, ex);
                }
                finally
                {
                    // The response is disposed in finally, so it is released on both the success
                    // path and the failure path.
                    response?.Dispose();
                }

                return true;
            }, cancellationToken);
        }

        public async Task<ModelStatus> GetStatusAsync(string modelLanguage, string propertyId)
        {
            return await GetStatusAsync(modelLanguage, propertyId, CancellationToken.None);
        }

        public async Task<ModelStatus> GetStatusAsync(string modelLanguage, string propertyId, CancellationToken cancellationToken)
        {
            // Language and property id go into the query string without escaping. Configuration
            // checks and retries are left to GetAsync.
            return await GetAsync<ModelStatus>($"/status?language={modelLanguage}&propertyId={propertyId}", async response =>
            {
                return JsonConvert.DeserializeObject<ModelStatus>(await response.Content.ReadAsStringAsync());
            }, cancellationToken);
        }
    }
}
