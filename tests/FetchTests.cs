/*
 * Drives AlsazaCalAg against TestHttpServer with six queued responses, one per check: an
 * unreadable page, three changed pages, a 304 and another unreadable page. After each check it
 * looks at the messages, the parsed programmes and the requests sent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace AlsaLor.Tests
{
	public class FetchTests
	{
		const string Url = "http://cal.syoboi.jp/cal_chk.php";
		const string Good = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<syobocal SPNAME=\"しょぼいカレンダー\" url=\"http://cal.syoboi.jp/\">"
			+ "<ProgItem PID=\"{0}\" TID=\"10\" StTime=\"20261214090000\" EdTime=\"20261214093000\" ChName=\"TBS\" Count=\"2\" StOffset=\"600\" SubTitle=\"嵐\" Title=\"探偵\" ProgComment=\"\"/></syobocal>";
		const string Unreadable = "<syobocal><ProgItem PID=\"2\"/></syobocal>";

		static void Check(AlsazaCalAg cal)
		{
			cal.CheckStart("abc");
			// CheckStart runs on a background thread, so the test waits up to 10 seconds for it
			// before reading results.
			Assert.True(((Thread)Ui.Get(cal, "checkThread")).Join(10000), "チェックが終わらない");
		}

		[Fact]
		public void CheckReadsChangedPagesThenNotModifiedAndKeepsOldItemsOnUnreadablePage()
		{
			// Request and response indices line up only while each check makes exactly one
			// request; the Requests[1] and Requests[4] asserts rely on that.
			using (TestHttpServer server = new TestHttpServer(TestHttpServer.Ok(Unreadable), TestHttpServer.Ok(string.Format(Good, 1)),
				TestHttpServer.Ok(string.Format(Good, 3)), TestHttpServer.Ok(string.Format(Good, 4)), TestHttpServer.NotModified, TestHttpServer.Ok(Unreadable)))
			{
				AlsazaCalAg cal = new AlsazaCalAg();
				ServerInfo si = new ServerInfo();
				si.Url = Url;
				cal.Servers = new ArrayList();
				cal.Servers.Add(si);
				List<string> messages = new List<string>();
				cal.NotifyMessageEvent += delegate(string text) { messages.Add(text); };

				// 読めないページで、前のページもない
				Check(cal);
				Assert.Equal("エラー: " + Url + "は正常に読み込めませんでした", messages[messages.Count - 1]);
				Assert.Empty(cal.Progs);

				messages.Clear();
				Check(cal);
				// The user ID given to CheckStart is sent as the usr query parameter.
				Assert.StartsWith("GET /cal_chk.php?usr=abc ", server.Requests[1]);
				Assert.Equal("チェック中: " + Url + "?usr=abc", messages[0]);
				Assert.Equal("更新あり: " + Url + "?usr=abc", messages[1]);
				Assert.StartsWith("チェック終了(", messages[2]);
				ProgItem p = (ProgItem)Assert.Single(cal.Progs);
				// The StOffset of 600 seconds puts both the start and the end 10 minutes after the
				// page's StTime and EdTime.
				Assert.Equal(new DateTime(2026, 12, 14, 9, 10, 0), p.StTime);
				Assert.Equal(new DateTime(2026, 12, 14, 9, 40, 0), p.EdTime);
				Assert.Equal("嵐", p.SubTitle);
				Assert.Equal("http://cal.syoboi.jp/", si.HomePage);

				// 変わったページが続けて届く
				foreach (string pid in new string[] { "3", "4" })
				{
					Check(cal);
					Assert.Equal(pid, ((ProgItem)Assert.Single(cal.Progs)).PID);
				}

				messages.Clear();
				Check(cal);
				// The checker sends back the Last-Modified value from the earlier 200 response.
				Assert.Contains("If-Modified-Since: Mon, 14 Dec 2026 08:00:00 GMT", server.Requests[4]);
				Assert.Equal("更新なし: " + Url + "?usr=abc", messages[1]);

				// The last unreadable page leaves the programmes from the previous good page in
				// place.
				Check(cal);
				Assert.Equal("4", ((ProgItem)Assert.Single(cal.Progs)).PID);
			}
		}
	}
}
