using System.Collections.Generic;
using CyviRel.BatchProcessor.ObjectAnalyzer.RValues;
using CyviRel.Extensibility.Applications;
using MFilesAPI;

namespace CyviRel.BatchProcessor.ObjectAnalyzer
{
    /// <summary>
    /// State of the compiled analysis procedure.
    /// </summary>
    public class StaticEnvironment
    {
        /// <summary>
        /// Reference to the application.
        /// </summary>
        public IApplicationContext ApplicationContext { get;  }

        /// <summary>
        /// Variable declarations.
        /// </summary>
        public Dictionary<string, RValue> VariableDeclarations { get; } = new Dictionary<string, RValue>();

        /// <summary>
        /// Initialize the static environment.
        /// </summary>
        /// <param name="applicationContext"></param>
        public StaticEnvironment(IApplicationContext applicationContext)
        {
            // Initialize.
            ApplicationContext = applicationContext;
        }
    }
}
