/*
 * Loopback servers for the tests: an HTTP server on port 80 answers each connection with the next
 * queued response and records its request headers. A listener on port 8004 waits for the alert
 * client.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace AlsaLor.Tests
{
	/// <summary>
	/// 127.0.0.1:80 で用意した応答を順に返す HTTP サーバー。hosts の行で cal.syoboi.jp がここを指す。
	/// </summary>
	class TestHttpServer : IDisposable
	{
		public const string NotModified = "HTTP/1.0 304 Not Modified\r\n\r\n";
		public List<string> Requests = new List<string>();
		TcpListener listener = new TcpListener(IPAddress.Loopback, 80);
		Queue<string> responses;

		public static string Ok(string page)
		{
			// Content-Length counts UTF-8 bytes, not characters, since pages hold Japanese text;
			// FetchTests expects the fixed Last-Modified back in If-Modified-Since.
			return "HTTP/1.0 200 OK\r\nContent-Type: text/xml\r\nContent-Length: " + Encoding.UTF8.GetByteCount(page)
				+ "\r\nLast-Modified: Mon, 14 Dec 2026 08:00:00 GMT\r\n\r\n" + page;
		}

		public TestHttpServer(params string[] responses)
		{
			this.responses = new Queue<string>(responses);
			// Listening starts before the thread, so a connection made right after construction
			// waits in the backlog.
			listener.Start();
			Thread thread = new Thread(Serve);
			thread.IsBackground = true;
			thread.Start();
		}

		void Serve()
		{
			try
			{
				while (true)
				{
					using (TcpClient c = listener.AcceptTcpClient())
					{
						NetworkStream s = c.GetStream();
						StringBuilder request = new StringBuilder();
						// Reads only up to the blank line after the headers; no request body is
						// read.
						while (!request.ToString().EndsWith("\r\n\r\n"))
							request.Append((char)s.ReadByte());
						lock (Requests)
							Requests.Add(request.ToString());
						// The client is disposed after the write, which ends the HTTP/1.0
						// response.
						byte[] b = Encoding.UTF8.GetBytes(responses.Dequeue());
						s.Write(b, 0, b.Length);
					}
				}
			}
			catch (Exception)
			{
				// 止められたか、用意した応答を使い切った
			}
		}

		public void Dispose()
		{
			// Stopping the listener makes AcceptTcpClient throw, which ends the serving thread.
			listener.Stop();
		}
	}

	static class AlertServer
	{
		/// <summary>127.0.0.1:8004 でアラートクライアントの接続を待つ</summary>
		public static TcpListener Listen()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 8004);
			listener.Start();
			return listener;
		}

		public static TcpClient Accept(TcpListener listener, int ms)
		{
			// Fails the test if the alert client has not connected within ms milliseconds.
			Task<TcpClient> t = listener.AcceptTcpClientAsync();
			Assert.True(t.Wait(ms), "no connection on 8004");
			return t.Result;
		}

		public static void Send(TcpClient c, string lines)
		{
			byte[] b = Encoding.ASCII.GetBytes(lines);
			c.GetStream().Write(b, 0, b.Length);
		}
	}
}
