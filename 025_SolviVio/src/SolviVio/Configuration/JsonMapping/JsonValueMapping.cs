/*
 * Pairs a source and a target path with an optional converter. Invert swaps the paths and inverts
 * the converter, keeping null when there is none.
 */
using System;

namespace SolviVio.Configuration.JsonMapping
{
	public class JsonValueMapping
	{
		public string SourcePath { get; private set; }

		public string TargetPath { get; private set; }

		public IJsonValueConverter Converter { get; set; }

		public JsonValueMapping(string sourcePath, string targetPath, IJsonValueConverter converter = null)
		{
			// Only null or empty paths are rejected here; whitespace-only strings pass.
			if (string.IsNullOrEmpty(sourcePath))
				throw new ArgumentNullException(nameof(sourcePath));
			if (string.IsNullOrEmpty(targetPath))
				throw new ArgumentNullException(nameof(targetPath));

			this.SourcePath = sourcePath;
			this.TargetPath = targetPath;
			this.Converter = converter;
		}

		public JsonValueMapping Invert()
		{
			return new JsonValueMapping(this.TargetPath, this.SourcePath, this.Converter?.Invert());
		}
	}
}
