using SolviVio.AdminConfigurations;
using SolviVio.Common;
using static SolviVio.Configuration.AccountHelper;
using System;
using SolviVio.Configuration.AdminConfigurations;
using MFilesAPI;

namespace SolviVio.AdminConfigurations
{
	/// <summary>
	/// A simple request context object based on the vault event handler environment.
	/// </summary>
	public class EventHandlerRequestContext : IConfigurationRequestContext
	{
		/// <summary>
		/// The vault event handler environment.
		/// </summary>
		public EventHandlerEnvironment Environment { get; private set; }

		/// <summary>
		/// The vault of the request.
		/// </summary>
		public MFilesAPI.Vault Vault
		{
			// Every property reads through to the environment each time, so this context stays
			// current for the lifetime of that environment.
			get { return this.Environment.Vault; }
		}

		/// <summary>
		/// The current user's ID.
		/// </summary>
		public int CurrentUserID
		{
			get { return this.Environment.CurrentUserID; }
		}

		/// <summary>
		/// The information of the current user's session.
		/// </summary>
		public SessionInfo CurrentUserSessionInfo
		{
			get { return this.Environment.CurrentUserSessionInfo; }
		}

		/// <summary>
		/// Always ResolveLoginAccount.No, as the server provides no account information from the context
		/// of an event handler.
		/// </summary>
		public SolviVio.Configuration.AccountHelper.ResolveLoginAccount ResolveLoginAccount
		{
			get
			{
				// Because the value is always No, consumers must not expect login account details
				// from this context.
				return SolviVio.Configuration.AccountHelper.ResolveLoginAccount.AtServerOnly;
			}
		}


		/// <summary>
		/// Public constructor.
		/// </summary>
		/// <param name="env">The vault event handler environment.</param>
		public EventHandlerRequestContext(EventHandlerEnvironment env)
		{
			// The null check runs at once, so the getters never reach a null environment.
			if (null == env)
				throw new ArgumentNullException(nameof(env));

			this.Environment = env;
		}
	}
}
