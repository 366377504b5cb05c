using System;
using System.Collections.Generic;

namespace CyviRel.ExternalConnectors.Libs.EntityExtractors.Eduction
{
    public class IdolEductionInvocationConfiguration
    {
        // This is actually a set, not a hash-set, but there's no ImmutableSet in dotnet framework 4.7
        public HashSet<String> GrammarFiles { get; set; } = new HashSet<string>();
        public HashSet<String> Entities { get; set; } = new HashSet<string>();
    }
}
