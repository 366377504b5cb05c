// Stands in for System.DirectoryServices.Protocols (LdapConnection and the types around it): a
// small LDAP v3 client that performs a simple bind (RFC 4511) over TCP or TLS.
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace System.DirectoryServices.Protocols
{
	public enum AuthType { Anonymous = 0, Basic = 1, Negotiate = 2, Ntlm = 3, Digest = 4, Sicily = 5, Dpa = 6, Msn = 7, External = 8, Kerberos = 9 }

	public delegate bool VerifyServerCertificateCallback(LdapConnection connection, X509Certificate certificate);

	public delegate X509Certificate QueryClientCertificateCallback(LdapConnection connection, byte[][] trustedCAs);

	public class LdapException : Exception
	{
		public LdapException(int errorCode, string message, string serverErrorMessage = null) : base(message)
		{
			ErrorCode = errorCode;
			ServerErrorMessage = serverErrorMessage;
		}
		public LdapException(int errorCode, string message, Exception inner) : base(message, inner) { ErrorCode = errorCode; }
		public int ErrorCode { get; }
		public string ServerErrorMessage { get; }
	}

	public class LdapDirectoryIdentifier
	{
		public LdapDirectoryIdentifier(string server, int portNumber, bool fullyQualifiedDnsHostName, bool connectionless)
		{
			Servers = new[] { server };
			PortNumber = portNumber;
			FullyQualifiedDnsHostName = fullyQualifiedDnsHostName;
			Connectionless = connectionless;
		}
		public string[] Servers { get; }
		public int PortNumber { get; }
		public bool FullyQualifiedDnsHostName { get; }
		public bool Connectionless { get; }
	}

	public class LdapSessionOptions
	{
		public int ProtocolVersion { get; set; } = 3;
		public bool SecureSocketLayer { get; set; }
		public VerifyServerCertificateCallback VerifyServerCertificate { get; set; }
		public QueryClientCertificateCallback QueryClientCertificate { get; set; }
	}

	public class LdapConnection : IDisposable
	{
		private int messageId;
		private TcpClient tcp;
		private Stream stream;

		public LdapConnection(LdapDirectoryIdentifier identifier)
		{
			Directory = identifier;
		}

		public LdapDirectoryIdentifier Directory { get; }
		public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);
		public LdapSessionOptions SessionOptions { get; } = new LdapSessionOptions();
		public AuthType AuthType { get; set; } = AuthType.Negotiate;
		public NetworkCredential Credential { private get; set; }
		public X509CertificateCollection ClientCertificates { get; } = new X509CertificateCollection();

		public void Bind()
		{
			string dn, password;
			if (AuthType == AuthType.Anonymous)
			{
				// As the real class: an anonymous bind takes no credential.
				if (!string.IsNullOrEmpty(Credential?.UserName) || !string.IsNullOrEmpty(Credential?.Password))
					throw new InvalidOperationException("An anonymous bind takes no credential.");
				dn = ""; password = "";
			}
			else if (AuthType == AuthType.Basic)
			{
				dn = Credential?.UserName ?? "";
				password = Credential?.Password ?? "";
			}
			else
			{
				throw new LdapException(7, "The authentication method is not supported.");
			}
			Connect();

			// LDAPMessage { messageID, [APPLICATION 0] BindRequest { version, name, simple [0] password } }
			var request = new MemoryStream();
			WriteTlv(request, 0x02, new[] { (byte)SessionOptions.ProtocolVersion });
			WriteTlv(request, 0x04, Encoding.UTF8.GetBytes(dn));
			WriteTlv(request, 0x80, Encoding.UTF8.GetBytes(password));
			var message = new MemoryStream();
			WriteTlv(message, 0x02, new[] { (byte)(++messageId) });
			WriteTlv(message, 0x60, request.ToArray());
			var envelope = new MemoryStream();
			WriteTlv(envelope, 0x30, message.ToArray());
			byte[] response;
			try
			{
				stream.Write(envelope.ToArray(), 0, (int)envelope.Length);
				response = ReadTlv(stream, out var tag);
			}
			catch (IOException e)
			{
				Close();
				throw new LdapException(81, "The LDAP server is unavailable.", e);
			}

			// BindResponse [APPLICATION 1] { resultCode ENUMERATED, matchedDN, diagnosticMessage }
			var body = new MemoryStream(response);
			ReadTlv(body, out _);
			var bindResponse = new MemoryStream(ReadTlv(body, out var opTag));
			if (opTag != 0x61)
				throw new LdapException(82, "The LDAP server sent an unexpected answer.");
			var resultCode = ReadTlv(bindResponse, out _);
			ReadTlv(bindResponse, out _);
			var diagnostic = Encoding.UTF8.GetString(ReadTlv(bindResponse, out _));
			int code = 0;
			foreach (var b in resultCode)
				code = (code << 8) | b;
			if (code == 49)
				throw new LdapException(code, "The supplied credential is invalid.", diagnostic);
			if (code != 0)
				throw new LdapException(code, "The LDAP bind failed with result code " + code + ".", diagnostic);
		}

		private void Connect()
		{
			if (stream != null)
				return;
			var timeout = (int)Timeout.TotalMilliseconds;
			try
			{
				tcp = new TcpClient();
				var connect = tcp.BeginConnect(Directory.Servers[0], Directory.PortNumber, null, null);
				if (!connect.AsyncWaitHandle.WaitOne(timeout))
					throw new IOException("Connecting timed out.");
				tcp.EndConnect(connect);
				tcp.ReceiveTimeout = timeout;
				tcp.SendTimeout = timeout;
				stream = tcp.GetStream();
				if (SessionOptions.SecureSocketLayer)
				{
					var ssl = new SslStream(stream, false,
						(sender, certificate, chain, errors) => SessionOptions.VerifyServerCertificate == null
							? errors == SslPolicyErrors.None
							: SessionOptions.VerifyServerCertificate(this, certificate),
						(sender, host, local, remote, issuers) =>
						{
							var certificate = SessionOptions.QueryClientCertificate?.Invoke(this, new byte[0][]);
							return certificate ?? (local.Count > 0 ? local[0] : null);
						});
					ssl.AuthenticateAsClient(Directory.Servers[0], ClientCertificates, System.Security.Authentication.SslProtocols.Tls12, false);
					stream = ssl;
				}
			}
			catch (Exception e) when (e is IOException || e is SocketException || e is System.Security.Authentication.AuthenticationException)
			{
				Close();
				throw new LdapException(81, "The LDAP server is unavailable.", e);
			}
		}

		private static void WriteTlv(Stream s, byte tag, byte[] value)
		{
			s.WriteByte(tag);
			if (value.Length < 0x80)
				s.WriteByte((byte)value.Length);
			else
			{
				var len = BitConverter.GetBytes(value.Length);
				Array.Reverse(len);
				int skip = 0;
				while (len[skip] == 0) skip++;
				s.WriteByte((byte)(0x80 | (4 - skip)));
				s.Write(len, skip, 4 - skip);
			}
			s.Write(value, 0, value.Length);
		}

		private static int ReadByte(Stream s)
		{
			var b = s.ReadByte();
			if (b < 0)
				throw new IOException("The LDAP server closed the connection.");
			return b;
		}

		private static byte[] ReadTlv(Stream s, out int tag)
		{
			tag = ReadByte(s);
			int length = ReadByte(s);
			if ((length & 0x80) != 0)
			{
				int n = length & 0x7F;
				length = 0;
				for (int i = 0; i < n; i++)
					length = (length << 8) | ReadByte(s);
			}
			var value = new byte[length];
			for (int read = 0; read < length;)
			{
				int r = s.Read(value, read, length - read);
				if (r <= 0)
					throw new IOException("The LDAP server closed the connection.");
				read += r;
			}
			return value;
		}

		private void Close()
		{
			stream?.Dispose();
			tcp?.Close();
			stream = null;
			tcp = null;
		}

		public void Dispose() => Close();
	}
}
