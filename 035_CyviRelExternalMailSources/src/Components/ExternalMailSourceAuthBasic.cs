/*
 * COM-visible authenticator that ExternalMailSourceAuthFactory hands out for sources whose
 * AuthType is Basic. Apart from Init, each entry point throws NotSupportedException, whether it
 * takes a MailSource or its JSON form and whether it is interactive or silent, so no token is ever
 * produced here.
 */
using System;
using System.Runtime.InteropServices;
using CyviRel.ExternalMailSources.Types;

namespace CyviRel.ExternalMailSources.Components
{
    [Guid("49BD2923-3EE4-5974-9354-C3328B8CE2AA")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]

    /// <summary>
    /// Basic authentication.
    /// </summary>
    public class ExternalMailSourceAuthBasic : IExternalMailSourceAuth, IExternalMailSourceAuthJson
    {
        #region Methods

        /// <summary>
        /// Stores the configuration in the static ExternalMailSourcesModule.Configuration that
        /// every component reads, then starts the shared logger; it is the only member here that
        /// returns normally.
        /// </summary>
        void IExternalMailSourceAuthJson.Init(ExternalMailSourcesCommonConf configuration)
        {
            ExternalMailSourcesModule.Configuration = configuration;
            ExternalMailSourceLogger.Init();
        }
        #endregion Methods

        #region Implementation of IExternalMailSourceAuth interface

        string IExternalMailSourceAuth.AuthenticateInterActive(ref MailSource mailSource)
        {
            throw new NotSupportedException("Basic authentication is not supported.");
        }

        string IExternalMailSourceAuthJson.AuthenticateInterActive(ref string mailSourceAsJson)
        {
            throw new NotSupportedException("Basic authentication is not supported.");
        }

        string IExternalMailSourceAuth.AuthenticateSilent(ref MailSource mailSource)
        {
            throw new NotSupportedException("Basic authentication is not supported.");
        }

        string IExternalMailSourceAuthJson.AuthenticateSilent(ref string mailSourceAsJson)
        {
            throw new NotSupportedException("Basic authentication is not supported.");
        }

        #endregion
    }
}
