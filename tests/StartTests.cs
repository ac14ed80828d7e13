/*
 * Starts MainForm without a data file and checks the default settings, the window size and the
 * three top menus. It then exits and reads the saved XML for an empty user ID and the default
 * server URL.
 */
using System.IO;
using System.Xml;
using System.Windows.Forms;
using Xunit;

namespace AlsaLor.Tests
{
	public class StartTests
	{
		[Fact]
		public void FirstStartUsesDefaultsAndExitWritesSettings()
		{
			Ui.Run(delegate
			{
				MainForm f = Ui.NewMainForm();
				f.Show();
				// Handles messages for 300 ms; the condition never holds, so the result is
				// ignored.
				Ui.Pump(() => false, 300);

				Assert.True(f.Visible);
				Assert.Equal("", f.Settings.UserID);
				Assert.Equal(5, f.Settings.PreNotifyMinutes);
				Assert.True(f.Width > 300 && f.Height > 200);
				Assert.Equal(3, f.Menu.MenuItems.Count);

				Ui.Menu(f, 0, 3).PerformClick();	// ファイル → 終了
				Assert.True(File.Exists(Ui.DataFile));
				XmlDocument doc = new XmlDocument();
				doc.Load(Ui.DataFile);
				Assert.Equal("", doc.SelectSingleNode("AlsazaCalPop/Settings/UserID").InnerText);
				Assert.Equal("http://cal.syoboi.jp/cal_chk.php", doc.SelectSingleNode("AlsazaCalPop/Servers/Server/@url").Value);
			});
		}
	}
}
