/*
 * Holds the vault, user ID and session for a configuration request. On first read it looks up the
 * user's login account and user account, then caches each in a private field. Subclasses set
 * Vault, CurrentUserID and ResolveLoginAccount through the protected setters, and must do so
 * before either account is read.
 */
using MFilesAPI;

namespace SolviVio.Configuration.AdminConfigurations
{

	public class DefaultConfigurationRequestContextEx: IConfigurationRequestContextEx
	{
	    private UserAccount userAccount = null;
        private LoginAccount loginAccount = null;

		public virtual Vault Vault { get; protected set; }		
		public virtual int CurrentUserID { get; protected set; }
		public virtual AccountHelper.ResolveLoginAccount ResolveLoginAccount { get; protected set; }
		public virtual SessionInfo CurrentUserSessionInfo { get; protected set; }
		public virtual LoginAccount LoginAccount { 
			get
			{
				// A null lookup result is not cached, so the next read queries the vault again.
				if(loginAccount != null)
					return loginAccount;

                loginAccount = AccountHelper.GetLoginAccountOfUser(Vault, CurrentUserID, ResolveLoginAccount);
				return loginAccount;
			} 
			protected set {
                loginAccount = value;
			} 
		}
		
		public virtual UserAccount UserAccount { 
			get
			{
				if(userAccount != null)
					return userAccount;

				userAccount = Vault.UserOperations.GetUserAccount(CurrentUserID);
				return userAccount;
			} 
			protected set {
				userAccount = value;
			} 
		}
	}
}
