// Stands in for Thinktecture.IdentityModel's WS-Trust bindings: the abstract WSTrustBinding (a WCF
// binding built from a security element, text encoding and an HTTP(S) transport) and the
// user-name binding used for the AD FS usernamemixed endpoint.
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Thinktecture.IdentityModel.WSTrust
{
	public abstract class WSTrustBinding : Binding
	{
		protected WSTrustBinding(SecurityMode securityMode)
		{
			SecurityMode = securityMode;
		}

		public SecurityMode SecurityMode { get; set; }

		public override string Scheme => SecurityMode == SecurityMode.Message || SecurityMode == SecurityMode.None ? "http" : "https";

		protected abstract SecurityBindingElement CreateSecurityBindingElement();

		protected virtual void ApplyTransportSecurity(HttpTransportBindingElement transport) { }

		public override BindingElementCollection CreateBindingElements()
		{
			var elements = new BindingElementCollection();
			var security = CreateSecurityBindingElement();
			if (security != null)
			{
				security.MessageSecurityVersion = MessageSecurityVersion.WSSecurity11WSTrust13WSSecureConversation13WSSecurityPolicy12BasicSecurityProfile10;
				elements.Add(security);
			}
			elements.Add(new TextMessageEncodingBindingElement(MessageVersion.Default, System.Text.Encoding.UTF8));
			HttpTransportBindingElement transport = Scheme == "https" ? new HttpsTransportBindingElement() : new HttpTransportBindingElement();
			if (SecurityMode == SecurityMode.Transport)
				ApplyTransportSecurity(transport);
			elements.Add(transport);
			return elements;
		}
	}

	/// <summary>WS-Trust binding that sends a user name and password.</summary>
	public class UserNameWSTrustBinding : WSTrustBinding
	{
		public UserNameWSTrustBinding() : this(SecurityMode.Message) { }
		public UserNameWSTrustBinding(SecurityMode securityMode) : base(securityMode) { }

		protected override void ApplyTransportSecurity(HttpTransportBindingElement transport)
		{
			transport.AuthenticationScheme = AuthenticationSchemes.Basic;
		}

		protected override SecurityBindingElement CreateSecurityBindingElement()
		{
			if (SecurityMode.Message == SecurityMode)
				return SecurityBindingElement.CreateUserNameForCertificateBindingElement();
			if (SecurityMode.TransportWithMessageCredential == SecurityMode)
				return SecurityBindingElement.CreateUserNameOverTransportBindingElement();
			return null;
		}
	}
}
