/*
 * Branches an instruction tree on a boolean expression. The constructor parses the expression
 * once. Each execution evaluates it against the parent value set and the runtime variables, and
 * that evaluation also splits the value set into a part for the true outcome and a part for the
 * false outcome. The then-branch runs with the first part, the optional else-branch runs with the
 * second, and if there is no else-branch a false outcome yields an empty result. The synchronous
 * and asynchronous paths follow the same steps.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Terminologies;
using CyviRel.Extensibility.IntelligenceServices;
using MfOaBoolExpParser;
using SolviVio.Configuration.Logging;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.Instructions
{
    public class ConditionStatement : Instruction
    {
        /// <summary>
        /// A parser owned by this statement. It is constructed with false and filled by Parse in
        /// the constructor.
        /// </summary>
        private Parser Condition { get; } = new Parser(false);
        private readonly Instruction thenPart;
        private readonly Instruction elsePart;

        public ConditionStatement(
            string conditionExpression,
            Instruction thenPart,
            Instruction elsePart = null,
            ILoggingContext parentLoggingContext = null)
        {
            // The expression is parsed once, when the tree is built, rather than on every
            // execution.
            Condition.Parse(conditionExpression, parentLoggingContext);
            this.thenPart = thenPart;
            this.elsePart = elsePart;
        }

        /// <summary>
        /// Both the then-branch and the else-branch are visited, so ForEach callers such as
        /// Connect and Disconnect reach every instruction in either branch.
        /// </summary>
        public override void ForEach<TType>(Action<TType> action)
        {
            // The statement itself is visited before either branch.
            if (this is TType typed) action(typed);
            thenPart.ForEach(action);
            elsePart?.ForEach(action);
        }

        /// <summary>
        /// Both the then-branch and the else-branch contribute terms to the thesaurus.
        /// </summary>
        public override async Task PopulateThesaurusAsync(IOperationContext operationContext, SimpleThesaurus thesaurus)
        {
            await thenPart.PopulateThesaurusAsync(operationContext, thesaurus);
            if (elsePart != null)
            {
                await elsePart.PopulateThesaurusAsync(operationContext, thesaurus);
            }
        }

        public override MetadataResult Execute(
            RuntimeEnvironment runtimeEnvironment,
            List<VariableValueList> parentValueSet,
            ILoggingContext parentLoggingContext = null)
        {
            // A new evaluator is created for each run and bound to that run's runtime environment,
            // so functions in the expression are evaluated in the current run's context.
            var functionEvaluatorForProcess = new ContextualFunctionEvaluatorImpl(runtimeEnvironment);
            // Evaluate returns whether the condition holds and fills both value sets. Only the set
            // that matches the outcome is passed on. For example, when the condition holds, the
            // then-branch receives valueSetInCaseTrue and valueSetInCaseFalse is discarded.
            if (Condition.Evaluate(parentValueSet, runtimeEnvironment.GetRuntimeVariablesAsVariableAssignments(),
                functionEvaluatorForProcess,
                out var valueSetInCaseTrue, out var valueSetInCaseFalse,
                true, parentLoggingContext))
            {
                return thenPart.Execute(runtimeEnvironment, valueSetInCaseTrue, parentLoggingContext);
            }

            if (elsePart != null)
            {
                return elsePart.Execute(runtimeEnvironment, valueSetInCaseFalse, parentLoggingContext);
            }

            // The condition was false and there is no else-branch. An empty MetadataResult adds
            // nothing when a caller merges results.
            return new MetadataResult();
        }

        public override async Task<MetadataResult> ExecuteAsync(
            RuntimeEnvironment runtimeEnvironment,
            List<VariableValueList> parentValueSet,
            ILoggingContext parentLoggingContext = null)
        {
            var functionEvaluatorForProcess = new ContextualFunctionEvaluatorImpl(runtimeEnvironment);
            // Evaluation runs synchronously, exactly as in Execute; only the branch call is
            // awaited.
            if (Condition.Evaluate(parentValueSet, runtimeEnvironment.GetRuntimeVariablesAsVariableAssignments(),
                functionEvaluatorForProcess,
                out var valueSetInCaseTrue, out var valueSetInCaseFalse,
                true, parentLoggingContext))
            {
                return await thenPart.ExecuteAsync(runtimeEnvironment, valueSetInCaseTrue, parentLoggingContext);
            }

            if (elsePart != null)
            {
                return await elsePart.ExecuteAsync(runtimeEnvironment, valueSetInCaseFalse, parentLoggingContext);
            }

            return new MetadataResult();
        }
    }
}
