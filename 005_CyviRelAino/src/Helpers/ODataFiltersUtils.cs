namespace CyviRel.Aino.Helpers
{
    /// <summary>
    /// Utility helpers for working with OData-style property filters.
    /// </summary>
    public static class ODataFiltersUtils
    {
        /// <summary>
        /// "and" operator.
        /// </summary>
        public static readonly string AndOperator = "and";

        /// <summary>
        /// "not" operator.
        /// </summary>
        public static readonly string NotOperator = "not";

        #region Search Functions

        /// <summary>
        /// "search.in" operator.
        /// </summary>
        /// <remarks>
        /// See documentation of support in Azure AI Search here:
        /// https://learn.microsoft.com/en-us/azure/search/search-query-odata-search-in-function
        /// </remarks>
        public static readonly string SearchInOperator = "search.in";

        /// <summary>
        /// "contains" operator.
        /// </summary>
        public static readonly string ContainsOperator = "contains";

        /// <summary>
        /// "startswith" operator.
        /// </summary>
        public static readonly string StartswithOperator = "startswith";

        /// <summary>
        /// "any" operator.
        /// </summary>
        /// <remarks>
        /// See documentation of support in Azure AI Search here:
        /// https://learn.microsoft.com/en-us/azure/search/search-query-odata-collection-operators
        /// </remarks>
        public static readonly string AnyOperator = "any";

        /// <summary>
        /// <c>all</c> operator.
        /// </summary>
        /// <remarks>
        /// See documentation of support in Azure AI Search here:
        /// https://learn.microsoft.com/en-us/azure/search/search-query-odata-collection-operators.
        /// Note that a filter with the <c>all</c> operator is effectively negated when
        /// compared to one with the standard <c>any</c> operator.
        /// See https://learn.microsoft.com/en-us/azure/search/search-query-odata-collection-operators#combining-any-and-all-filters
        /// </remarks>
        public static readonly string AllOperator = "all";

        #endregion

        #region Logical Operators

        /// <summary>
        /// "or" operator.
        /// </summary>
        public static readonly string OrOperator = "or";

        /// <summary>
        /// "eq" operator.
        /// </summary>
        public static readonly string EqOperator = "eq";

        /// <summary>
        /// "ne" operator.
        /// </summary>
        public static readonly string NeOperator = "ne";

        /// <summary>
        /// "lt" operator.
        /// </summary>
        public static readonly string LtOperator = "lt";

        /// <summary>
        /// "gt" operator.
        /// </summary>
        public static readonly string GtOperator = "gt";

        /// <summary>
        /// "le" operator.
        /// </summary>
        public static readonly string LeOperator = "le";

        /// <summary>
        /// Mathematical greater than or equal comparison operator (e.g. in the Azure AI Search OData pipeline).
        /// </summary>
        public static readonly string GeOperator = "ge";

        #endregion
    }
}
