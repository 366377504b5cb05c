/*
 * Walks the data-member tree of a type depth-first, calling the callback for each member in
 * DataMember order before descending into that member's underlying type. A single WalkerControl is
 * shared by the whole walk: the callback sets Skip to keep the walk out of the current member's
 * children, or Cancel to stop the walk everywhere.
 */
using System;
using System.Linq;

namespace SolviVio.Configuration.JsonMapping
{
    public class WalkerControl
    {
        public bool Skip { get; set; }
        public bool Cancel { get; set; }
    }

	public class DataMemberWalker
	{
		public void Walk(DataMemberInfo parent, JsonConfDataMemberWalkerCallback callback)
		{
			if (parent == null)
				throw new ArgumentNullException(nameof(parent));
			if (callback == null)
				throw new ArgumentNullException(nameof(callback));

            WalkRecurse(parent.UnderlyingType, parent, callback, new WalkerControl());
		}

		public void Walk(Type type, JsonConfDataMemberWalkerCallback callback)
		{
			if (type == null)
				throw new ArgumentNullException(nameof(type));
			if (callback == null)
				throw new ArgumentNullException(nameof(callback));

            WalkRecurse(type, null, callback, new WalkerControl());
		}

		protected void WalkRecurse(Type type, DataMemberInfo parent, JsonConfDataMemberWalkerCallback callback, WalkerControl control)
		{
			if (type == null)
				throw new ArgumentNullException(nameof(type));
			if (callback == null)
				throw new ArgumentNullException(nameof(callback));

			var members = DataMemberInfo.GetDataMembers(type, parent);
			foreach (var member in members)
			{
                // This is checked before every member, so a Cancel set inside a nested call also
                // ends each enclosing loop.
                if (control.Cancel)
                    break;

				// Do the callback
				callback(member, control);

                // Skip applies only to the member just visited, so it is cleared here; left set,
                // it would also prune every later sibling.
                if (control.Skip)
                {
                    control.Skip = false;
                }
                else if (!control.Cancel)
                {
					// Nothing more inside enums, so do not recurse.
					if (member.UnderlyingType.IsEnum)
						continue;

                    WalkRecurse(member.UnderlyingType, member, callback, control);
                }
            }
		}
	}
}
