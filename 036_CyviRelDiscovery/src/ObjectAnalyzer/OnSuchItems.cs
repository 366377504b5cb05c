/*
 * Holds one conditional branch of the analysis tree: a Boolean expression over variables, the
 * AnalysisItem to run when it is true and the AnalysisItem to run when it is false. Each branch is
 * itself an AnalysisItem that can hold further OnSuchItems, so conditions nest to any depth. For
 * instance, with the expression $Class == "Agreement", an object whose Class variable holds
 * Agreement takes ThenItem and any other object takes ElseItem.
 */
using System;
using System.Runtime.Serialization;
using SolviVio.Configuration;

namespace CyviRel.Discovery.ObjectAnalyzer
{
    [Serializable]
    [DataContract]
    public class OnSuchItems
    {
        /// <summary>
        /// Has no initializer, so a new entry has a null expression, unlike the two branches, which
        /// start as empty items.
        /// </summary>
        [DataMember(Name = "booleanExpression", IsRequired = false)] 
        [JsonConfEditor(Label = "That Satisfy", HelpText = "Boolean expression composed from the variable references, such as ( Matches($Title,\"(?i)agreement\") && $Date > \"2017-1-21\" ) || $Class == \"Agreement\" . \r\n\r\nVariable names must start with the $ symbol. The supported built-in truth-valued functions include: HasSomeValue($Var), HasSomePropertyValue($PropertyDefNameOrId), Matches($Var,Regex,OptionalTimeoutInMs), MatchesLiteral($Var,LiteralStringPattern,OptionalTimeoutInMs), AppearsIn($Var,$LiteralStringContext), Lang(Langcode), HasConfidenceGE($Var,Conf), and Passes($ObjectFilter). \r\n\r\nThe function \"HasSomeValue\" returns true if the variable has some value (don't care which), the function \"HasSomePropertyValue\" return true if the object at hand has the given property set, the function  \"Matches\" returns true if the variable value matches the specified .NET regular expression, the function  \"MatchesLiteral\" returns true if the variable value matches the specified plaintext literal expression, the function \"Lang\" returns true if the automatically detected object plaintext content language matches the provided language code, the function  \"HasConfidenceGE\" returns true if the variable has a confidence greater or equal to the given confidence, and the function \"Passes\" returns true if the object at hand satisfies the specified object filter. \r\n\r\nFinally, the function \"AppearsIn\" returns true if the variable value appears in one of the specified literal string contexts. The contexts are specified in a text variable value, where each line has the following syntax: \"prefix(?<value>)suffix\". \r\n\r\nTypical Boolean and comparison operators/functions and parentheses are also supported: !, &&, ||, ==, !=, <, >, <=, >=, (, ). Since variables may have zero, one, or more values, the Boolean expression has a dual role: First, it evaluates to true when the given condition is satisfied for some variable value(s). Second, it filters out from the subsequent processing those variable values (if any) not satisfying any of the conditions.\r\n\r\nAll literal values must be written as string literals in a normalized form, including dates, numbers (use period as the decimal separator), and Booleans, according to their types (e.g. as \"2016-01-27\", \"123.456\", and \"true\"). ")]
        public string BooleanExpression { get; set; }

        /// <summary>
        /// An empty AnalysisItem declares no variables, actions or nested conditions. It is still
        /// Enabled, because that member defaults to true.
        /// </summary>
        [DataMember(Name = "thenItem", IsRequired = false)]
        [JsonConfEditor(Label = "Do the Following", HelpText = "Steps to be executed when the \"That Satisfy\" Boolean expression is evaluated as true. Note that variable values may be filtered by some built-in functions and comparison operations.")]
        public AnalysisItem ThenItem { get; set; } = new AnalysisItem();
        
        /// <summary>
        /// Has the same empty default as ThenItem, so a condition used only for its true case needs
        /// no else branch configured.
        /// </summary>
        [DataMember(Name = "elseItem", IsRequired = false)]
        [JsonConfEditor(Label = "Else do the Following", HelpText = "Steps to be executed when the \"That Satisfy\" Boolean expression is evaluated as false. Note that variable values may be filtered by some built-in functions and comparison operations.")]
        public AnalysisItem ElseItem { get; set; } = new AnalysisItem();
        
    }
}
