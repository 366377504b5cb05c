/*
 * Converts between a ClassifyReply, which maps each property to its labelled confidences, and a
 * MultinomialClassificationResult. ToMultinomial adds every label and confidence under its
 * property key and copies the message texts into errorLabels.
 */
namespace CyviRel.ServerBackends.ClassifierClient
{
    public static class ClassifyReplyExtensions
    {
        public static MultinomialClassificationResult ToMultinomial(this ClassifyReply classificationReply)
        {
            var multinomial = new MultinomialClassificationResult();

            foreach(var propResult in classificationReply.PropertyResults)
            {
                foreach(var result in propResult.Value.Results)
                {
                    multinomial.Add(propResult.Key, result.Label, result.Confidence);
                }
            }

            foreach(var error in classificationReply.MessageTexts)
            {
                multinomial.errorLabels.Add(error);
            }

            return multinomial;
        }

        /// <summary>
        /// The conversion back reads only ModelClassifications and keeps only each label and
        /// confidence, so error labels and the Recommended flag are not carried into the reply.
        /// </summary>
        public static ClassifyReply FromMultinomial(MultinomialClassificationResult multinomial)
        {
            var classificationReply = new ClassifyReply();
            foreach(var pair in multinomial.ModelClassifications)
            {
                var classifications = new ClassifyReply.Types.Classifications();
                foreach (var result in pair.Value)
                {
                    classifications.Results.Add(new ClassifyReply.Types.Classification()
                    {
                        Label = result.ClassLabel,
                        Confidence = result.Confidence
                    });
                }

                // A duplicate property key here would make the map insert throw.
                classificationReply.PropertyResults.Add(pair.Key, classifications);
            }

            return classificationReply;
        }
    }

}
