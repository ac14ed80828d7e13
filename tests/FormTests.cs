/*
 * Drives a fresh MainForm through its menus and dialogs and checks where settings end up. The
 * options dialog shows current values and writes them back only on OK, and settings saved on close
 * are loaded by the next MainForm. Exit, the tray icon, the about box and the browser menus are
 * also tested. OnDialog is set up before each menu click because the click blocks until the modal
 * dialog closes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AlsaLor.Tests
{
	public class FormTests
	{
		/// <summary>
		/// Reads a field of the dialog by name and casts it; an unknown name fails with a
		/// NullReferenceException from Ui.Get.
		/// </summary>
		static T Control<T>(Form d, string name)
		{
			return (T)Ui.Get(d, name);
		}

		static void ChangeOptions(ConfigForm d, MainForm owner)
		{
			Control<ComboBox>(d, "PopupLoc").SelectedItem = "左上";
			Control<CheckBox>(d, "hotKeyCtrl").Checked = true;
			Control<CheckBox>(d, "hotKeyShift").Checked = true;
			Control<ComboBox>(d, "hotKeyKey").SelectedItem = "B";
			Control<TextBox>(d, "userID").Text = "user1";
			// 色の一覧の写しに、色の選択ダイアログで選んだ色を入れる
			ColorSetting2 box = Control<ListBox>(d, "colorList").Items.OfType<ColorSetting2>().Single(c => c.Src == owner.Settings.Colors.GraphBoxColor);
			box.Value = Color.FromArgb(255, 0, 128, 255);
		}

		[Fact]
		public void OptionsShowSettingsWriteBackOnOkAndLeaveThemOnCancel()
		{
			Ui.WithMainForm(delegate(MainForm f)
			{
				Color boxColor = f.Settings.Colors.GraphBoxColor.Value;
				string shownLoc = null, shownUser = null, shownKey = null;
				// 何も変えずに OK: 「(なし)」のキーは 0 のまま
				Ui.DialogDriver driver = Ui.OnDialog<ConfigForm>(delegate(ConfigForm d)
				{
					shownKey = Control<ComboBox>(d, "hotKeyKey").Text;
					Control<Button>(d, "btnOK").PerformClick();
				});
				Ui.Menu(f, 0, 1).PerformClick();	// ファイル → オプション
				// Rethrows any assert that failed inside the callback, once the dialog has closed.
				driver.Check();
				Assert.Equal("(なし)", shownKey);
				Assert.Equal(0, f.Settings.PopupHotKey);

				driver = Ui.OnDialog<ConfigForm>(delegate(ConfigForm d)
				{
					shownLoc = Control<ComboBox>(d, "PopupLoc").Text;
					shownUser = Control<TextBox>(d, "userID").Text;
					ChangeOptions(d, f);
					Control<Button>(d, "btnCancel").PerformClick();
				});
				Ui.Menu(f, 0, 1).PerformClick();
				driver.Check();
				// The dialog first shows the defaults: bottom-right popups and an empty user ID.
				Assert.Equal("右下", shownLoc);
				Assert.Equal("", shownUser);
				// Cancel after ChangeOptions leaves every changed setting as it was before the
				// dialog opened.
				Assert.Equal(PopupLocation.RightDown, f.Settings.PopupLoc);
				Assert.Equal(0, f.Settings.PopupHotKeyMod);
				Assert.Equal("", f.Settings.UserID);
				Assert.Equal(boxColor, f.Settings.Colors.GraphBoxColor.Value);

				driver = Ui.OnDialog<ConfigForm>(delegate(ConfigForm d)
				{
					ChangeOptions(d, f);
					Control<Button>(d, "btnOK").PerformClick();
				});
				Ui.Menu(f, 0, 1).PerformClick();
				driver.Check();
				Assert.Equal(PopupLocation.LeftUp, f.Settings.PopupLoc);
				// 6 combines the Ctrl and Shift choices made in ChangeOptions.
				Assert.Equal(6, f.Settings.PopupHotKeyMod);
				Assert.Equal('B', f.Settings.PopupHotKey);
				Assert.Equal("user1", f.Settings.UserID);
				Assert.Equal(Color.FromArgb(255, 0, 128, 255), f.Settings.Colors.GraphBoxColor.Value);
				// NewMainForm deleted the data file, so this text shows that OK saved it while the
				// form is still open.
				Assert.Contains("<UserID>user1</UserID>", File.ReadAllText(Ui.DataFile));
			});
		}

		[Fact]
		public void SettingsWrittenOnCloseAreReadAtNextStart()
		{
			Font font = null;
			// Each MainForm runs in its own Ui.Run; the first starts without a data file, changes
			// settings and closes, which writes them.
			Ui.Run(delegate
			{
				MainForm f = Ui.NewMainForm();
				f.Show();
				font = new Font(FontFamily.GenericSansSerif, 12f, FontStyle.Bold);
				f.Settings.ListFont = font;
				f.Settings.Colors.PopupBkColor.Value = Color.FromArgb(255, 10, 20, 30);
				f.Settings.UserID = "user1";
				((ServerInfo)f.Settings.Servers[0]).Page = "<syobocal/>";
				f.Bounds = new Rectangle(40, 50, 700, 500);
				f.Close();
			});
			Ui.Run(delegate
			{
				// Built directly rather than through NewMainForm, so the file saved above is kept
				// and loaded.
				MainForm f = new MainForm();
				try
				{
					Assert.Equal(font.Name, f.Settings.ListFont.Name);
					Assert.Equal(12f, f.Settings.ListFont.Size);
					Assert.True(f.Settings.ListFont.Bold);
					Assert.Equal(Color.FromArgb(255, 10, 20, 30), f.Settings.Colors.PopupBkColor.Value);
					Assert.Equal("user1", f.Settings.UserID);
					Assert.Equal(new Point(40, 50), f.Settings.WindowPos);
					Assert.Equal(new Size(700, 500), f.Settings.WindowSize);
					Assert.Equal("<syobocal/>", ((ServerInfo)Assert.Single(f.Settings.Servers)).Page);
				}
				finally
				{
					f.Show();
					f.Close();
				}
			});
		}

		[Fact]
		public void AboutShowsProductNameAndVersion()
		{
			Ui.WithMainForm(delegate(MainForm f)
			{
				string product = null, version = null;
				Ui.DialogDriver driver = Ui.OnDialog<AboutForm>(delegate(AboutForm d)
				{
					product = Control<Label>(d, "productLabel").Text;
					version = Control<Label>(d, "versionLabel").Text;
					Control<Button>(d, "button1").PerformClick();
				});
				Ui.Menu(f, 2, 2).PerformClick();	// ヘルプ → バージョン情報
				driver.Check();
				Assembly program = typeof(MainForm).Assembly;
				// The labels must match the assembly's product and informational version
				// attributes.
				Assert.Equal(program.GetCustomAttribute<AssemblyProductAttribute>().Product, product);
				Assert.Equal(program.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion, version);
			});
		}

		[Fact]
		public void ExitStopsAlertClientAndFetchAndSaves()
		{
			// The alert listener and the HTTP server start before the form, so its alert client
			// and first fetch both find a peer.
			TcpListener listener = AlertServer.Listen();
			TestHttpServer server = new TestHttpServer(TestHttpServer.Ok("<syobocal/>"));
			try
			{
				Ui.Run(delegate
				{
					MainForm f = Ui.NewMainForm();
					f.Show();
					TcpClient conn = AlertServer.Accept(listener, 5000);
					Thread check = (Thread)Ui.Get(Ui.Get(f, "cal"), "checkThread");
					Thread alert = (Thread)Ui.Get(Ui.Get(f, "alertClient"), "thread");
					Assert.True(check.IsAlive, "fetch running");
					Ui.Menu(f, 0, 3).PerformClick();	// ファイル → 終了
					Assert.True(check.Join(3000), "fetch stopped");
					Assert.True(alert.Join(8000), "alert client stopped");	// 受信タイムアウト(6秒)で中断が届く
					// Exit writes the data file that NewMainForm deleted.
					Assert.True(File.Exists(Ui.DataFile));
					conn.Close();
				});
			}
			finally
			{
				// Frees ports 80 and 8004 even after a failed assert, so later tests can listen on
				// them again.
				server.Dispose();
				listener.Stop();
			}
		}

		[Fact]
		public void TrayIconShownMinimiseHidesAndTrayMenuMutesPopups()
		{
			Ui.Run(delegate
			{
				MainForm f = Ui.NewMainForm();
				f.Settings.UseTaskTray = true;
				f.Show();
				try
				{
					Assert.True(((NotifyIcon)Ui.Get(f, "notifyIcon")).Visible);
					f.WindowState = FormWindowState.Minimized;
					// Minimising hides the form; Pump handles messages for up to 2 seconds while
					// that happens.
					Assert.True(Ui.Pump(() => !f.Visible, 2000));

					// 通知領域のメニュー → ポップアップ有効 を外すと表示しない
					((ContextMenu)Ui.Get(f, "trayMenu")).MenuItems[0].PerformClick();
					((AlsazaCalAg)Ui.Get(f, "cal")).Progs.Add(Ui.Prog(DateTime.Now, DateTime.Now.AddMinutes(30)));
					// With a programme on air, this menu item shows the popup, so the popup
					// staying hidden shows that the tray item turned popups off.
					Ui.Menu(f, 2, 0).PerformClick();
					Assert.False(f.popupWindow.Visible);
				}
				finally
				{
					f.Close();
				}
			});
		}

		[Fact]
		public void BrowserMenuAndDoubleClickOpenTheServerPages()
		{
			Ui.WithMainForm(delegate(MainForm f)
			{
				ServerInfo si = (ServerInfo)f.Settings.Servers[0];
				si.Title = "しょぼいカレンダー";
				si.HomePage = "http://cal.syoboi.jp/";
				// Rebuilds the browser menu from the server list after the title and home page
				// were set.
				Ui.Call(f, "UpdateSettings");
				BrowserMenuItem item = (BrowserMenuItem)Assert.Single(f.Menu.MenuItems[1].MenuItems.Cast<MenuItem>());
				Assert.Equal("しょぼいカレンダー", item.Text);
				Assert.Equal("http://cal.syoboi.jp/", item.Url);
				// Mono はURLを開けないので、Process.Start に届いたことが Win32Exception でわかる
				Assert.Throws<Win32Exception>(() => item.PerformClick());

				ProgView pv = (ProgView)Ui.Get(f, "progView");
				// With nothing selected, the double-click handler returns without throwing.
				pv.SelectedItem = null;
				Ui.Call(f, "progView_DoubleClick", pv, EventArgs.Empty);
				pv.SelectedItem = new ProgViewItem(0, 0, 0, 30, "", Color.Empty, Ui.Prog(DateTime.Now, DateTime.Now.AddMinutes(30)));
				// Ui.Call goes through reflection, so the handler's Win32Exception arrives wrapped
				// in TargetInvocationException.
				TargetInvocationException e = Assert.Throws<TargetInvocationException>(() => Ui.Call(f, "progView_DoubleClick", pv, EventArgs.Empty));
				Assert.IsType<Win32Exception>(e.InnerException);
			});
		}
	}
}
