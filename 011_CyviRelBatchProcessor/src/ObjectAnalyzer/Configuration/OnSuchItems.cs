/*
 * Describes one conditional step of an analysis pipeline: a Boolean expression over $-prefixed
 * variables, plus two nested AnalysisItem branches, one for a true result and one for a false
 * result. The class only holds data. Data-contract serialization binds each member to the key in
 * its DataMember name. The SolviVio.Configuration attributes supply the editor label, the help
 * text and the user level allowed to change each member. Both branches are AnalysisItem instances,
 * so either branch can hold further nested steps.
 */
using SolviVio.Configuration;
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.Configuration
{
    [Serializable]
    [DataContract]
    public class OnSuchItems
    {
        /// <summary>
        /// Stored under the key "booleanExpression", so renaming that key leaves previously saved
        /// configurations without their condition. There is no initializer, so an instance built in
        /// code holds null until it is set. The help text's own example, (
        /// Matches($Title,"(?i)agreement") &amp;&amp; $Date &gt; "2017-1-21" ) || $Class ==
        /// "Agreement", shows that every literal, including the date, is written as a string.
        /// </summary>
        [DataMember(Name = "booleanExpression", IsRequired = false)]
        [JsonConfEditor(Label = "That Satisfy", HelpText = "Boolean expression composed from the variable references, such as ( Matches($Title,\"(?i)agreement\") && $Date > \"2017-1-21\" ) || $Class == \"Agreement\" . \r\n\r\nVariable names must start with the $ symbol. The supported built-in truth-valued functions include: HasSomeValue($Var), HasSomePropertyValue($PropertyDefNameOrId), Matches($Var,Regex,OptionalTimeoutInMs), MatchesLiteral($Var,LiteralStringPattern,OptionalTimeoutInMs), AppearsIn($Var,$LiteralStringContext), Lang(Langcode), HasConfidenceGE($Var,Conf), and Passes($ObjectFilter). \r\n\r\nThe function \"HasSomeValue\" returns true if the variable has some value (don't care which), the function \"HasSomePropertyValue\" return true if the object at hand has the given property set, the function  \"Matches\" returns true if the variable value matches the specified .NET regular expression, the function  \"MatchesLiteral\" returns true if the variable value matches the specified plaintext literal expression, the function \"Lang\" returns true if the automatically detected object plaintext content language matches the provided language code, the function  \"HasConfidenceGE\" returns true if the variable has a confidence greater or equal to the given confidence, and the function \"Passes\" returns true if the object at hand satisfies the specified object filter. \r\n\r\nFinally, the function \"AppearsIn\" returns true if the variable value appears in one of the specified literal string contexts. The contexts are specified in a text variable value, where each line has the following syntax: \"prefix(?<value>)suffix\". \r\n\r\nTypical Boolean and comparison operators/functions and parentheses are also supported: !, &&, ||, ==, !=, <, >, <=, >=, (, ). Since variables may have zero, one, or more values, the Boolean expression has a dual role: First, it evaluates to true when the given condition is satisfied for some variable value(s). Second, it filters out from the subsequent processing those variable values (if any) not satisfying any of the conditions.\r\n\r\nAll literal values must be written as string literals in a normalized form, including dates, numbers (use period as the decimal separator), and Booleans, according to their types (e.g. as \"2016-01-27\", \"123.456\", and \"true\"). ")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string BooleanExpression { get; set; }

        /// <summary>
        /// Initialized to a new AnalysisItem, so a freshly constructed condition has a non-null
        /// then-branch. IsRequired = false lets saved data leave it out.
        /// </summary>
        [DataMember(Name = "thenItem", IsRequired = false)]
        [JsonConfEditor(Label = "Do the Following", HelpText = "Steps to be executed when the \"That Satisfy\" Boolean expression is evaluated as true. Note that variable values may be filtered by some built-in functions and comparison operations.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public AnalysisItem ThenItem { get; set; } = new AnalysisItem();

        /// <summary>
        /// Counterpart of ThenItem for a false result. It is also created non-null at construction,
        /// so code that builds an instance need not allocate an else branch, even one that stays
        /// empty.
        /// </summary>
        [DataMember(Name = "elseItem", IsRequired = false)]
        [JsonConfEditor(Label = "Else do the Following", HelpText = "Steps to be executed when the \"That Satisfy\" Boolean expression is evaluated as false. Note that variable values may be filtered by some built-in functions and comparison operations.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public AnalysisItem ElseItem { get; set; } = new AnalysisItem();

    }
}
