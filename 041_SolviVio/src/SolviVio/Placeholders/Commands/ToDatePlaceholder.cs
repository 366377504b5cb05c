/*
 * Converts timestamps into date values. Each timestamp typed value is turned into a local-kind
 * DateTime and stored in a new typed value of the date data type, giving one date per timestamp in
 * the same order.
 */
using SolviVio.Configuration;
using SolviVio.Configuration.Placeholders;
using MFilesAPI;
using System;
using System.Collections.Generic;

namespace SolviVio.Placeholders.Commands
{
    public class ToDatePlaceholder : PlaceholderCommandHandler
    {
        public override ExpansionContextType ContextType => ExpansionContextType.Date;

        public override ExpansionContextType[] AcceptsContextTypes => new[] { ExpansionContextType.Timestamp };

        protected override PlaceholderLevelType[] SupportedTypes => new[] { PlaceholderLevelType.Simple };

        public override ExpandedLevel Expand(IExpansionContext context, ObjVerExReadCache cache)
        {
            DateContext newContext = new DateContext();
            foreach (TypedValue tv in context as TimestampContext)
            {
                var asDateTime = tv.GetValueAsTimestamp().ToDateTime(DateTimeKind.Local);
                var dateValue = new TypedValue();
                // A fresh typed value is built for each entry, so the input timestamp values are
                // left unchanged.
                dateValue.SetValue(MFDataType.MFDatatypeDate, asDateTime);
                newContext.Add(dateValue);
            }
            return new ExpandedLevel(Level, context, newContext);
        }

        protected override List<PlaceholderTemplateIssue> Initialize()
        {
            return new List<PlaceholderTemplateIssue>();
        }
    }
}
