/*
 * Per-request data for configuration calls. The Ex variant adds the caller's login account and
 * user account.
 */
using MFilesAPI;

namespace SolviVio.Configuration.AdminConfigurations
{
	public interface IConfigurationRequestContext
	{
		Vault Vault { get; }
		int CurrentUserID { get; }
		AccountHelper.ResolveLoginAccount ResolveLoginAccount { get; }
		SessionInfo CurrentUserSessionInfo { get; }		
	}

	public interface IConfigurationRequestContextEx : IConfigurationRequestContext
	{
		LoginAccount LoginAccount { get; }
		UserAccount UserAccount { get; }
	}
}
