/*
 * Carries the application context together with a table that maps variable names to their declared
 * RValues, holding no request data.
 */
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Terminologies;
using CyviRel.Extensibility.IntelligenceServices;
using System.Collections.Generic;

namespace CyviRel.Discovery.ObjectAnalyzer
{
    public class StaticEnvironment
    {
        public IApplicationContext ApplicationContext { get; }

        public Dictionary<string, RValue> VariableDeclarations { get; } = new Dictionary<string, RValue>();

        public StaticEnvironment(IApplicationContext applicationContext)
        {
            ApplicationContext = applicationContext;
        }
    }
}
