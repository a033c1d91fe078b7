/*
 * Serves one client connection as a forwarding proxy on its own background worker. Each read from
 * the client socket is treated as one complete request; the target URL comes from an
 * Actual-Destination header, and the other headers, method and body are copied into an
 * HttpWebRequest. The destination's status and headers are written back under an HTTP/1.0 status
 * line, followed by the body either as read or framed again in chunks, and failures without a
 * response become 408, 502 or 500 replies. The loop keeps serving requests on the same connection
 * until a read returns nothing or fails, then closes the client.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Collections.ObjectModel;

namespace HTTPProxy
{
	public class HTTPProxyConnection
	{
		/// <summary>
		/// Set by Start; one instance serves one client, and the completion handler reads
		/// clientSpec from here.
		/// </summary>
		private BackgroundWorker clientWorker;
		private ClientSpec clientSpec;

		/// <summary>
		/// The callback lives on the static ServicePointManager, so each new instance replaces it
		/// for every outgoing HTTPS request in the process.
		/// </summary>
		public HTTPProxyConnection()
		{
			// Server certificates are accepted only when the platform's chain and name validation reports no errors
			ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback
			(
				delegate( Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
				{
					return sslPolicyErrors == SslPolicyErrors.None;
				}
			);
		}

		public void Start( ClientSpec clientSpec)
		{
			Console.WriteLine( Program.TimeText + " HTTP Proxy: Client " + clientSpec.ClientNumber + " starting client thread");
			this.clientSpec = clientSpec;
			clientWorker = new BackgroundWorker();
			clientWorker.DoWork += new DoWorkEventHandler(connectionWorkerDoWork);
			clientWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(connectionWorkerCompleted);
			clientWorker.WorkerSupportsCancellation = true;
			// The spec is also passed as the worker argument, which connectionWorkerDoWork uses as
			// its own copy.
			clientWorker.RunWorkerAsync( clientSpec);
		}

		private void connectionWorkerDoWork(Object sender, DoWorkEventArgs e)
		{
			BackgroundWorker w = sender as BackgroundWorker;
			if (w == null)
			{
				throw new ArgumentException("HTTP connection worker thread has been started with an incorrect sender");
			}

			Thread.CurrentThread.Name = "HTTP connection worker thread";
			ClientSpec clientSpec = e.Argument as ClientSpec;
			if (clientSpec == null)
			{
				throw new ArgumentException("HTTP connection worker thread has been started with an incorrect parameter");
			}

			Console.WriteLine( Program.TimeText + " HTTP Proxy: Client " + clientSpec.ClientNumber + " started client thread");
			// Shared with every helper below: requests are read from it and all replies are
			// written to it.
			NetworkStream networkStream = clientSpec.Client.GetStream();

			// 256 KiB buffer; a request whose headers don't arrive in one read is parsed from the
			// partial text.
			Byte[] bytes = new Byte[256 * 1024];
			Int32 bytesRead = 0;
			String delimiter = "\r\n";
			// A blank line, CRLF CRLF, ends the header block.
			String terminator = delimiter + delimiter;
			do
			{
				try
				{
					bytesRead = networkStream.Read(bytes, 0, bytes.Length);
				}
				catch (Exception exception)
				{
					Console.WriteLine( Program.TimeText + " HTTP Proxy: Client " + clientSpec.ClientNumber + " Read exception");
					Program.Log( "HTTP Proxy: Client " + clientSpec.ClientNumber + " Read exception");
					Console.WriteLine( Program.TimeText + " HTTP Proxy: Client " + clientSpec.ClientNumber + " " + exception.Message);
					Program.Log( "HTTP Proxy: Client " + clientSpec.ClientNumber + " " + exception.Message);
					Console.WriteLine( Program.TimeText + " HTTP Proxy: Client " + clientSpec.ClientNumber + " Terminating thread");
					Program.Log( "HTTP Proxy: Client " + clientSpec.ClientNumber + " Terminating thread");
					break;
				}
				Console.WriteLine( Program.TimeText + " HTTP Proxy: Client " + clientSpec.ClientNumber + " bytes read from client = " + bytesRead);
				if (bytesRead > 0)
				{
					// Assume that the request has fit in the buffer as a minimum - request has no data (e.g. GET)
					String[] splitData = Encoding.UTF8.GetString(bytes, 0, bytesRead).Split(new String[] { terminator }, StringSplitOptions.None); 
					// splitData[0] is the header block and anything after it is the start of the
					// body; headers[0] is the request line.
					String[] headers = splitData[0].Split(new String[] { delimiter }, StringSplitOptions.None);
					Program.Log( "HTTP Proxy: Client " + clientSpec.ClientNumber + " -- Headers Received From Client --");
					foreach (String header in headers)
					{
						Program.Log( "HTTP Proxy: Client " + clientSpec.ClientNumber + " header = " + headerLineForLog( header));
					}

					// Matched by case-sensitive prefix. A read with no such header gets no reply
					// at all, and the loop waits for the next read.
					String destination = findHeader("Actual-Destination", headers);
					if (destination != null)
					{
						HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(new Uri(destination.Split(new String[] { ": " }, StringSplitOptions.None)[1].Trim()));
						// Redirects go back to the client unless an Allow-Auto-Redirect header
						// turns them on.
						request.AllowAutoRedirect = false;

						// Only the method comes from the request line; its path and version are
						// not used, as the target is the destination header.
						String[] requestLineTokens = headers[0].Split(new Char[] { ' ' });
						request.Method = requestLineTokens[0];
						for (Int32 i = 1; i < headers.Length; i++)
						{
							String header = headers[i];
							if (!String.IsNullOrWhiteSpace( header))
							{
								// Names are matched in upper case. The headers listed below are
								// restricted on HttpWebRequest and must be set through its
								// properties, while all others go through Headers.Add as the full
								// original line.
								String[] tokens = header.Split(new String[] {": "}, StringSplitOptions.None);
								String lookup = tokens[0].ToUpperInvariant();
								switch (lookup)
								{
								default:
									request.Headers.Add( header);
									break;
								case "ACTUAL-DESTINATION":
									// Not forwarded
									break;
								case "ACCEPT":
									request.Accept = tokens[1].Trim();
									break;
								case "REFERER":
									request.Referer = tokens[1].Trim();
									break;
								case "USER-AGENT":
									request.UserAgent = tokens[1].Trim();
									break;
								case "HOST":
									request.Host = tokens[1].Trim();
									break;
								case "CONTENT-TYPE":
									request.ContentType = tokens[1].Trim();
									break;
								case "EXPECT":
									// The Expect property does not accept 100-continue, so that
									// value is dropped.
									if (tokens[1].ToUpperInvariant().Trim() != "100-CONTINUE")
									{
										request.Expect = tokens[1].Trim();
									}
									break;
								case "CONTENT-LENGTH":
									// Sets the length the body copy below waits for; a non-numeric
									// value throws outside the try.
									request.ContentLength = Int64.Parse(tokens[1].Trim());
									break;
								case "CONNECTION":
									// Only keep-alive is acted on; any other value leaves
									// KeepAlive as it is.
									if (tokens[1].ToUpperInvariant().Trim() == "KEEP-ALIVE")
									{
										request.KeepAlive = true;
									}
									break;
								case "PROXY-TIMEOUT":
									try
									{
										// Milliseconds; a bad value is logged and the default
										// timeout stays.
										request.Timeout = Int32.Parse( tokens[1].Trim());
									}
									catch( Exception exception)
									{
										Console.WriteLine( Program.TimeText + " HTTP Proxy: Client " + clientSpec.ClientNumber + " Proxy-Timeout format error: " + exception.Message);
										Program.Log( "HTTP Proxy: Client " + clientSpec.ClientNumber + " Proxy-Timeout format error: " + exception.Message);
									}
									break;
								case "ALLOW-AUTO-REDIRECT":
									// Any value other than true, in any case, leaves redirects
									// off.
									request.AllowAutoRedirect = tokens[1].ToUpperInvariant().Trim() == "TRUE";
									break;
								case "RANGE":
									// For "bytes=0-99,500-" the unit is "bytes" and each comma
									// part becomes its own range: "0-99" gives AddRange("bytes",
									// 0, 99) and "500-" gives AddRange("bytes", 500). Parts that
									// fail to parse, including values beyond Int32, are logged and
									// skipped while the rest are kept.
									String[] setTokens = tokens[1].Trim().Split( new Char[] {'='});
									if( setTokens.Length != 2)
									{
										// Ill-formed
										break;
									}
									String[] rangeTokens = setTokens[1].Trim().Split( new Char[] {','});
									foreach( String rangeToken in rangeTokens)
									{
										String[] rangeElements = rangeToken.Trim().Split( new Char[] {'-'});
										try
										{
											if( rangeElements.Length == 2  &&  !String.IsNullOrWhiteSpace( rangeElements[0])  &&  !String.IsNullOrWhiteSpace( rangeElements[1]))
											{
												request.AddRange( setTokens[0], Int32.Parse( rangeElements[0].Trim()), Int32.Parse( rangeElements[1].Trim()));
											}
											else
											{
												// "500-" asks from 500 on, "-500" (negative) for the last 500
												request.AddRange( setTokens[0], Int32.Parse( rangeToken.Trim().TrimEnd( '-')));
											}
										}
										catch( Exception exception)
										{
											Console.WriteLine( Program.TimeText + " HTTP Proxy: Client " + clientSpec.ClientNumber + " Range format error: " + exception.Message);
											Program.Log( "HTTP Proxy: Client " + clientSpec.ClientNumber + " Range format error: " + exception.Message);
										}
									}
									break;
								}
							}
						}
						Program.Log( "HTTP Proxy: Client " + clientSpec.ClientNumber + " Sending to " + request.Address);
						Program.Log( "HTTP Proxy: Client " + clientSpec.ClientNumber + " -- Headers Sent To Destination --");
						foreach (String headerName in request.Headers.AllKeys)
						{
							Program.Log( "HTTP Proxy: Client " + clientSpec.ClientNumber + " Header: " + headerName + " value: " + headerValueForLog( headerName, request.Headers[headerName]));
						}
						if (!String.IsNullOrWhiteSpace(request.Host))
						{
							Program.Log( "HTTP Proxy: Client " + clientSpec.ClientNumber + " -- Host: " + request.Host);
						}
						try
						{
							// ContentLength stays -1 unless a Content-Length header set it, so a
							// request without one sends no body.
							if (request.ContentLength > 0)
							{
								Console.WriteLine( Program.TimeText + " HTTP Proxy: Client " + clientSpec.ClientNumber + " Adding " + request.ContentLength + " data bytes");
								Program.Log( "HTTP Proxy: Client " + clientSpec.ClientNumber + " Adding " + request.ContentLength + " data bytes");
								Byte[] requestBody = new Byte[request.ContentLength];
								// Byte offset of the body in the buffer: the header block's UTF-8
								// length plus the four terminator bytes. With a 120-byte header
								// block and 150 bytes read, bodyStart is 124 and 26 body bytes are
								// already in the buffer.
								Int32 bodyStart = Encoding.UTF8.GetByteCount(splitData[0]) + terminator.Length;
								// When nothing past the headers arrived, the whole body is read
								// from the socket; ReadExactly throws if the client closes first,
								// which ends in a 500 reply.
								if (splitData.Length == 1 || bytesRead <= bodyStart)
								{
									networkStream.ReadExactly(requestBody, 0, requestBody.Length);
								}
								else
								{
									// Data arrived with header, the rest follows
									Int32 bodyReceived = Math.Min(bytesRead - bodyStart, requestBody.Length);
									Array.Copy(bytes, bodyStart, requestBody, 0, bodyReceived);
									networkStream.ReadExactly(requestBody, bodyReceived, requestBody.Length - bodyReceived);
								}
								// The body is sent in one write once it is fully assembled.
								request.GetRequestStream().Write(requestBody, 0, requestBody.Length);
							}

							Console.WriteLine( Program.TimeText + " HTTP Proxy: Client " + clientSpec.ClientNumber + " Sending to " + request.Address);
							// GetResponse throws a WebException for error statuses, so those
							// responses are relayed from the catch below.
							HttpWebResponse response = (HttpWebResponse)(request.GetResponse());
							Console.WriteLine( Program.TimeText + " HTTP Proxy: Client " + clientSpec.ClientNumber + " Processing response from destination");
							// Status line and headers go out first; their Transfer-Encoding
							// decides how the body is framed.
							Boolean isChunked = processHeadersFromDestination( response, networkStream, clientSpec.ClientNumber, null);
							Stream responseStream = response.GetResponseStream();
							// The response stream yields the body already de-chunked, so when
							// chunked was forwarded in the headers the body has to be framed in
							// chunks again.
							if( !isChunked)
							{
								processResponseData(responseStream, networkStream, clientSpec.ClientNumber);
							}
							else
							{
								processChunkedResponseData( responseStream, networkStream, clientSpec.ClientNumber);
							}
							response.Close();
						}
						catch( WebException webException)
						{
							Console.WriteLine( Program.TimeText + " HTTP Proxy: Client " + clientSpec.ClientNumber + " Request failed with web exception: " + webException.Message);
							Program.Log( "HTTP Proxy: Client " + clientSpec.ClientNumber + " Request failed with web exception: " + webException.Message);
							// A status such as 404 arrives here with a response attached and is
							// relayed like a success, with the same status line.
							HttpWebResponse response = webException.Response as HttpWebResponse;
							if( response != null)
							{
								Boolean isChunked = processHeadersFromDestination( response, networkStream, clientSpec.ClientNumber, 
									((Int32) response.StatusCode) + " " + response.StatusDescription);
								if( !isChunked)
								{
									processResponseData( response.GetResponseStream(), networkStream, clientSpec.ClientNumber);
								}
								else
								{
									processChunkedResponseData( response.GetResponseStream(), networkStream, clientSpec.ClientNumber);
								}
								response.Close();
							}
							else if( webException.Status == WebExceptionStatus.Timeout)
							{
								// Request timed out
								sendErrorResponse( networkStream, "408 Request Timeout", "A Web Exception has occurred: " + webException.Message, clientSpec.ClientNumber);
							}
							else
							{
								// Any other failure without a response, such as a refused
								// connection or a failed name lookup, is reported as a gateway
								// error.
								sendErrorResponse( networkStream, "502 Bad Gateway", "A Web Exception has occurred: " + webException.Message, clientSpec.ClientNumber);
							}
						}
						catch( Exception exception)
						{
							Console.WriteLine( Program.TimeText + " HTTP Proxy: Client " + clientSpec.ClientNumber + " Request failed with exception: " + exception.Message);
							Program.Log( "HTTP Proxy: Client " + clientSpec.ClientNumber + " Request failed with exception: " + exception.Message);
							// Any other error, including a failed body read, gets a generic 500
							// reply, and the loop goes on to read the next request.
							sendErrorResponse( networkStream, "500 Internal Server Error", "An Exception has occurred: " + exception.Message, clientSpec.ClientNumber);
						}
					}
				}
			}
			while (bytesRead > 0);

			// Reached when the client closes, shown by a read of zero, or when a read fails.
			networkStream.Close();
			clientSpec.Client.Close();
			Console.WriteLine( Program.TimeText + " HTTP Proxy: Client " + clientSpec.ClientNumber + " finished client thread");
		}

		/// <summary>
		/// Returns the first line that starts with the identifier, compared case-sensitively, or
		/// null when none does.
		/// </summary>
		private String findHeader( String identifier, String[] headers)
		{
			foreach (String header in headers)
			{
				if (header.StartsWith(identifier))
				{
					return header;
				}
			}
			return null;
		}

		// Credentials and cookies are not written to the log
		private String headerValueForLog( String headerName, String value)
		{
			// Names are trimmed and compared in upper case, so any casing of these four headers is
			// masked.
			switch( headerName.Trim().ToUpperInvariant())
			{
			case "AUTHORIZATION":
			case "PROXY-AUTHORIZATION":
			case "COOKIE":
			case "SET-COOKIE":
				return "[hidden]";
			default:
				return value;
			}
		}

		/// <summary>
		/// Masks a raw header line, so "Cookie: a=b" becomes "Cookie: [hidden]". Lines without a
		/// colon are returned whole, and ReferenceEquals shows whether headerValueForLog handed
		/// back the same value, in which case the original line is kept.
		/// </summary>
		private String headerLineForLog( String header)
		{
			Int32 colonIndex = header.IndexOf( ':');
			if( colonIndex == -1)
			{
				return header;
			}
			String headerName = header.Substring( 0, colonIndex);
			String value = header.Substring( colonIndex + 1);
			String logValue = headerValueForLog( headerName, value);
			return ReferenceEquals( logValue, value) ? header : headerName + ": " + logValue;
		}

		// Returns true if response is transfer encoded, chunked
		private Boolean processHeadersFromDestination( HttpWebResponse response, NetworkStream networkStream, Int32 clientNumber, String errorResponse)
		{
			// The first entry is the status line, always HTTP/1.0, carrying the destination's code
			// and description or errorResponse when one is given.
			Collection<Byte[]> respondData = new Collection<Byte[]>();
			if( errorResponse == null)
			{
				respondData.Add( Encoding.ASCII.GetBytes( "HTTP/1.0 " + ((Int32) response.StatusCode) + " " + response.StatusDescription));
			}
			else
			{
				respondData.Add( Encoding.ASCII.GetBytes( "HTTP/1.0 " + errorResponse));
			}

			Boolean isChunked = false;
			Program.Log( "HTTP Proxy: Client " + clientNumber + " -- Headers Received From Destination (response code " + response.StatusCode + ") --");
			// Every destination header is forwarded as Name: value, including Content-Length and
			// Transfer-Encoding, which tell the client how the body that follows is framed.
			foreach(String header in response.Headers.AllKeys)
			{
				Program.Log( "HTTP Proxy: Client " + clientNumber + " Header: " + header + " value: " + headerValueForLog( header, response.Headers[header]));
				respondData.Add( Encoding.ASCII.GetBytes( header + ": " + response.Headers[header]));

				// Only an exact chunked value, ignoring case and surrounding spaces, counts; a
				// list such as "gzip, chunked" does not.
				if( header.ToUpperInvariant().Trim() == "TRANSFER-ENCODING"  &&  response.Headers[header].ToUpperInvariant().Trim() == "CHUNKED")
				{
					isChunked = true;
				}
			}

			// Size is each line plus its CRLF, plus a final CRLF: a 15-byte status line and one
			// 20-byte header need 17 + 22 + 2 = 41 bytes.
			Int32 respondCount = 0;
			foreach(Byte[] headerLine in respondData)
			{
				respondCount += headerLine.Length + 2;
			}
			respondCount += 2;			// Terminator
			Byte[] bytes = new Byte[respondCount];
			Int32 targetOffset = 0;
			foreach( Byte[] line in respondData)
			{
				Array.Copy( line, 0, bytes, targetOffset, line.Length);
				targetOffset += line.Length;
				bytes[ targetOffset]     = 0x0D;
				bytes[ targetOffset + 1] = 0x0A;
				targetOffset += 2;
			}
			bytes[ targetOffset]     = 0x0D;
			bytes[ targetOffset + 1] = 0x0A;
			targetOffset += 2;

			Console.WriteLine( Program.TimeText + " HTTP Proxy: Client " + clientNumber + " Sending " + bytes.Length + " header bytes to client");
			try
			{
				networkStream.Write( bytes, 0, bytes.Length);
			}
			catch( Exception exception)
			{
				// A failed write is only logged; the caller still goes on to send the body.
				Console.WriteLine( Program.TimeText + " HTTP Proxy: Client " + clientNumber + " send header bytes to client failed with exception: " + exception.Message);
				Program.Log( "HTTP Proxy: Client " + clientNumber + " send header bytes to client failed with exception: " + exception.Message);
			}
			return isChunked;
		}

		/// <summary>
		/// Copies the body in blocks of up to 128 KiB until the stream reports its end, stopping
		/// early if writing to the client fails.
		/// </summary>
		private void processResponseData( Stream reader, NetworkStream networkStream, Int32 clientNumber)
		{
			Int32 bytesRead = -1;
			while(bytesRead != 0)
			{
				Byte[] responseData = new Byte[128 * 1024];
				bytesRead = reader.Read( responseData, 0, responseData.Length);
				if( bytesRead > 0)
				{
					Console.WriteLine( Program.TimeText + " HTTP Proxy: Client " + clientNumber + " Sending " + bytesRead + " response bytes to client");
					try
					{
						networkStream.Write( responseData, 0, bytesRead);
					}
					catch( Exception exception)
					{
						Console.WriteLine( Program.TimeText + " HTTP Proxy: Client " + clientNumber + " send response data to client failed with exception: " + exception.Message);
						Program.Log( "HTTP Proxy: Client " + clientNumber + " send response data to client failed with exception: " + exception.Message);
						break;
					}
				}
			}
		}

		/// <summary>
		/// Wraps each block read from the destination as one chunk: for 300 bytes the size line is
		/// "12c", giving 3 + 2 + 300 + 2 = 307 bytes. Write failures here aren't caught and pass to
		/// the caller.
		/// </summary>
		private void processChunkedResponseData( Stream reader, NetworkStream networkStream, Int32 clientNumber)
		{
			Int32 bytesRead = -1;
			while(bytesRead != 0)
			{
				Byte[] responseData = new Byte[128 * 1024];
				bytesRead = reader.Read( responseData, 0, responseData.Length);
				if( bytesRead > 0)
				{
					Byte[] chunkHeader = Encoding.ASCII.GetBytes( bytesRead.ToString( "x"));
					// Send a hex string with following CRLF, then the original data, followed by another CRLF
					Byte[] bytes = new Byte[chunkHeader.Length + 2 + bytesRead + 2];
					Array.Copy( chunkHeader, 0, bytes, 0, chunkHeader.Length);
					Int32 count = chunkHeader.Length;
					bytes[ count]     = 0x0D;
					bytes[ count + 1] = 0x0A;
					count += 2;
					Array.Copy( responseData, 0, bytes, count, bytesRead);
					count += bytesRead;
					bytes[ count]     = 0x0D;
					bytes[ count + 1] = 0x0A;
					count += 2;
					Console.WriteLine( Program.TimeText + " HTTP Proxy: Client " + clientNumber + " Sending " + count + " chunked response bytes to client");
					networkStream.Write( bytes, 0, count);
				}
			}
			// Send a chunk with zero length to indicate the end of the chunked stream
			Byte[] terminatorBlock = new Byte[5];
			// The five bytes are "0" followed by two CRLFs, the zero-length last chunk with no
			// trailers.
			terminatorBlock[0] = 0x30;
			terminatorBlock[1] = 0x0D;
			terminatorBlock[2] = 0x0A;
			terminatorBlock[3] = 0x0D;
			terminatorBlock[4] = 0x0A;
			Console.WriteLine( Program.TimeText + " HTTP Proxy: Client " + clientNumber + " Sending chunk terminator block to client");
			networkStream.Write( terminatorBlock, 0, terminatorBlock.Length);
		}

		/// <summary>
		/// Builds an HTTP/1.0 reply with Content-Length, Content-Type: text/html, a blank line and
		/// the message as body. The length is the message's character count, which matches its byte
		/// count because ASCII encoding writes one byte per character.
		/// </summary>
		private void sendErrorResponse( NetworkStream networkStream, String errorCode, String errorMessage, Int32 clientNumber)
		{
			Byte[] byteHTTPVersion = Encoding.ASCII.GetBytes( "HTTP/1.0 ");
			Byte[] byteErrorCode = Encoding.ASCII.GetBytes( errorCode);
			Byte[] byteContentLength = Encoding.ASCII.GetBytes( "Content-Length: " + errorMessage.Length);
			Byte[] byteContentType = Encoding.ASCII.GetBytes( "Content-Type: text/html");
			Byte[] byteErrorMessage = Encoding.ASCII.GetBytes( errorMessage);
			Byte[] byteDelimiter = new Byte[] { 0x0D, 0x0A};
			Byte[] bytes = new Byte[byteHTTPVersion.Length + byteErrorCode.Length + byteDelimiter.Length + byteContentLength.Length + byteDelimiter.Length
				 + byteContentType.Length + byteDelimiter.Length + byteDelimiter.Length + byteErrorMessage.Length];
			Int32 count = 0;
			Array.Copy( byteHTTPVersion, bytes, byteHTTPVersion.Length);
			count += byteHTTPVersion.Length;
			Array.Copy( byteErrorCode, 0, bytes, count, byteErrorCode.Length);
			count += byteErrorCode.Length;
			Array.Copy( byteDelimiter, 0, bytes, count, byteDelimiter.Length);
			count += byteDelimiter.Length;
			Array.Copy( byteContentLength, 0, bytes, count, byteContentLength.Length);
			count += byteContentLength.Length;
			Array.Copy( byteDelimiter, 0, bytes, count, byteDelimiter.Length);
			count += byteDelimiter.Length;
			Array.Copy( byteContentType, 0, bytes, count, byteContentType.Length);
			count += byteContentType.Length;
			Array.Copy( byteDelimiter, 0, bytes, count, byteDelimiter.Length);
			count += byteDelimiter.Length;
			Array.Copy( byteDelimiter, 0, bytes, count, byteDelimiter.Length);
			count += byteDelimiter.Length;
			Array.Copy( byteErrorMessage, 0, bytes, count, byteErrorMessage.Length);
			try
			{
				networkStream.Write( bytes, 0, bytes.Length);
			}
			catch( Exception exception)
			{
				Console.WriteLine( Program.TimeText + " HTTP Proxy: Client " + clientNumber + " send error response failed with exception: " + exception.Message);
				Program.Log( "HTTP Proxy: Client " + clientNumber + " send error response failed with exception: " + exception.Message);
			}
		}

		/// <summary>
		/// Runs after the worker ends; on a normal finish the worker has already closed the client
		/// itself.
		/// </summary>
		private void connectionWorkerCompleted(Object sender, RunWorkerCompletedEventArgs e)
		{
			if (e.Error != null)
			{
				// The worker's failure ends this client alone, not the proxy
				Console.WriteLine( Program.TimeText + " HTTP Proxy: Client " + clientSpec.ClientNumber + " connection worker failed: " + e.Error.Message);
				Program.Log( "HTTP Proxy: Client " + clientSpec.ClientNumber + " connection worker failed: " + e.Error.Message);
				clientSpec.Client.Close();
			}
		}
	}
}
