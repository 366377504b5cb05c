/*
 * Records how well a trained model scored, overall and per class, together with when and how long
 * training ran and which property and language it covers. Per-class entries are appended through
 * either Add overload or taken over by the copy constructor, and per-language document counts can
 * be attached afterwards by matching class labels. Equals and GetHashCode need exact metric
 * values, while ApproximatelyEquals tolerates small differences in the three ratio metrics.
 * Neither comparison looks at TrainingStarted or TrainingDurationMs.
 */
using System;
using System.Collections.Generic;
using CyviRel.ServerBackends.Common.Utils;

namespace CyviRel.ServerBackends.ClassifierClient
{
    /// <summary>
    /// Model status (model creation results)
    /// </summary>
    [Serializable()]
    public class ModelStatus
    {
        /// <summary>
        /// Overall quality scores of the model; Equals compares them exactly and
        /// ApproximatelyEquals within 0.01.
        /// </summary>
        public double FMeasure { get; set; }
        public double Precision { get; set; }
        public double Recall { get; set; }
        /// <summary>
        /// Confusion-matrix counts for the whole model; both comparisons require them to match
        /// exactly.
        /// </summary>
        public int TruePositives { get; set; }
        public int FalsePositives { get; set; }
        public int TrueNegatives { get; set; }
        public int FalseNegatives { get; set; }
        /// <summary>
        /// Time at which the model training started.
        /// </summary>
        public DateTime? TrainingStarted { get; set; }

        /// <summary>
        /// Time which the model training required.
        /// </summary>
        public long TrainingDurationMs { get; set; }

        /// <summary>
        /// Is the model deployed (in use).
        /// </summary>
        public bool WasDeployed { get; set; } = true;
        /// <summary>
        /// The property ID on which the class works.
        /// </summary>
        public string PropertyId { get; set; } = null;
        /// <summary>
        /// The language ID for which the model was created.
        /// </summary>
        public string LanguageId { get; set; } = null;

        /// <summary>
        /// The classes in the model.
        /// </summary>
        public List<ClassStatus> Classes { get; private set; } = new List<ClassStatus>();

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ModelStatus()
        {
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="source"></param>
        public ModelStatus( ModelStatus source )
        {
            // source must not be null; every scalar field is copied, including the training time
            // and duration that the equality methods ignore.
            this.Precision = source.Precision;
            this.FMeasure = source.FMeasure;
            this.FalseNegatives = source.FalseNegatives;
            this.FalsePositives = source.FalsePositives;
            this.TrueNegatives = source.TrueNegatives;
            this.TruePositives = source.TruePositives;

            this.WasDeployed = source.WasDeployed;

            this.Recall = source.Recall;

            this.TrainingStarted = source.TrainingStarted;
            this.TrainingDurationMs = source.TrainingDurationMs;

            this.PropertyId = source.PropertyId;
            this.LanguageId = source.LanguageId;

            // The new instance starts with an empty Classes list, so this appends each of the
            // source's entries in order through Add(ClassStatus), leaving both lists with the same
            // entries in the same order.
            source.Classes.ForEach( Add );
        }

        /// <summary>
        /// Adds a class to the model status.
        /// </summary>
        public void Add( string classLabel, double fMeasure,
            double precision, double recall,
            int tp, int fp, int tn, int fn )
        {
            // Builds the entry from the given metrics, passing false as the final constructor
            // argument, then appends it; duplicate labels are not checked.
            var status = new ClassStatus(
                classLabel,
                fMeasure, precision, recall,
                tp, fp, tn, fn,
                false );

            Classes.Add( status );
        }

        /// <summary>
        /// Adds a class to the model status.
        /// </summary>
        public void Add(ClassStatus classStatus)
        {
            // Appends the given entry as is, without looking for an existing class with the same
            // label.
            Classes.Add(classStatus);
        }
        
        /// <summary>
        /// Outer keys are class labels and each inner dictionary maps a language to a document
        /// count. Classes with no matching label keep their current counts, and labels with no
        /// class are ignored. The inner dictionary is assigned by reference, so later changes to it
        /// are visible through the class.
        /// </summary>
        public void AddLanguageStatsToClassStatus(Dictionary<string, Dictionary<string, int>> languageStatsByClass)
        {
            foreach (var classStatus in Classes)
            {
                if (languageStatsByClass.TryGetValue(classStatus.ClassLabel, out var countsByLanguage))
                {
                    classStatus.DocumentCountsByLanguage = countsByLanguage;
                }
            }
        }

        /// <summary>
        /// Runs the same checks as Equals except that FMeasure, Precision and Recall may differ
        /// within the 0.01 tolerance given to IsApproximatelyEqualTo; counts, IDs and the
        /// deployment flag must match exactly and the classes must be equivalent. Two objects that
        /// pass this test can still have different hash codes.
        /// </summary>
        public bool ApproximatelyEquals( object obj )
        {
            var other = obj as ModelStatus;
            if( null == other )
                return false;

            if( WasDeployed != other.WasDeployed )
                return false;

            if( false == FMeasure.IsApproximatelyEqualTo( other.FMeasure, 0.01 ) )
                return false;
            if( false == Precision.IsApproximatelyEqualTo( other.Precision, 0.01 ) )
                return false;
            if( false == Recall.IsApproximatelyEqualTo( other.Recall, 0.01 ) )
                return false;

            if( TruePositives != other.TruePositives )
                return false;
            if( FalsePositives != other.FalsePositives )
                return false;
            if( TrueNegatives != other.TrueNegatives )
                return false;
            if( FalseNegatives != other.FalseNegatives )
                return false;

            // String != compares content ordinally, and two nulls count as equal.
            if( PropertyId != other.PropertyId )
                return false;

            if( LanguageId != other.LanguageId )
                return false;

            if( false == Classes.Equivalent( other.Classes ) )
                return false;

            return true;
        }

        /// <summary>
        /// Exact comparison: doubles go through double.Equals, so NaN matches NaN, and Classes must
        /// satisfy the Equivalent extension.
        /// </summary>
        public override bool Equals( object obj )
        {
            var other = obj as ModelStatus;
            if( null == other )
                return false;

            if( WasDeployed != other.WasDeployed )
                return false;

            if( false == FMeasure.Equals( other.FMeasure ) )
                return false;
            if( false == Precision.Equals( other.Precision ) )
                return false;
            if( false == Recall.Equals( other.Recall ) )
                return false;

            if( TruePositives != other.TruePositives )
                return false;
            if( FalsePositives != other.FalsePositives )
                return false;
            if( TrueNegatives != other.TrueNegatives )
                return false;
            if( FalseNegatives != other.FalseNegatives )
                return false;

            if( PropertyId != other.PropertyId )
                return false;

            if( LanguageId != other.LanguageId )
                return false;

            if( false == Classes.Equivalent( other.Classes ) )
                return false;

            return true;
        }

        /// <summary>
        /// Hashes the same fields that Equals compares, in the same order; null IDs contribute 0.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = -2001552909;
            hash = hash * -1521134295 + WasDeployed.GetHashCode();
            hash = hash * -1521134295 + FMeasure.GetHashCode();
            hash = hash * -1521134295 + Precision.GetHashCode();
            hash = hash * -1521134295 + Recall.GetHashCode();
            hash = hash * -1521134295 + TruePositives.GetHashCode();
            hash = hash * -1521134295 + FalsePositives.GetHashCode();
            hash = hash * -1521134295 + TrueNegatives.GetHashCode();
            hash = hash * -1521134295 + FalseNegatives.GetHashCode();
            hash = hash * -1521134295 + ( PropertyId == null ? 0 : PropertyId.GetHashCode() );
            hash = hash * -1521134295 + ( LanguageId == null ? 0 : LanguageId.GetHashCode() );
            hash = hash * -1521134295 + Classes.GetCombinedHashCode( true, false );

            return hash;
        }
    }
}
