/*
 * Drives the proxy over raw TCP against a local HttpListener destination. Static initialisers
 * start both once, and all tests share them. Each request names its real target in an
 * Actual-Destination header. exchange writes the request bytes and reads back one answer, framed
 * by Content-Length, by chunks or by the connection closing. The tests check header and body
 * forwarding, a second request on the same connection, chunked relay, status pass-through, error
 * answers, and hidden credentials in the log.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace HTTPProxy.Tests
{
	public class ProxyTests
	{
		/// <summary>
		/// Static initialisers run once, before the first test touches the class, so both servers
		/// are up for every test.
		/// </summary>
		private static Int32 proxyPort = startProxy();
		private static String destination = startDestination();

		public static Int32 FreePort()
		{
			// Port 0 lets the system choose a free port; stopping the listener leaves that number
			// for the caller to bind.
			TcpListener listener = new TcpListener( IPAddress.Loopback, 0);
			listener.Start();
			Int32 port = ((IPEndPoint) listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		// The proxy's listener, handing clients on through Program.AcceptClients as Program.Main does
		private static Int32 startProxy()
		{
			TcpListener listener = new TcpListener( IPAddress.Loopback, 0);
			listener.Start();
			// A background thread, so the accept loop ends with the test process without being
			// stopped.
			Thread acceptThread = new Thread( () => Program.AcceptClients( listener));
			acceptThread.IsBackground = true;
			acceptThread.Start();
			return ((IPEndPoint) listener.LocalEndpoint).Port;
		}

		// The destination web server: /echo answers with the method, headers and body it received
		private static String startDestination()
		{
			String prefix = "http://127.0.0.1:" + FreePort() + "/";
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add( prefix);
			listener.Start();
			Task.Run( () =>
			{
				while( true)
				{
					HttpListenerContext context = listener.GetContext();
					// Each request is answered on its own task, so /slow's three-second sleep
					// holds up no other test.
					Task.Run( () => answer( context));
				}
			});
			return prefix;
		}

		private static void answer( HttpListenerContext context)
		{
			HttpListenerRequest request = context.Request;
			HttpListenerResponse response = context.Response;
			response.Headers.Add( "X-Destination", "reached");
			// One empty part by default, so /redirect and /slow send an empty body with
			// Content-Length 0.
			String[] parts = new String[] { "" };
			switch( request.Url.AbsolutePath)
			{
			case "/echo":
				StringBuilder echo = new StringBuilder( request.HttpMethod + "\n");
				foreach( String name in request.Headers.AllKeys)
				{
					echo.Append( name + ": " + request.Headers[name] + "\n");
				}
				echo.Append( new StreamReader( request.InputStream).ReadToEnd());
				parts[0] = echo.ToString();
				break;
			case "/chunked":
				// Each part is written and flushed separately, so the body goes out as two chunks.
				response.SendChunked = true;
				parts = new String[] { "hello ", "chunked world" };
				break;
			case "/chunked-error":
				response.StatusCode = 500;
				response.SendChunked = true;
				parts = new String[] { "server ", "failed" };
				break;
			case "/redirect":
				response.StatusCode = 302;
				response.RedirectLocation = "/echo";
				break;
			case "/slow":
				Thread.Sleep( 3000);
				break;
			default:
				response.StatusCode = 404;
				parts[0] = "no such page";
				break;
			}
			if( !response.SendChunked)
			{
				// Set before the first write, as the UTF-8 byte count of all the parts joined.
				response.ContentLength64 = Encoding.UTF8.GetByteCount( String.Concat( parts));
			}
			foreach( String part in parts)
			{
				Byte[] bytes = Encoding.UTF8.GetBytes( part);
				response.OutputStream.Write( bytes, 0, bytes.Length);
				response.OutputStream.Flush();
			}
			response.Close();
		}

		// Sends one request on the connection and reads one whole answer: its headers, then its body by Content-Length, chunks or close
		private static String exchange( NetworkStream stream, String request)
		{
			Byte[] requestBytes = Encoding.ASCII.GetBytes( request);
			stream.Write( requestBytes, 0, requestBytes.Length);
			StringBuilder answer = new StringBuilder();
			// Reads one byte at a time up to the blank line. Each byte is cast straight to Char,
			// so UTF-8 text comes back as one char per byte.
			while( !answer.ToString().Contains( "\r\n\r\n"))
			{
				answer.Append( (Char) stream.ReadByte());
			}
			String headers = answer.ToString();
			Int32 lengthIndex = headers.IndexOf( "Content-Length: ");
			if( lengthIndex != -1)
			{
				// 16 is the length of "Content-Length: "; for "Content-Length: 12\r\n" the two
				// characters "12" are parsed.
				Int32 length = Int32.Parse( headers.Substring( lengthIndex + 16, headers.IndexOf( "\r\n", lengthIndex) - lengthIndex - 16));
				for( Int32 i = 0; i < length; i++)
				{
					answer.Append( (Char) stream.ReadByte());
				}
			}
			else
			{
				Int32 next;
				// With no length, reading stops at the end of the zero chunk of a chunked body or
				// when the proxy closes; the 20 s ReadTimeout turns a stalled read into an
				// exception.
				while( !(headers.Contains( "chunked") && answer.ToString().EndsWith( "\r\n0\r\n\r\n"))  &&  (next = stream.ReadByte()) != -1)
				{
					answer.Append( (Char) next);
				}
			}
			return answer.ToString();
		}

		private static String send( String request)
		{
			// A fresh connection for each request, closed when the answer has been read.
			using( TcpClient client = new TcpClient( "127.0.0.1", proxyPort))
			{
				client.GetStream().ReadTimeout = 20000;
				return exchange( client.GetStream(), request);
			}
		}

		private static String get( String url, String extraHeaders = "")
		{
			// Each extra header must end in \r\n; the final \r\n closes the header block.
			return send( "GET / HTTP/1.1\r\nHost: 127.0.0.1\r\nActual-Destination: " + url + "\r\n" + extraHeaders + "\r\n");
		}

		private static String body( String answer)
		{
			return answer.Substring( answer.IndexOf( "\r\n\r\n") + 4);
		}

		// Joins the chunks of a chunked body, which must end in the zero chunk
		private static String unchunk( String chunkedBody)
		{
			StringBuilder data = new StringBuilder();
			while( true)
			{
				Int32 lineEnd = chunkedBody.IndexOf( "\r\n");
				// The size line is hex: for "6\r\nhello \r\n0\r\n\r\n", 6 characters "hello " are
				// taken, then the zero chunk ends the loop.
				Int32 size = Convert.ToInt32( chunkedBody.Substring( 0, lineEnd), 16);
				if( size == 0)
				{
					// The zero chunk must be the last text, with no trailers after it.
					Assert.Equal( "0\r\n\r\n", chunkedBody);
					return data.ToString();
				}
				data.Append( chunkedBody.Substring( lineEnd + 2, size));
				Assert.Equal( "\r\n", chunkedBody.Substring( lineEnd + 2 + size, 2));
				chunkedBody = chunkedBody.Substring( lineEnd + 2 + size + 2);
			}
		}

		[Fact]
		public void GetForwardsHeadersAndAnswersAgainOnTheSameConnection()
		{
			using( TcpClient client = new TcpClient( "127.0.0.1", proxyPort))
			{
				client.GetStream().ReadTimeout = 20000;
				// Both requests use one connection, so the second one shows the proxy keeps
				// reading after its first answer.
				String first = exchange( client.GetStream(), "GET / HTTP/1.1\r\nHost: 127.0.0.1\r\nActual-Destination: " + destination + "echo\r\n"
					+ "Accept: text/plain\r\nUser-Agent: proxy-test\r\nX-Custom: first\r\n\r\n");
				// The proxy answers with an HTTP/1.0 status line even though the client sent
				// HTTP/1.1.
				Assert.StartsWith( "HTTP/1.0 200 OK\r\n", first);
				Assert.Contains( "\r\nX-Destination: reached\r\n", first);
				String echo = body( first);
				Assert.StartsWith( "GET\n", echo);
				Assert.Contains( "\nAccept: text/plain\n", echo);
				Assert.Contains( "\nUser-Agent: proxy-test\n", echo);
				Assert.Contains( "\nX-Custom: first\n", echo);
				// The routing header is taken out before the request is forwarded.
				Assert.DoesNotContain( "Actual-Destination", echo);

				// This request has no Host header.
				String second = exchange( client.GetStream(), "GET / HTTP/1.1\r\nActual-Destination: " + destination + "echo\r\nX-Custom: second\r\n\r\n");
				Assert.StartsWith( "HTTP/1.0 200 OK\r\n", second);
				Assert.Contains( "\nX-Custom: second\n", body( second));
			}
		}

		[Fact]
		public void PostBodyAndRangesReachTheDestination()
		{
			String post = send( "POST / HTTP/1.1\r\nActual-Destination: " + destination + "echo\r\nContent-Type: text/plain\r\nContent-Length: 11\r\n\r\nhello=world");
			Assert.StartsWith( "POST\n", body( post));
			Assert.EndsWith( "\nhello=world", body( post));

			// A body with a non-ASCII letter and a blank line, in two parts, the second one later
			using( TcpClient client = new TcpClient( "127.0.0.1", proxyPort))
			{
				client.GetStream().ReadTimeout = 20000;
				// 16 counts UTF-8 bytes: "café\r\n" is 7 (é takes two) and "\r\nau lait" is 9.
				Byte[] first = Encoding.UTF8.GetBytes( "POST / HTTP/1.1\r\nActual-Destination: " + destination + "echo\r\nContent-Length: 16\r\n\r\ncafé\r\n");
				client.GetStream().Write( first, 0, first.Length);
				// The pause makes the body arrive in two reads, so the proxy must wait for all 16
				// bytes.
				Thread.Sleep( 500);
				String answer = exchange( client.GetStream(), "\r\nau lait");
				// exchange turns bytes into chars one for one, so the expected text is converted
				// the same way.
				Assert.EndsWith( "\n" + Encoding.Latin1.GetString( Encoding.UTF8.GetBytes( "café\r\n\r\nau lait")), body( answer));
			}

			// The three Range forms (first bytes, from an offset, last bytes) must reach the
			// destination unchanged.
			Assert.Contains( "\nRange: bytes=0-9\n", body( get( destination + "echo", "Range: bytes=0-9\r\n")));
			Assert.Contains( "\nRange: bytes=500-\n", body( get( destination + "echo", "Range: bytes=500-\r\n")));
			Assert.Contains( "\nRange: bytes=-500\n", body( get( destination + "echo", "Range: bytes=-500\r\n")));
		}

		[Fact]
		public void ChunkedAnswerReachesTheClientAsChunks()
		{
			String answer = get( destination + "chunked");
			Assert.StartsWith( "HTTP/1.0 200 OK\r\n", answer);
			// The chunk framing is relayed to the client rather than joined into one body.
			Assert.Contains( "\r\nTransfer-Encoding: chunked\r\n", answer);
			Assert.Equal( "hello chunked world", unchunk( body( answer)));
		}

		[Fact]
		public void DestinationStatusesPassThrough()
		{
			String missing = get( destination + "missing");
			Assert.StartsWith( "HTTP/1.0 404 Not Found\r\n", missing);
			Assert.Equal( "no such page", body( missing));

			String chunkedError = get( destination + "chunked-error");
			Assert.StartsWith( "HTTP/1.0 500 Internal Server Error\r\n", chunkedError);
			Assert.Equal( "server failed", unchunk( body( chunkedError)));

			String redirect = get( destination + "redirect");
			Assert.StartsWith( "HTTP/1.0 302 Found\r\n", redirect);
			Assert.Contains( "\r\nLocation: /echo\r\n", redirect);
		}

		[Fact]
		public void FailuresGiveErrorAnswers()
		{
			// Nothing listens on a newly freed port, so the connection fails and the proxy answers
			// 502.
			Assert.StartsWith( "HTTP/1.0 502 Bad Gateway\r\n", get( "http://127.0.0.1:" + FreePort() + "/"));
			// A Proxy-Timeout of 500 ms is shorter than /slow's 3000 ms sleep, which gives 408.
			Assert.StartsWith( "HTTP/1.0 408 Request Timeout\r\n", get( destination + "slow", "Proxy-Timeout: 500\r\n"));
			Assert.StartsWith( "HTTP/1.0 500 Internal Server Error\r\n", get( destination + "echo", "Content-Length: 5\r\n\r\nhello"));

			// A header line without ": " ends that client's connection, and the proxy goes on
			using( TcpClient client = new TcpClient( "127.0.0.1", proxyPort))
			{
				client.GetStream().ReadTimeout = 20000;
				Byte[] request = Encoding.ASCII.GetBytes( "GET / HTTP/1.1\r\nActual-Destination: " + destination + "echo\r\nNoSeparator\r\n\r\n");
				client.GetStream().Write( request, 0, request.Length);
				// -1 means the proxy closed the connection without sending an answer.
				Assert.Equal( -1, client.GetStream().ReadByte());
			}

			// An https destination whose certificate is self-signed
			TcpListener tlsListener = new TcpListener( IPAddress.Loopback, 0);
			tlsListener.Start();
			// A certificate valid from a day ago to a day ahead; the server task swallows the
			// failed handshake.
			CertificateRequest certificateRequest = new CertificateRequest( "CN=127.0.0.1", RSA.Create( 2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			X509Certificate2 certificate = certificateRequest.CreateSelfSigned( DateTimeOffset.Now.AddDays( -1), DateTimeOffset.Now.AddDays( 1));
			Task.Run( () =>
			{
				try
				{
					new SslStream( tlsListener.AcceptTcpClient().GetStream()).AuthenticateAsServer( certificate);
				}
				catch( Exception)
				{
				}
			});
			// The proxy cannot accept the self-signed certificate and answers 502.
			Assert.StartsWith( "HTTP/1.0 502 Bad Gateway\r\n", get( "https://127.0.0.1:" + ((IPEndPoint) tlsListener.LocalEndpoint).Port + "/"));
			tlsListener.Stop();
		}

		[Fact]
		public void LogHoldsHeadersWithCredentialsHidden()
		{
			String logPath = Directory.CreateTempSubdirectory().FullName;
			// Program.LogPath reads this setting on every call, so logging is on only for this one
			// request.
			ConfigurationManager.AppSettings["LogPath"] = logPath;
			try
			{
				get( destination + "echo", "Authorization: Basic secret-credentials\r\nCookie: session=secret-cookie\r\n");
			}
			finally
			{
				ConfigurationManager.AppSettings["LogPath"] = "";
			}
			// The proxy's log is a file named after Logger.ProxyName in the chosen folder.
			String log = File.ReadAllText( Path.Combine( logPath, Logger.ProxyName + ".log"));
			Assert.Contains( "-- Headers Received From Client --", log);
			Assert.Contains( "header = Authorization: [hidden]", log);
			Assert.Contains( "header = Cookie: [hidden]", log);
			Assert.Contains( "-- Headers Sent To Destination --", log);
			Assert.Contains( "Header: Authorization value: [hidden]", log);
			Assert.Contains( "Header: Cookie value: [hidden]", log);
			// Neither credential value may appear anywhere in the log.
			Assert.DoesNotContain( "secret", log);
		}
	}
}
