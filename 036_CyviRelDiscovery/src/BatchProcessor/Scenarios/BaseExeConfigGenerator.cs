/*
 * Turns phrase rules into terms of a boolean expression language and declares the document
 * variables those terms read. CreateCustomBooleanExpression escapes the phrase, chooses Matches
 * for regex rules or MatchesLiteral for case-sensitive ones, puts "!" in front when negation is
 * asked for, and appends the term to the caller's list. Regex terms are checked by ValidateRegex
 * first. It then asks GetVariable for the variable named after the target document part and adds
 * it to the configuration's analysis item unless one with that name is already there.
 */
using CyviRel.BatchProcessor.ObjectAnalyzer;
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using CyviRel.BatchProcessor.Configuration;
using MfOaBoolExpParser;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CyviRel.Discovery.BatchProcessor.Scenarios
{
    public class BaseExeConfigGenerator
    {
        /// <summary>
        /// Compiles the pattern only to see whether it parses, then discards the Regex object. A
        /// parse error is rethrown as an ApplicationException whose message is a fixed prefix plus
        /// the original message, so the original exception type and stack trace are not passed on.
        /// </summary>
        internal void ValidateRegex(string pattern)
        {
            try
            {
                Regex regex = new Regex(pattern);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Configuration error in regular expression pattern: \r\n" + ex.Message);
            }
        }

        /// <summary>
        /// Maps a target document part to a locally specified extraction variable whose rule
        /// (?&lt;value&gt;.*) captures the text in a group named value. The four variables differ
        /// only in name and rule type: content, file path, title or all.
        /// </summary>
        internal Variable GetVariable(CustomRuleType customRuleType)
        {
            switch (customRuleType)
            {
                case CustomRuleType.AnalyzeObjectFileContent:
                    return new Variable()
                    {
                        Type = VariableItemType.CustomInformationExtractionRulesSpecifiedLocally,
                        VariableName = "$DocumentContent",
                        CustomRuleValue = new CustomRuleValue
                        {
                            MfDatatype = MfPlainDataType.Text,
                            Type = CustomRuleType.AnalyzeObjectFileContent,
                            CustomRule = "(?<value>.*)"
                        }
                    };
                case CustomRuleType.AnalyzeObjectFilepathIfAvailable:
                    return new Variable()
                    {
                        Type = VariableItemType.CustomInformationExtractionRulesSpecifiedLocally,
                        VariableName = "$DocumentPath",
                        CustomRuleValue = new CustomRuleValue
                        {
                            MfDatatype = MfPlainDataType.Text,
                            Type = CustomRuleType.AnalyzeObjectFilepathIfAvailable,
                            CustomRule = "(?<value>.*)"
                        }
                    };
                case CustomRuleType.AnalyzeObjectTitle:
                    return new Variable()
                    {
                        Type = VariableItemType.CustomInformationExtractionRulesSpecifiedLocally,
                        VariableName = "$DocumentTitle",
                        CustomRuleValue = new CustomRuleValue
                        {
                            MfDatatype = MfPlainDataType.Text,
                            Type = CustomRuleType.AnalyzeObjectTitle,
                            CustomRule = "(?<value>.*)"
                        }
                    };
                // AnalyzeAll and any enum value not listed above both yield $DocumentAll, so the
                // method never returns null.
                case CustomRuleType.AnalyzeAll:
                default:
                    return new Variable()
                    {
                        Type = VariableItemType.CustomInformationExtractionRulesSpecifiedLocally,
                        VariableName = "$DocumentAll",
                        CustomRuleValue = new CustomRuleValue
                        {
                            MfDatatype = MfPlainDataType.Text,
                            Type = CustomRuleType.AnalyzeAll,
                            CustomRule = "(?<value>.*)"
                        }
                    };
            }
        }

        /// <summary>
        /// Appends at most one term to customBoolExpAndTerms and makes sure cc declares the
        /// variable that term reads. Example: a title rule with CaseSensitiveMatch,
        /// ApplyNotOperator set and the phrase Invoice, if escaping leaves it as is, adds
        /// !MatchesLiteral($DocumentTitle,"Invoice").
        /// cc.ParametrizedAnalysisItem.AnalysisItem.Variables must already be non-null.
        /// </summary>
        internal void CreateCustomBooleanExpression(BasePhraseRule phraseRule, List<string> customBoolExpAndTerms, CustomConfiguration cc)
        {
            string signNot = "";

            if (phraseRule.ApplyNotOperator)
                signNot = "!";
            // Escaping happens before both the regex check and the concatenation, so ValidateRegex
            // checks the escaped text, which is exactly what ends up between the quotes of the
            // term.
            string phraseString = OaParserHelper.EscapeSpecialChars(phraseRule.PhraseString);
            // A selection other than RegexMatch or CaseSensitiveMatch, or a target part not listed
            // here, adds no term, but the variable below is still declared.
            switch (phraseRule.TargetDocPart)
            {
                case CustomRuleType.AnalyzeObjectFileContent:
                    if (phraseRule.PhraseRuleSelection == BasePhraseRule.PhraseRule.RegexMatch)
                    {
                        // Throws before anything is added, so a bad pattern leaves both the term
                        // list and cc unchanged.
                        ValidateRegex(phraseString);
                        customBoolExpAndTerms.Add(signNot + "Matches($DocumentContent,\"" + phraseString + "\")");
                    }
                    else if (phraseRule.PhraseRuleSelection == BasePhraseRule.PhraseRule.CaseSensitiveMatch)
                    {
                        customBoolExpAndTerms.Add(signNot + "MatchesLiteral($DocumentContent,\"" + phraseString + "\")");
                    }
                    break;
                case CustomRuleType.AnalyzeObjectTitle:
                    if (phraseRule.PhraseRuleSelection == BasePhraseRule.PhraseRule.RegexMatch)
                    {
                        ValidateRegex(phraseString);
                        customBoolExpAndTerms.Add(signNot + "Matches($DocumentTitle,\"" + phraseString + "\")");
                    }
                    else if (phraseRule.PhraseRuleSelection == BasePhraseRule.PhraseRule.CaseSensitiveMatch)
                    {
                        customBoolExpAndTerms.Add(signNot + "MatchesLiteral($DocumentTitle,\"" + phraseString + "\")");
                    }
                    break;
                case CustomRuleType.AnalyzeObjectFilepathIfAvailable:
                    if (phraseRule.PhraseRuleSelection == BasePhraseRule.PhraseRule.RegexMatch)
                    {
                        ValidateRegex(phraseString);
                        customBoolExpAndTerms.Add(signNot + "Matches($DocumentPath,\"" + phraseString + "\")");
                    }
                    else if (phraseRule.PhraseRuleSelection == BasePhraseRule.PhraseRule.CaseSensitiveMatch)
                    {
                        customBoolExpAndTerms.Add(signNot + "MatchesLiteral($DocumentPath,\"" + phraseString + "\")");
                    }
                    break;
                case CustomRuleType.AnalyzeAll:
                    if (phraseRule.PhraseRuleSelection == BasePhraseRule.PhraseRule.RegexMatch)
                    {
                        ValidateRegex(phraseString);
                        customBoolExpAndTerms.Add(signNot + "Matches($DocumentAll,\"" + phraseString + "\")");
                    }
                    else if (phraseRule.PhraseRuleSelection == BasePhraseRule.PhraseRule.CaseSensitiveMatch)
                    {
                        customBoolExpAndTerms.Add(signNot + "MatchesLiteral($DocumentAll,\"" + phraseString + "\")");
                    }
                    break;
            }

            Variable variable = GetVariable(phraseRule.TargetDocPart);

            // Variables are matched by name, so several phrase rules on the same document part
            // share one declaration.
            if (!cc.ParametrizedAnalysisItem.AnalysisItem.Variables.Exists(x => x.VariableName == variable.VariableName))
                cc.ParametrizedAnalysisItem.AnalysisItem.Variables.Add(variable);
        }
    }
}
