using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Auth.Tests
{
	/// <summary>
	/// LDAP over TLS in front of the test directory: accepts TLS on a free 127.0.0.1 port with the
	/// given (self-signed) certificate and passes the plain LDAP bytes on to 127.0.0.1:3389.
	/// </summary>
	sealed class LdapsProxy : IDisposable
	{
		private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		private readonly X509Certificate2 certificate;

		public LdapsProxy(X509Certificate2 certificate)
		{
			this.certificate = certificate;
			listener.Start();
			new Thread(Accept) { IsBackground = true }.Start();
		}

		public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

		private void Accept()
		{
			while (true)
			{
				TcpClient client;
				try { client = listener.AcceptTcpClient(); }
				catch (Exception) { return; }
				Task.Run(() =>
				{
					try
					{
						using (client)
						using (var tls = new SslStream(client.GetStream()))
						using (var server = new TcpClient("127.0.0.1", 3389))
						{
							tls.AuthenticateAsServer(certificate, false, System.Security.Authentication.SslProtocols.Tls12, false);
							var plain = server.GetStream();
							var up = tls.CopyToAsync(plain);
							var down = plain.CopyToAsync(tls);
							Task.WaitAny(up, down);
						}
					}
					catch (Exception) { }
				});
			}
		}

		public void Dispose() => listener.Stop();
	}
}
