/*
 * Runs SyobocalAlertClient against a local TCP listener from AlertServer. Decoded messages are
 * collected in a blocking queue and connection states in a locked list. The first test checks
 * URL-decoding of comma-separated lines, survival through silence, skipping of lines without a
 * comma, and reconnection after the server closes. The second checks that GetPostParam matches
 * only a whole key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace AlsaLor.Tests
{
	public class AlertClientTests
	{
		[Fact]
		public void ClientDecodesLinesStaysConnectedWhenIdleAndReconnectsAfterClose()
		{
			TcpListener listener = AlertServer.Listen();
			SyobocalAlertClient client = new SyobocalAlertClient();
			// A blocking queue lets the test thread wait with a timeout for messages raised on the
			// client's own thread.
			BlockingCollection<AlertMessage> got = new BlockingCollection<AlertMessage>();
			List<bool> states = new List<bool>();
			client.OnMessage = delegate(AlertMessage m) { got.Add(m); };
			// The client's thread writes this list, so every access to it takes the lock.
			client.OnStateChanged = delegate(bool s) { lock (states) states.Add(s); };
			client.Start();
			try
			{
				TcpClient conn = AlertServer.Accept(listener, 5000);
				AlertServer.Send(conn, "7,20261214093000,type=msg&message=%E6%94%BE%E9%80%81%20%E9%96%8B%E5%A7%8B&link=http%3A%2F%2Fcal.syoboi.jp%2Ftid%2F1\r\n"
					+ "8,20261214093100,type=update&message=%E6%9B%B4%E6%96%B0&link=\r\n");
				AlertMessage msg;
				Assert.True(got.TryTake(out msg, 5000));
				Assert.Equal("msg", msg.Type);
				Assert.Equal("放送 開始", msg.Message);
				Assert.Equal("http://cal.syoboi.jp/tid/1", msg.Link);
				Assert.Equal(new DateTime(2026, 12, 14, 9, 30, 0), msg.Time);
				Assert.True(got.TryTake(out msg, 5000));
				Assert.Equal("update", msg.Type);
				Assert.Equal("更新", msg.Message);

				// 受信タイムアウト(6秒)を越えて黙っていても接続したまま
				Thread.Sleep(7500);
				// AlertSerial still holds 8, the leading field of the last line sent before the
				// pause.
				Assert.Equal(8, client.AlertSerial);
				// カンマのない行は読み捨てて、接続したまま次の行を読む
				AlertServer.Send(conn, "ping\r\n9,20261214093200,type=msg&message=abc&link=\r\n");
				Assert.True(got.TryTake(out msg, 5000));
				Assert.Equal("abc", msg.Message);
				// A single true means neither the idle period nor the bad line caused a
				// disconnect.
				lock (states)
					Assert.Equal(new bool[] { true }, states);

				// サーバーが切るとすぐにつなぎ直す
				conn.Close();
				// Accepting a fresh connection within five seconds shows the client dialled back.
				AlertServer.Accept(listener, 5000).Close();
			}
			finally
			{
				client.Stop();
				listener.Stop();
			}
		}

		[Fact]
		public void PostParamIsFoundByItsWholeName()
		{
			// "TID=5" ends in "ID", so the expected "3" shows a key only matches a whole name.
			Assert.Equal("3", PeldeNo.SyoboiNet.GetPostParam("TID=5&ID=3", "ID", Encoding.UTF8));
		}
	}
}
