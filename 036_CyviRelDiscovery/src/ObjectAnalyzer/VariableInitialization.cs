/*
 * Binds a name to an RValue without evaluating it: Execute registers the RValue itself in the
 * runtime environment, and ForEach passes the action straight to that value.
 */
using System;

namespace CyviRel.Discovery.ObjectAnalyzer
{
	public class VariableInitialization
	{
		string VariableName { get; }
		RValue Value { get; }

		public VariableInitialization(string variableName, RValue value)
		{
			this.VariableName = variableName;
			this.Value = value;
		}

		public virtual void ForEach<TType>(Action<TType> action)
			where TType : class
		{
			this.Value.ForEach(action);
		}

		public void Execute(RuntimeEnvironment runtimeEnvironment)
		{
			runtimeEnvironment.AddVariable(this.VariableName, this.Value);
		}

	}
}
