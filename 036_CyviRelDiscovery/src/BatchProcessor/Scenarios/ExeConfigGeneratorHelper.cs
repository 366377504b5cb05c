/*
 * Turns one phrase rule into a Boolean expression string for the object analyzer and supplies the
 * variable that the expression reads. CreateCustomBooleanExpression picks the document part,
 * builds a Matches or MatchesLiteral call on that part's variable, optionally negated, and first
 * checks regex patterns with ValidateRegex. It then asks GetVariable for the matching variable
 * definition. The variable name written into the expression and the one GetVariable returns come
 * from the same document part, which lets the analyzer resolve the reference.
 */
using System;
using System.Text.RegularExpressions;
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using MfOaBoolExpParser;

namespace CyviRel.Discovery.BatchProcessor.Scenarios
{
    public static class ExeConfigGeneratorHelper
    {
        /// <summary>
        /// Compiles the pattern only to see whether it parses, then discards the Regex object. Any
        /// construction error, such as the unbalanced parenthesis in "a(b", is rethrown as an
        /// ApplicationException that carries the original message.
        /// </summary>
        internal static void ValidateRegex(string pattern)
        {
            try
            {
                new Regex(pattern);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Configuration error in regular expression pattern: \r\n" + ex.Message);
            }
        }

        /// <summary>
        /// Maps a document part to a locally defined text extraction variable whose rule captures
        /// the text into a group named value. Each case pairs a fixed variable name with its rule
        /// type, and these are the names CreateCustomBooleanExpression writes into its expressions.
        /// </summary>
        internal static Variable GetVariable(CustomRuleType customRuleType)
        {

            switch (customRuleType)
            {
                case CustomRuleType.AnalyzeObjectFilepathIfAvailable:
                    return new Variable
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
                    return new Variable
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
                case CustomRuleType.AnalyzeObjectFileContent:
                    return new Variable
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
                case CustomRuleType.AnalyzeAll:
                    return new Variable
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
                // Any other rule type falls back to the all-parts variable, which is identical to
                // the AnalyzeAll case.
                default:
                    return new Variable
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
        /// Returns the expression text and passes back, through the out parameter, the variable it
        /// refers to. Example: a title rule with RegexMatch, ApplyNotOperator set and a phrase
        /// whose escaped form is abc gives !Matches($DocumentTitle,"abc") together with the
        /// $DocumentTitle variable.
        /// </summary>
        internal static string CreateCustomBooleanExpression(BasePhraseRule phraseRule, out Variable variable)
        {
            string notOperator = "";

            if (phraseRule.ApplyNotOperator)
            {
                notOperator = "!";
            }


            // Escaping happens before validation, so ValidateRegex checks exactly the text that
            // ends up inside the quoted argument.
            string first = OaParserHelper.EscapeSpecialChars(phraseRule.PhraseString);

            // Stays empty when the selection is neither RegexMatch nor CaseSensitiveMatch, or when
            // the document part matches no case below.
            string expression = String.Empty;

            switch (phraseRule.TargetDocPart)
            {
                case CustomRuleType.AnalyzeObjectFileContent:

                    // Only regex rules go through ValidateRegex; a literal match is embedded
                    // without any compile check.
                    if (phraseRule.PhraseRuleSelection == BasePhraseRule.PhraseRule.RegexMatch)
                    {
                        ValidateRegex(first);
                        expression = notOperator + "Matches($DocumentContent,\"" + first + "\")";
                    }
                    else if(phraseRule.PhraseRuleSelection == BasePhraseRule.PhraseRule.CaseSensitiveMatch )
                    {
                        expression = notOperator + "MatchesLiteral($DocumentContent,\"" + first + "\")";
                    }
                    break;
                case CustomRuleType.AnalyzeObjectTitle:
                    if (phraseRule.PhraseRuleSelection == BasePhraseRule.PhraseRule.RegexMatch)
                    {
                        ValidateRegex(first);
                        expression = notOperator + "Matches($DocumentTitle,\"" + first + "\")";
                    }
                    else if (phraseRule.PhraseRuleSelection == BasePhraseRule.PhraseRule.CaseSensitiveMatch)
                    {
                        expression = notOperator + "MatchesLiteral($DocumentTitle,\"" + first + "\")";
                    }
                    break;
                case CustomRuleType.AnalyzeObjectFilepathIfAvailable:
                    if (phraseRule.PhraseRuleSelection == BasePhraseRule.PhraseRule.RegexMatch)
                    {
                        ValidateRegex(first);
                        expression = notOperator + "Matches($DocumentPath,\"" + first + "\")";
                    }
                    else if (phraseRule.PhraseRuleSelection == BasePhraseRule.PhraseRule.CaseSensitiveMatch)
                    {
                        expression = notOperator + "MatchesLiteral($DocumentPath,\"" + first + "\")";
                    }
                    break;
                case CustomRuleType.AnalyzeAll:

                    if (phraseRule.PhraseRuleSelection == BasePhraseRule.PhraseRule.RegexMatch)
                    {
                        ValidateRegex(first);
                        expression = notOperator + "Matches($DocumentAll,\"" + first + "\")";
                    }
                    else if (phraseRule.PhraseRuleSelection == BasePhraseRule.PhraseRule.CaseSensitiveMatch)
                    {
                        expression = notOperator + "MatchesLiteral($DocumentAll,\"" + first + "\")";
                    }
                    break;
            }

            // Runs after the switch for every input, so the out parameter is always assigned, even
            // when the expression is empty.
            variable = GetVariable(phraseRule.TargetDocPart);

            return expression;
        }
    }
}
