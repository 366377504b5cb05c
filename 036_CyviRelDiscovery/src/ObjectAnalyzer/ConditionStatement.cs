/*
 * Represents an if/else node in the instruction tree. The boolean expression is parsed once when
 * the node is built and evaluated on every Execute against the incoming value set and the runtime
 * variables. Evaluation gives both the branch decision and the value lists handed to that branch.
 * ForEach and thesaurus population walk both branches whatever the condition.
 */
using System;
using System.Threading.Tasks;
using CyviRel.Extensibility.IntelligenceServices;
using MfOaBoolExpParser;

namespace CyviRel.Discovery.ObjectAnalyzer
{
    public class ConditionStatement : Instruction
    {
        private readonly Instruction thenPart;
        private readonly Instruction elsePart;

        /// <summary>
        /// Each node owns its own parser, which holds the parsed expression from construction
        /// through every later Evaluate call.
        /// </summary>
        private Parser Condition { get; } = new Parser(debugEnabled: false);

        public ConditionStatement(string conditionExpression, Instruction thenPart, Instruction elsePart = null)
        {
            // The expression is parsed here, once, while the tree is built; Execute only evaluates
            // it.
            Condition.Parse(conditionExpression);

            this.thenPart = thenPart;
            this.elsePart = elsePart;
        }

        /// <summary>
        /// The else part is visited too, so a ForEach search, for example one that finds extractor
        /// calls to connect, also sees instructions that sit only in the else branch.
        /// </summary>
        public override void ForEach<TType>(Action<TType> action)
        {
            // Pre-order walk: this node first, then every node of the then branch, then the else
            // branch if present.
            var ActionMode = this as TType;
            if(ActionMode != null)
            {
                action.Invoke(ActionMode);
            }
            thenPart.ForEach(action);
            elsePart?.ForEach(action);
        }

        public override async Task PopulateThesaurusAsync(Extensibility.Applications.IOperationContext operationContext, Extensibility.Framework.Terminologies.SimpleThesaurus thesaurus)
        {
            // Both the then branch and the else branch contribute terms to the thesaurus.
            await thenPart.PopulateThesaurusAsync(operationContext, thesaurus);
            if (elsePart != null)
            {
                await elsePart.PopulateThesaurusAsync(operationContext, thesaurus);
            }
        }

        public override MetadataResult Execute(RuntimeEnvironment runtimeEnvironment, System.Collections.Generic.List<VariableValueList> parentValueSet)
        {
            var functionEvaluator = new ContextualFunctionEvaluatorImpl(runtimeEnvironment);
            var truePartValues = new System.Collections.Generic.List<VariableValueList>();
            var falsePartValues = new System.Collections.Generic.List<VariableValueList>();

            // Besides the branch decision, Evaluate fills truePartValues and falsePartValues, and
            // the chosen branch runs on the matching list instead of on parentValueSet.
            if (Condition.Evaluate(parentValueSet, runtimeEnvironment.GetRuntimeVariablesAsVariableAssignments(), functionEvaluator, out truePartValues, out falsePartValues))
            {
                return thenPart.Execute(runtimeEnvironment, truePartValues);
            }
            else if (elsePart != null)
            {
                return elsePart.Execute(runtimeEnvironment, falsePartValues);
            }
            else
            {
                // With a false condition and no else branch, the node contributes an empty result.
                return new MetadataResult();
            }
        }
    }
}
