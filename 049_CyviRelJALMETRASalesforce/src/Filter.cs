/*
 * Turns comma-separated include and exclude filter text into one query condition string. The
 * constructor only stores the raw text. The first call to FilterConditionsAsQuery parses each side
 * through ParseFilters into Statement objects and caches them, and later calls reuse the cached
 * lists. Include conditions are emitted as written, while exclude conditions are either negated
 * or, for deletion, grouped as alternatives.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CyviRel.JALMETRA.Salesforce
{
    class Filter
    {
        public string IncludeFilter { get; private set; }
        public string ExcludeFilter { get; private set; }

        /// <summary>
        /// Null until ParseFilters runs with non-empty text; it stays null when that text is empty,
        /// which FilterConditionsAsQuery treats as having no conditions.
        /// </summary>
        private List<Statement> includeFilters;
        private List<Statement> excludeFilters;

        public Filter(string includeFilter, string excludeFilter)
        {
            IncludeFilter = includeFilter;
            ExcludeFilter = excludeFilter;
        }

        public bool HasFilters()
        {
            // Whitespace-only text counts as a filter here, although it then fails to parse and
            // throws.
            return !String.IsNullOrEmpty(IncludeFilter) || !String.IsNullOrEmpty(ExcludeFilter);
        }

        /// <summary>
        /// Every kept condition is joined with " AND ", except that for deletion the excludes are
        /// joined with " OR " inside parentheses; excludes are negated unless forDeletion is
        /// set, so "Amount &gt; 100" excluded becomes "Amount &lt;= 100". Returns an empty string
        /// when no condition survives.
        /// </summary>
        public string FilterConditionsAsQuery(bool forDeletion = false)
        {
            // Parsing happens here rather than in the constructor, so malformed text only throws
            // when a query is first built.
            this.ParseFilters();

            var query = String.Empty;
            bool hasQuery = false;

            if (this.includeFilters != null)
            {
                foreach (var statement in this.includeFilters)
                {
                    // Text such as "= 5" or "Amount >" matches the pattern but has an empty name
                    // or value, so it is skipped silently.
                    if (!String.IsNullOrEmpty(statement.FieldName) &&
                        !String.IsNullOrEmpty(statement.FieldOperator) &&
                        !String.IsNullOrEmpty(statement.FieldValue))
                    {
                        if (hasQuery)
                        {
                            query += " AND ";
                        }
                        query += statement.FieldName + " " + statement.FieldOperator + " " + statement.FieldValue;
                        hasQuery = true;
                    }
                }
            }

            if (this.excludeFilters != null)
            {
                bool hasExclude = false;
                foreach (var statement in this.excludeFilters)
                {
                    if (!String.IsNullOrEmpty(statement.FieldName) &&
                        !String.IsNullOrEmpty(statement.FieldOperator) &&
                        !String.IsNullOrEmpty(statement.FieldValue))
                    {
                        if (hasQuery)
                        {
                            // Example: include "A = 1" with excludes "B = 2, C = 3" gives "A = 1
                            // AND (B = 2 OR C = 3)" for deletion and "A = 1 AND B != 2 AND C != 3"
                            // otherwise.
                            query += (forDeletion && hasExclude) ? " OR " : " AND ";
                        }

                        if (forDeletion && !hasExclude)
                        {
                            query += "(";
                        }

                        if (forDeletion)
                        {
                            query += statement.FieldName + " " + statement.FieldOperator + " " + statement.FieldValue;
                        }
                        else
                        {
                            query += statement.FieldName + " " + ReverseFilterOperator(statement.FieldOperator) +
                                 " " + statement.FieldValue;
                        }

                        hasQuery = true;
                        hasExclude = true;
                    }
                }

                if (forDeletion && hasExclude)
                {
                    query += ")";
                }
            }

            return query;
        }

        private void ParseFilters()
        {
            // The field name may be empty. It allows word characters and dots. ">=" is tried
            // before ">", so "A >= 1" yields operator ">=" rather than ">" with value "= 1".
            // Everything after the operator, including inner spaces, becomes the value.
            Regex regex = new Regex(@"^(?<fieldname>[\w\.]*)(\s*(?<operator>>=|>|=|!=|<=|<)\s*)(?<fieldvalue>.*$)");

            if (!String.IsNullOrEmpty(this.IncludeFilter) && this.includeFilters == null)
            {
                this.includeFilters = new List<Statement>();

                // Every comma splits conditions, so "Name = 'a,b'" becomes "Name = 'a" and "b'".
                // The second part has no operator and throws.
                var filters = this.IncludeFilter.Split(',');
                foreach (var filter in filters)
                {
                    Match match = regex.Match(filter.Trim());
                    if (match.Groups["fieldname"].Success && match.Groups["operator"].Success && match.Groups["fieldvalue"].Success)
                    {
                        includeFilters.Add(new Statement(match.Groups["fieldname"].Value, match.Groups["operator"].Value, match.Groups["fieldvalue"].Value));
                    }
                    else
                    {
                        // One bad condition rejects the whole text, and the message shows the full
                        // include string rather than the failing part.
                        throw new ApplicationException(string.Format(Resources.InvalidString, this.IncludeFilter));
                    }
                }
            }

            if (!string.IsNullOrEmpty(this.ExcludeFilter) && this.excludeFilters == null)
            {
                this.excludeFilters = new List<Statement>();

                var filters = this.ExcludeFilter.Split(',');
                foreach (var filter in filters)
                {
                    Match match = regex.Match(filter.Trim());
                    if (match.Groups["fieldname"].Success && match.Groups["operator"].Success && match.Groups["fieldvalue"].Success)
                    {
                        this.excludeFilters.Add(new Statement(match.Groups["fieldname"].Value,
                                                              match.Groups["operator"].Value,
                                                              match.Groups["fieldvalue"].Value));
                    }
                    else
                    {
                        throw new ApplicationException(string.Format(Resources.InvalidString, this.ExcludeFilter));
                    }
                }
            }
        }

        private string ReverseFilterOperator(string filterOperator)
        {
            // Returns the complement of each comparison, so excluding "Amount < 10" keeps Amount
            // >= 10. Parsed text only yields these six operators.
            switch (filterOperator)
            {
                case @"=":
                    return "!=";
                case @"!=":
                    return "=";
                case @"<":
                    return ">=";
                case @"<=":
                    return ">";
                case @">":
                    return "<=";
                case @">=":
                    return "<";
                default:
                    return string.Empty;
            }
        }
    }

    /// <summary>
    /// Holds one parsed condition as raw regex text; the value is copied into the query verbatim,
    /// so any quoting must already be in the filter.
    /// </summary>
    class Statement
    {
        public string FieldName;
        public string FieldOperator;
        public string FieldValue;

        public Statement(string fieldName, string fieldOperator, string fieldValue)
        {
            this.FieldName = fieldName;
            this.FieldOperator = fieldOperator;
            this.FieldValue = fieldValue;
        }
    }
}
