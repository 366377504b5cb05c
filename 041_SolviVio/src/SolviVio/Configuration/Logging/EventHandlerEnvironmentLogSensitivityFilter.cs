using MFilesAPI;

namespace SolviVio.Configuration.Logging
{
	/// <summary>
	/// Log sensitivity filter for event handler environments.
	/// </summary>
	public class EventHandlerEnvironmentLogSensitivityFilter : SolviVio.Configuration.Logging.SensitivityFilters.LogSensitivityFilterBase<SolviVio.Common.EventHandlerEnvironment>
	{
		/// <summary>
		/// Each delegate filter is resolved through the base class, with a default instance
		/// supplied for when none is registered.
		/// </summary>
		protected ILogSensitivityFilter<MFilesAPI.IObjID> GetObjIdFilter()
			=> base.ResolveDelegateFilter(() => new SolviVio.Configuration.Logging.SensitivityFilters.ObjIdLogSensitivityFilter());
		protected ILogSensitivityFilter<MFilesAPI.IObjVer> GetObjVerFilter()
			=> base.ResolveDelegateFilter(() => new SolviVio.Configuration.Logging.SensitivityFilters.ObjVerLogSensitivityFilter());
		protected ILogSensitivityFilter<MFilesAPI.ILoginAccount> GetLoginFilter()
			=> base.ResolveDelegateFilter(() => new SolviVio.Configuration.Logging.SensitivityFilters.LoginAccountLogSensitivityFilter());
		protected ILogSensitivityFilter<MFilesAPI.IUserAccount> GetUserFilter()
			=> base.ResolveDelegateFilter(() => new SolviVio.Configuration.Logging.SensitivityFilters.UserAccountLogSensitivityFilter());
		protected ILogSensitivityFilter<MFilesAPI.IValueListItem> GetVliFilter()
			=> base.ResolveDelegateFilter(() => new SolviVio.Configuration.Logging.SensitivityFilters.ValueListItemLogSensitivityFilter());

		/// <summary>
		/// Gets the supported custom (high-sensitivity) flags.
		/// See <see cref="LogSensitivityFlags"/> for globals flags.
		/// </summary>
		/// <returns>A collection of supported flags.</returns>
		public override System.Collections.Generic.IEnumerable<SensitivityFlag> GetSupportedCustomFlags()
		{
			// The result is the union of the custom flags from every delegate filter used below,
			// so that callers can set those flags on this filter.
			foreach (var flag in this.GetObjIdFilter().GetSupportedCustomFlags())
				yield return flag;
			foreach (var flag in this.GetObjVerFilter().GetSupportedCustomFlags())
				yield return flag;
			foreach (var flag in this.GetLoginFilter().GetSupportedCustomFlags())
				yield return flag;
			foreach (var flag in this.GetUserFilter().GetSupportedCustomFlags())
				yield return flag;
			foreach (var flag in this.GetVliFilter().GetSupportedCustomFlags())
				yield return flag;
		}

		/// <summary>
		/// Filters the value for a specific log sensitivity level.
		/// </summary>
		/// <param name="env">The environment value.</param>
		/// <param name="level">The required level of sensitivity.</param>
		/// <param name="flags">Log sensitivity flags to use with <paramref name="level"/> == <see cref="LogSensitivity.Custom"/>.</param>
		/// <param name="format">The format string to either return (level == LogSensitivity.Insensitive) or filter the value (level == LogSensitivity.Custom).</param>
		/// <param name="formatProvider">The format provider</param>
		/// <returns>The value to write to the log.</returns>
		public override string FilterValueForLogging(SolviVio.Common.EventHandlerEnvironment env, LogSensitivity level, System.Collections.Generic.IEnumerable<SensitivityFlag> flags, string format, System.IFormatProvider formatProvider)
		{
			// A null environment gives the shared empty placeholder instead of throwing.
			if (env == null)
				return SolviVio.Configuration.Logging.SensitivityFilters.LogSensitivityFilterBase.EmptyValue;

			var filtered = $"Type:{env.Type}";

			// ObjVer takes priority over ObjID because it already contains the object ID, so only
			// one of the two is written.
			if (env.ObjVer != null)
				filtered += ", " + this.GetObjVerFilter().FilterValueForLogging(env.ObjVer, level, flags, "l", formatProvider);
			else if (env.ObjID != null)
				filtered += ", " + this.GetObjIdFilter().FilterValueForLogging(env.ObjID, level, flags, "l", formatProvider);

			if (env.ValueListItem != null)
				filtered += ", " + this.GetVliFilter().FilterValueForLogging(env.ValueListItem, level, flags, "l", formatProvider);

			if (env.UserAccount != null)
				filtered += ", " + this.GetUserFilter().FilterValueForLogging(env.UserAccount, level, flags, "l", formatProvider);
			// Only the group ID is written here, without any filter, so the group name is never
			// included.
			if (env.UserGroupAdmin != null)
				filtered += $", UserGroup:{env.UserGroupAdmin.UserGroup.ID}";

			if (env.LoginAccount != null)
				filtered += ", " + this.GetLoginFilter().FilterValueForLogging(env.LoginAccount, level, flags, "l", formatProvider);

			if (env.View != null)
				filtered += $", {(env.View.Common ? "Common" : "Private")}View:{env.View.ID}";

			// MemberID is written only for group membership events, where it refers to the account
			// or group being added or removed.
			switch (env.EventType)
			{
				case MFEventHandlerType.MFEventHandlerGroupMembershipAccountCreate: // An Account is added to a UserGroup
				case MFEventHandlerType.MFEventHandlerGroupMembershipAccountRemove: // An Account is removed from a UserGroup
				case MFEventHandlerType.MFEventHandlerGroupMembershipGroupCreate: // A UserGroup is added to a UserGroup
				case MFEventHandlerType.MFEventHandlerGroupMembershipGroupRemove: // A UserGroup is removed from a UserGroup
					filtered += $", GroupMember:{env.MemberID}";
					break;
			}

			filtered += $", CurrentUser:{env.CurrentUserID}";
			return filtered;
		}
	}
}
