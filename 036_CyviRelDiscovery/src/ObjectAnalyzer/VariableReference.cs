/*
 * Stands for a named variable inside an expression. When evaluated, it returns whatever the
 * runtime environment holds under that name, while thesaurus population is passed to the target
 * value given at construction.
 */
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Terminologies;
using System.Threading.Tasks;

namespace CyviRel.Discovery.ObjectAnalyzer
{
	public class VariableReference : RValue
	{
		private readonly string refVariableName;
		public readonly RValue targetValue;

		public VariableReference(string refVariableName, RValue targetValue)
		{
			this.refVariableName = refVariableName;
			this.targetValue = targetValue;
		}

		public override void ForEach<TType>(System.Action<TType> action)
		{
			base.ForEach(action);
		}

		public override Task PopulateThesaurus(IOperationContext operationContext, SimpleThesaurus thesaurus)
		{
			return targetValue.PopulateThesaurus(operationContext, thesaurus);
		}

		public override MetadataResult GetValueRef(RuntimeEnvironment runtimeEnvironment)
		{
			// The lookup uses only the name, so targetValue plays no part in the result.
			return runtimeEnvironment.GetVariableValue(refVariableName);
		}
	}
}
