using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace CyviRel.ServerBackends.ClassifierClient
{
	/// <summary>
	/// The calls of the classifier interfaces that the HTTP service takes in another form: text is
	/// sent as a file, and a stream of samples as a training zip with one folder per label.
	/// </summary>
	public sealed partial class ClassifierClient
	{
		public async Task<MultinomialClassificationResult> ClassifyAsync(string filename, string extension, string contents, string fileLanguage, CancellationToken cancellationToken)
		{
			string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(directory);
			try
			{
				string path = Path.Combine(directory, Path.GetFileNameWithoutExtension(filename) + "." + extension);
				File.WriteAllText(path, contents);
				return await ClassifyAsync(path, 0, fileLanguage, cancellationToken);
			}
			finally
			{
				Directory.Delete(directory, true);
			}
		}

		public async Task<ModelStatus> TrainBatchAsync(string modelLanguage, string propertyId, double fMeasureThreshold, IEnumerable<TrainRequest.Types.FileSample> fileSamples, CancellationToken cancellationToken, IProgress<TrainReply> statusUpdates)
		{
			string zipFilename = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
			try
			{
				using (var zip = ZipFile.Open(zipFilename, ZipArchiveMode.Create))
				{
					foreach (var sample in fileSamples)
					{
						var entry = zip.CreateEntry(sample.Label + "/" + Path.GetFileNameWithoutExtension(sample.Filename) + "." + sample.Extension);
						using (var stream = entry.Open())
						{
							sample.Contents.WriteTo(stream);
						}
					}
				}
				return await TrainBatchAsync(zipFilename, null, modelLanguage, propertyId, fMeasureThreshold, cancellationToken);
			}
			finally
			{
				File.Delete(zipFilename);
			}
		}
	}
}
