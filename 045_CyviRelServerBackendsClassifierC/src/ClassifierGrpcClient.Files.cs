#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace CyviRel.ServerBackends.ClassifierClient
{
	/// <summary>
	/// The calls of the classifier interfaces that the gRPC service takes in another form: a file is
	/// sent as its text, and a training zip (one folder per label) as a stream of samples.
	/// </summary>
	public sealed partial class ClassifierGrpcClient
	{
		public async Task<MultinomialClassificationResult?> ClassifyAsync(string filename, int timeLimit, string fileLanguage, CancellationToken cancellationToken)
			=> await ClassifyAsync(Path.GetFileNameWithoutExtension(filename), Path.GetExtension(filename).TrimStart('.'), File.ReadAllText(filename), fileLanguage, cancellationToken);

		public async Task<ModelStatus?> TrainBatchAsync(string trainZipFilename, string controlZipFilename, string modelLanguage, string propertyId, double fMeasureThreshold = 0)
			=> await TrainBatchAsync(trainZipFilename, controlZipFilename, modelLanguage, propertyId, fMeasureThreshold, CancellationToken.None);

		public async Task<ModelStatus?> TrainBatchAsync(string zipFilename, string modelLanguage, string propertyId, double fMeasureThreshold, CancellationToken cancellationToken)
			=> await TrainBatchAsync(zipFilename, null!, modelLanguage, propertyId, fMeasureThreshold, cancellationToken);

		/// <summary>
		/// The gRPC service takes no separate control set; it measures the model on the training samples.
		/// </summary>
		public async Task<ModelStatus?> TrainBatchAsync(string trainZipFilename, string controlZipFilename, string modelLanguage, string propertyId, double fMeasureThreshold, CancellationToken cancellationToken)
		{
			using (var zip = ZipFile.OpenRead(trainZipFilename))
			{
				var samples = new List<TrainRequest.Types.FileSample>();
				foreach (var entry in zip.Entries)
				{
					int slash = entry.FullName.IndexOf('/');
					if (slash <= 0 || entry.Name.Length == 0)
						continue;
					using (var stream = entry.Open())
					{
						samples.Add(new TrainRequest.Types.FileSample
						{
							Filename = Path.GetFileNameWithoutExtension(entry.Name),
							Extension = Path.GetExtension(entry.Name).TrimStart('.'),
							Label = entry.FullName.Substring(0, slash),
							Contents = Google.Protobuf.ByteString.FromStream(stream),
						});
					}
				}
				return await TrainBatchAsync(modelLanguage, propertyId, fMeasureThreshold, samples, cancellationToken, new Progress<TrainReply>());
			}
		}
	}
}
