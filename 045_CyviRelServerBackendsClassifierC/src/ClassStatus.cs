using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CyviRel.ServerBackends.ClassifierClient
{
	/// <summary>
	/// A single document type that can be used to build a new classification model.
	///
	/// Documents for the class must be prepared in advance for the build.
	/// </summary>
	// The client library parses this model from the serverside api response.
	// The models have been moved here from the service side
	// for backward compatibility with 25.2 version of clients working on 25.4 servers.
	[Serializable]
	public class ClassStatus : IComparable<ClassStatus>
	{
		/// <summary>
		/// Label, metrics and counts all take part in Equals and GetHashCode, which keeps the two
		/// consistent with each other.
		/// </summary>
		public string ClassLabel { get; set; }
		public double FMeasure { get; set; }
		public double Precision { get; set; }
		public double Recall { get; set; }
		public int TruePositives { get; set; }
		public int FalsePositives { get; set; }
		public int TrueNegatives { get; set; }
		public int FalseNegatives { get; set; }
		public bool IsJunk { get; set; }

        /// <summary>
        /// Filled until a model is trained.
        /// </summary>
        public Dictionary<string, int> DocumentCountsByLanguage { get; set; }

		public ClassStatus(string classLabel, double fMeasure, double precision, double recall, int tp, int fp, int tn, int fn, bool isJunk = false)
		{
			this.ClassLabel = classLabel;
			this.FMeasure = fMeasure;
			this.Precision = precision;
			this.Recall = recall;
			this.TruePositives = tp;
			this.FalsePositives = fp;
			this.TrueNegatives = tn;
			this.FalseNegatives = fn;
			this.IsJunk = isJunk;
		}

		/// <summary>
		/// A parameterless constructor, presumably kept so that JSON and XML deserializers can
		/// create instances.
		/// </summary>
		public ClassStatus()
		{
		}

		public override bool Equals(object obj)
		{
			var status = obj as ClassStatus;
			return status != null &&
				ClassLabel == status.ClassLabel &&
				FMeasure == status.FMeasure &&
				Precision == status.Precision &&
				Recall == status.Recall &&
				TruePositives == status.TruePositives &&
				FalsePositives == status.FalsePositives &&
				TrueNegatives == status.TrueNegatives &&
				FalseNegatives == status.FalseNegatives &&
				IsJunk == status.IsJunk;
		}

		public override int GetHashCode()
		{
			// Unchecked int arithmetic lets the multiplications wrap around on overflow, which is
			// the intended behavior for a hash.
			var hashCode = 662704054;
			hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ClassLabel);
			hashCode = hashCode * -1521134295 + FMeasure.GetHashCode();
			hashCode = hashCode * -1521134295 + Precision.GetHashCode();
			hashCode = hashCode * -1521134295 + Recall.GetHashCode();
			hashCode = hashCode * -1521134295 + TruePositives.GetHashCode();
			hashCode = hashCode * -1521134295 + FalsePositives.GetHashCode();
			hashCode = hashCode * -1521134295 + TrueNegatives.GetHashCode();
			hashCode = hashCode * -1521134295 + FalseNegatives.GetHashCode();
			hashCode = hashCode * -1521134295 + IsJunk.GetHashCode();
			return hashCode;
		}

		/// <summary>
		/// Only the label is used for ordering, so sorting can put unequal statuses next to each
		/// other as ties. The label must not be null, and other must not be null.
		/// </summary>
		public int CompareTo(ClassStatus other)
		{
			return ClassLabel.CompareTo(other.ClassLabel);
		}
	}
}
