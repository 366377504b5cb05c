/*
 * Configures a WS-Trust binding that authenticates with the current Windows identity: HTTP
 * transport uses Negotiate, and the security mode picks SSPI negotiation at message level or over
 * transport.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Net;

namespace Thinktecture.IdentityModel.WSTrust
{
	public class WindowsWSTrustBinding : WSTrustBinding
	{
		/// <summary>
		/// Without an argument, message-level security is used.
		/// </summary>
		public WindowsWSTrustBinding() : this(SecurityMode.Message) { }
		public WindowsWSTrustBinding(SecurityMode securityMode) : base(securityMode) { }

		protected override void ApplyTransportSecurity(HttpTransportBindingElement transport)
		{
			transport.AuthenticationScheme = AuthenticationSchemes.Negotiate;
		}

		protected override SecurityBindingElement CreateSecurityBindingElement()
		{
			if (SecurityMode.Message == this.SecurityMode)
			{
				return SecurityBindingElement.CreateSspiNegotiationBindingElement(true);
			}
			if (SecurityMode.TransportWithMessageCredential == this.SecurityMode)
			{
				return SecurityBindingElement.CreateSspiNegotiationOverTransportBindingElement(true);
			}
			// Any other security mode gets no security binding element.
			return null;
		}
	}
}
