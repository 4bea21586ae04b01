// Stands in for the web services the app calls at fixed https hosts (the Concept2 logbook, Strava,
// TrainingPeaks, Sportlyzer and the live-tracking table). It is an HTTP(S) proxy on 127.0.0.1: https
// arrives through CONNECT and is served with a certificate for the host, signed by a test CA made
// at start; http arrives as absolute-URI requests. Hosts it does not replace are tunnelled through.
// The system's CA bundle plus the test CA is written to the data folder, for SSL_CERT_FILE.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Services
{
	public sealed class Server
	{
		static readonly string[] systemBundles =
		{
			"/etc/ssl/certs/ca-certificates.crt", "/etc/pki/tls/certs/ca-bundle.crt", "/etc/ssl/ca-bundle.pem", "/etc/ssl/cert.pem",
		};

		readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		readonly ConcurrentDictionary<string, X509Certificate2> certificates = new ConcurrentDictionary<string, X509Certificate2>();
		readonly X509Certificate2 ca;
		readonly Endpoints endpoints;

		public int Port { get; }

		/// <summary>The system's CA certificates plus the test CA, in PEM: the file for SSL_CERT_FILE.</summary>
		public string Bundle { get; }

		/// <summary>The folder that holds everything the services store.</summary>
		public string Data { get; }

		public string ProxyUrl => "http://127.0.0.1:" + Port;

		Server(string data, string sportlyzerEmail, string sportlyzerPassword)
		{
			Data = Path.GetFullPath(data);
			Directory.CreateDirectory(Data);
			ca = MakeCa();
			var system = systemBundles.FirstOrDefault(File.Exists);
			Bundle = Path.Combine(Data, "ca-bundle.pem");
			File.WriteAllText(Bundle, (system == null ? "" : File.ReadAllText(system) + "\n") + ca.ExportCertificatePem() + "\n");
			endpoints = new Endpoints(Data, sportlyzerEmail, sportlyzerPassword);
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			new Thread(Accept) { IsBackground = true, Name = "services" }.Start();
		}

		/// <summary>
		/// Starts the services on a free port, storing under data; Sportlyzer accepts only the given
		/// e-mail and password.
		/// </summary>
		public static Server Start(string data, string sportlyzerEmail = null, string sportlyzerPassword = null) =>
			new Server(data, sportlyzerEmail, sportlyzerPassword);

		[DllImport("libc")]
		static extern int setenv(string name, string value, int overwrite);

		/// <summary>
		/// Points this process at the services, for tests that run the app in the same process:
		/// its HTTP clients use the proxy, and TLS trusts the bundle. OpenSSL reads SSL_CERT_FILE from
		/// the native environment when .NET first loads the trusted roots, so call this before any
		/// https request of the process.
		/// </summary>
		public void UseFromThisProcess()
		{
			setenv("SSL_CERT_FILE", Bundle, 1);
			Environment.SetEnvironmentVariable("SSL_CERT_FILE", Bundle);
			Environment.SetEnvironmentVariable("HTTPS_PROXY", ProxyUrl);
			Environment.SetEnvironmentVariable("HTTP_PROXY", ProxyUrl);
			HttpClient.DefaultProxy = new WebProxy(ProxyUrl);
			WebRequest.DefaultWebProxy = HttpClient.DefaultProxy;
		}

		static X509Certificate2 MakeCa()
		{
			var request = new CertificateRequest("CN=WelvoTor test services CA", ECDsa.Create(ECCurve.NamedCurves.nistP256), HashAlgorithmName.SHA256);
			request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
			request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
			request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
			return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
		}

		X509Certificate2 CertificateFor(string host) => certificates.GetOrAdd(host, h =>
		{
			var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
			var request = new CertificateRequest("CN=" + h, key, HashAlgorithmName.SHA256);
			var names = new SubjectAlternativeNameBuilder();
			names.AddDnsName(h);
			request.CertificateExtensions.Add(names.Build());
			request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
			request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
			request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
			request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
			var serial = RandomNumberGenerator.GetBytes(16);
			serial[0] &= 0x7f;
			using var cert = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(90), serial);
			return cert.CopyWithPrivateKey(key);
		});

		void Accept()
		{
			while (true)
			{
				var client = listener.AcceptTcpClient();
				new Thread(() =>
				{
					using (client)
					{
						try { Serve(client.GetStream(), null); }
						catch (Exception e) when (e is IOException || e is AuthenticationException || e is SocketException || e is ObjectDisposedException) { }
					}
				}) { IsBackground = true }.Start();
			}
		}

		/// <summary>
		/// Serves HTTP/1.1 requests on one connection until it closes. tunnelHost is the host of the
		/// CONNECT that the stream is tunnelled for, or null on the proxy's own plain connection.
		/// </summary>
		void Serve(Stream stream, string tunnelHost)
		{
			while (true)
			{
				var line = ReadLine(stream);
				if (string.IsNullOrEmpty(line))
					return;
				var parts = line.Split(' ');
				var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				string header;
				while (!string.IsNullOrEmpty(header = ReadLine(stream)))
				{
					var colon = header.IndexOf(':');
					headers[header.Substring(0, colon).Trim()] = header.Substring(colon + 1).Trim();
				}
				if (parts[0] == "CONNECT" && tunnelHost == null)
				{
					var hostPort = parts[1].Split(':');
					if (!Endpoints.Replaces(hostPort[0]))
					{
						Tunnel(stream, hostPort[0], int.Parse(hostPort[1]));
						return;
					}
					Write(stream, 200, "Connection established", null, null);
					using var tls = new SslStream(stream);
					tls.AuthenticateAsServer(CertificateFor(hostPort[0]));
					Serve(tls, hostPort[0]);
					return;
				}
				var host = tunnelHost;
				var target = parts[1];
				if (host == null)
				{
					var uri = new Uri(target);
					host = uri.Host;
					target = uri.PathAndQuery;
				}
				if (headers.TryGetValue("Expect", out var expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
					Write(stream, 100, "Continue", null, null);
				byte[] body;
				if (headers.TryGetValue("Transfer-Encoding", out var encoding) && encoding.Contains("chunked", StringComparison.OrdinalIgnoreCase))
					body = ReadChunked(stream);
				else
				{
					body = new byte[headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0];
					stream.ReadExactly(body);
				}
				var request = new Request(parts[0], host, target, headers, body);
				Reply reply;
				try { reply = endpoints.Handle(request); }
				catch (Exception e)
				{
					reply = new Reply(500, "{\"message\":\"" + e.GetType().Name + "\"}");
				}
				Console.Error.WriteLine($"services: {request.Method} {host}{request.Path} -> {reply.Status}");
				Write(stream, reply.Status, ((HttpStatusCode)reply.Status).ToString(), reply, Encoding.UTF8.GetBytes(reply.Body ?? ""));
			}
		}

		static void Tunnel(Stream stream, string host, int port)
		{
			TcpClient upstream;
			try { upstream = new TcpClient(host, port); }
			catch (SocketException)
			{
				Write(stream, 502, "Bad Gateway", null, new byte[0]);
				return;
			}
			using (upstream)
			{
				Write(stream, 200, "Connection established", null, null);
				var remote = upstream.GetStream();
				Task.WaitAny(stream.CopyToAsync(remote), remote.CopyToAsync(stream));
			}
		}

		static void Write(Stream stream, int status, string reason, Reply reply, byte[] body)
		{
			var head = new StringBuilder($"HTTP/1.1 {status} {reason}\r\n");
			if (body != null)
			{
				head.Append($"Content-Type: {reply?.ContentType ?? "text/plain"}; charset=utf-8\r\nContent-Length: {body.Length}\r\n");
				if (reply?.Location != null)
					head.Append($"Location: {reply.Location}\r\n");
			}
			stream.Write(Encoding.ASCII.GetBytes(head.Append("\r\n").ToString()));
			if (body != null)
				stream.Write(body);
			stream.Flush();
		}

		/// <summary>One line, without its line end; a byte at a time, so nothing past it is read.</summary>
		static string ReadLine(Stream stream)
		{
			var bytes = new List<byte>();
			int b;
			while ((b = stream.ReadByte()) >= 0 && b != '\n')
			{
				if (b != '\r')
					bytes.Add((byte)b);
			}
			return b < 0 && bytes.Count == 0 ? null : Encoding.ASCII.GetString(bytes.ToArray());
		}

		static byte[] ReadChunked(Stream stream)
		{
			var body = new MemoryStream();
			int size;
			while ((size = Convert.ToInt32(ReadLine(stream).Split(';')[0].Trim(), 16)) > 0)
			{
				var chunk = new byte[size];
				stream.ReadExactly(chunk);
				body.Write(chunk);
				ReadLine(stream);
			}
			while (!string.IsNullOrEmpty(ReadLine(stream)))
			{
			}
			return body.ToArray();
		}
	}
}
