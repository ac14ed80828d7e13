/*
 * Runs the main window of a tray-capable schedule viewer that shows programs from an AlsazaCalAg
 * calendar in a ProgView list and raises popup windows before programs start and when
 * SyobocalAlertClient messages arrive. Settings start as defaults in the constructor, are
 * overridden from an XML file beside the executable, and are written back on close or after the
 * options dialog. Calendar and alert callbacks may arrive off the UI thread, so each is marshalled
 * through progView.Invoke before it touches controls or shared lists. A one-second timer compares
 * the clock with nextCheckTime to fire notify popups, while an hourly timer, shortened to 30
 * seconds by "update" alerts, restarts the calendar check.
 */
using System;
using System.IO;
using System.Xml;
using System.Reflection;
using System.ComponentModel;
using System.Threading;
using System.Diagnostics; //Debug, Trace
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace AlsaLor
{
	/// <summary>
	/// Also implements IMessageFilter so the global popup hotkey, once registered in MainForm_Load,
	/// reaches PreFilterMessage.
	/// </summary>
	public class MainForm : System.Windows.Forms.Form, IMessageFilter
	{
		/// <summary>
		/// Hourly recheck interval in milliseconds: 1 × 60 × 60 × 1000 = 3,600,000.
		/// </summary>
		const int AUTO_CHECK_TIMER_DEFAULT = 1 * 60 * 60 * 1000; //一時間

		private System.Windows.Forms.Timer timer1;
		private System.ComponentModel.IContainer components;
		private MainMenu mainMenu1;
		private MenuItem menuItem1;
		private MenuItem menuExit;
		private MenuItem menuItem2;
		private MenuItem menuAbout;
		private MenuItem menuOption;
		private MenuItem menuItem5;
		private MenuItem menuCheck;
		private StatusBar statusBar1;
		private MenuItem menuShowPopup;
		private MenuItem menuItem3;
		private MenuItem menuItem4;
		private MenuItem menuItem6;
		private System.Windows.Forms.Timer autoCheckTimer;
		private NotifyIcon notifyIcon;
		private ContextMenu trayMenu;

		/// <summary>
		/// Most recent AlertMessage objects shown in the alert popup, oldest first and capped at
		/// Settings.PopupLineMax by AddAlertMessage.
		/// </summary>
		private ArrayList alertList = new ArrayList();
		private string dataFile;
		private AlsazaCalAg cal;
		/// <summary>
		/// Time seen by the previous timer1 tick; it is used to detect minute changes and a clock
		/// that moved backwards.
		/// </summary>
		private DateTime prevCheckTime;
		/// <summary>
		/// Earliest upcoming start or pre-notify time; year 9999 means nothing is pending.
		/// </summary>
		private DateTime nextCheckTime;
		private string dataPath;
		public SettingsData Settings;
		public PopupForm popupWindow;
		public PopupForm alertWindow;
		private bool startupPopup;
		/// <summary>
		/// Hour before which a time counts as part of the previous broadcast day, for example 5
		/// means 04:59 is still the previous day.
		/// </summary>
		private int night;
		private MenuItem menuBrowser;
		private System.Windows.Forms.Timer alertPopupDelayTimer;
		private ProgView progView;

		private MenuItem menuEnablePopup;
		/// <summary>
		/// Master switch for all popups, toggled from the tray menu; when false, ShowPopupWindow
		/// does nothing.
		/// </summary>
		private bool enablePopup;
		private SyobocalAlertClient	alertClient = new SyobocalAlertClient();


		[STAThread]
		static void Main()
		{
			bool			Flag;
			// Flag is false when the named mutex is already owned, which means another instance is
			// running.
			Mutex mutex = new Mutex(true, "syobocalPop", out Flag);

			if (Flag == false)
			{
				//すでに起動していたら、処理を中止する
				MessageBox.Show("すでに起動しています", Application.ProductName);
				return;
			}

			MainForm form = new MainForm();
			Application.Run(form);
			// Keeps the mutex reachable until Run returns, so the single-instance lock lasts for
			// the whole session.
			GC.KeepAlive(mutex);
		}

		public MainForm()
		{
			// progView is added to Controls before InitializeComponent adds the status bar.
			progView = new ProgView();
			progView.Dock = DockStyle.Fill;
			progView.BackColor = Color.White;
			Controls.Add(progView);

			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();

			dataPath = Application.StartupPath;
			dataFile = dataPath + @"\syobocalPop.dat";
			// Defaults are set before LoadData because each ReadXml call takes the current value
			// as its fallback when a key is absent.
			Settings.Servers = new System.Collections.ArrayList();
			Settings.PreNotify = true;
			Settings.PreNotifyMinutes = 5;
			Settings.PlaySound = true;
			Settings.SoundNotify = "";
			Settings.SoundAlert = "";
			Settings.BackImage = "";
			Settings.PopupLineMax = 10;
			Settings.PopupTime = 12;
			Settings.BackImageBlend = 200;
			Settings.PopupLoc = PopupLocation.RightDown;
			Settings.AlertLoc = PopupLocation.LeftDown;
			Settings.ShowPopup = true;
			Settings.MinimizedStart = false;
			Settings.UseTaskTray = false;
			Settings.FontSmooth = true;
			Settings.ListFont = Font;
			Settings.PopupFont = Font;
			Settings.Colors = new ColorSettings();
			Settings.SoundNotify = "notify.wav";
			Settings.PopupHotKey = 0;
			Settings.PopupHotKeyMod = 0;
			Settings.PopupOpacity = 0;
			Settings.UserID = "";
			Settings.WindowSize = Size;

			cal = new AlsazaCalAg();
			// cal shares the same Servers list object, so servers added later by LoadData or the
			// default below are seen by the calendar.
			cal.Servers = Settings.Servers;

			enablePopup = true;

			progView.Colors = Settings.Colors;
			progView.DoubleClick += new EventHandler(progView_DoubleClick);

			LoadData();

			Thread.CurrentThread.Name = "MainThread";
			cal.NotifyMessageEvent += new NotifyMessageCallback(NotifyMessageHandler);
			// A default server is added only when the data file supplied none.
			if (Settings.Servers.Count == 0)
			{
				ServerInfo si = new ServerInfo();
				si.Url = "http://cal.syoboi.jp/cal_chk.php";
				Settings.Servers.Add(si);
			}

			cal.NotifyUpdateProgsEvent += new NotifyUpdateProgsCallback(NotifyUpdateProgs);
			night = 5;

			prevCheckTime = DateTime.Now;
			autoCheckTimer.Interval = AUTO_CHECK_TIMER_DEFAULT;
			// Sentinel far in the future so timer1 fires no notification until the first program
			// update computes a real time.
			nextCheckTime = new DateTime(9999, 1, 1, 0, 0, 0, 0);
			startupPopup = true;
			this.Location = Settings.WindowPos;
			this.Size = Settings.WindowSize;

			if (Settings.UseTaskTray)
			{
				notifyIcon.Visible = true;
			}

			UpdateBounds();

			if (Settings.MinimizedStart)
			{
				WindowState = FormWindowState.Minimized;
			}

			// The stored serial is handed to the client before Start so it can resume from the
			// last saved alert position.
			alertClient.AlertSerial = Settings.AlertSerial;
			alertClient.OnMessage = new AlertMessageHandler(alertClient_AlertMessage);
			alertClient.OnStateChanged = new AlertClientStateChanged(alertClient_StateChanged);
			alertClient.Start();
		}

		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Windows フォーム デザイナで生成されたコード
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。
		/// このメソッドの内容をコード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuCheck = new System.Windows.Forms.MenuItem();
			this.menuOption = new System.Windows.Forms.MenuItem();
			this.menuItem5 = new System.Windows.Forms.MenuItem();
			this.menuExit = new System.Windows.Forms.MenuItem();
			this.menuBrowser = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.menuShowPopup = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.menuAbout = new System.Windows.Forms.MenuItem();
			this.statusBar1 = new System.Windows.Forms.StatusBar();
			this.autoCheckTimer = new System.Windows.Forms.Timer(this.components);
			this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.trayMenu = new System.Windows.Forms.ContextMenu();
			this.menuEnablePopup = new System.Windows.Forms.MenuItem();
			this.menuItem6 = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.alertPopupDelayTimer = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// timer1
			// 
			this.timer1.Interval = 1000;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuItem1,
																					  this.menuBrowser,
																					  this.menuItem2});
			// 
			// menuItem1
			// 
			this.menuItem1.Index = 0;
			this.menuItem1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuCheck,
																					  this.menuOption,
																					  this.menuItem5,
																					  this.menuExit});
			this.menuItem1.Text = "ファイル(&F)";
			// 
			// menuCheck
			// 
			this.menuCheck.Index = 0;
			this.menuCheck.Text = "巡回チェック(&R)";
			this.menuCheck.Click += new System.EventHandler(this.menuCheck_Click);
			// 
			// menuOption
			// 
			this.menuOption.Index = 1;
			this.menuOption.Text = "オプション(&O)...";
			this.menuOption.Click += new System.EventHandler(this.menuOption_Click);
			// 
			// menuItem5
			// 
			this.menuItem5.Index = 2;
			this.menuItem5.Text = "-";
			// 
			// menuExit
			// 
			this.menuExit.Index = 3;
			this.menuExit.Text = "終了(&X)";
			this.menuExit.Click += new System.EventHandler(this.menuExit_Click);
			// 
			// menuBrowser
			// 
			this.menuBrowser.Index = 1;
			this.menuBrowser.Text = "ブラウザ(&B)";
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 2;
			this.menuItem2.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuShowPopup,
																					  this.menuItem3,
																					  this.menuAbout});
			this.menuItem2.Text = "ヘルプ(&H)";
			// 
			// menuShowPopup
			// 
			this.menuShowPopup.Index = 0;
			this.menuShowPopup.Shortcut = System.Windows.Forms.Shortcut.F2;
			this.menuShowPopup.Text = "ポップアップのテスト(&T)";
			this.menuShowPopup.Click += new System.EventHandler(this.menuShowPopup_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.Index = 1;
			this.menuItem3.Text = "-";
			// 
			// menuAbout
			// 
			this.menuAbout.Index = 2;
			this.menuAbout.Text = "バージョン情報(&A)...";
			this.menuAbout.Click += new System.EventHandler(this.menuAbout_Click);
			// 
			// statusBar1
			// 
			this.statusBar1.Location = new System.Drawing.Point(0, 253);
			this.statusBar1.Name = "statusBar1";
			this.statusBar1.Size = new System.Drawing.Size(564, 18);
			this.statusBar1.TabIndex = 2;
			// 
			// autoCheckTimer
			// 
			this.autoCheckTimer.Interval = 7000;
			this.autoCheckTimer.Tick += new System.EventHandler(this.AutoCheckTimer_Tick);
			// 
			// notifyIcon
			// 
			this.notifyIcon.ContextMenu = this.trayMenu;
			this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon.Icon")));
			this.notifyIcon.Text = "syobocalPop";
			this.notifyIcon.DoubleClick += new System.EventHandler(this.NotifyIcon_DoubleClick);
			// 
			// trayMenu
			// 
			this.trayMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					 this.menuEnablePopup,
																					 this.menuItem6,
																					 this.menuItem4});
			this.trayMenu.Popup += new System.EventHandler(this.trayMenu_Popup);
			// 
			// menuEnablePopup
			// 
			this.menuEnablePopup.Index = 0;
			this.menuEnablePopup.Text = "ポップアップ有効(&D)";
			this.menuEnablePopup.Click += new System.EventHandler(this.menuEnablePopup_Click);
			// 
			// menuItem6
			// 
			this.menuItem6.Index = 1;
			this.menuItem6.Text = "オプション(&O)...";
			this.menuItem6.Click += new System.EventHandler(this.menuOption_Click);
			// 
			// menuItem4
			// 
			this.menuItem4.Index = 2;
			this.menuItem4.Text = "終了(&X)";
			this.menuItem4.Click += new System.EventHandler(this.menuExit_Click);
			// 
			// alertPopupDelayTimer
			// 
			this.alertPopupDelayTimer.Interval = 750;
			this.alertPopupDelayTimer.Tick += new System.EventHandler(this.alertPopupDelayTimer_Tick);
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.ClientSize = new System.Drawing.Size(564, 271);
			this.Controls.Add(this.statusBar1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Menu = this.mainMenu1;
			this.Name = "MainForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.WindowsDefaultBounds;
			this.Text = "syobocalPop";
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.MainForm_KeyDown);
			this.Resize += new System.EventHandler(this.MainForm_Resize);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.MainForm_Closing);
			this.Load += new System.EventHandler(this.MainForm_Load);
			this.VisibleChanged += new System.EventHandler(this.MainForm_VisibleChanged);
			this.Activated += new System.EventHandler(this.MainForm_Activated);
			this.ResumeLayout(false);

		}
		#endregion

 		#region IMessageFilter メンバ

		public bool PreFilterMessage(ref System.Windows.Forms.Message m)
		{
			// 0x0312 is WM_HOTKEY; the hotkey toggles whichever popup is showing, and if neither
			// is visible it shows both.
			if (m.Msg == 0x0312) // WM_HOTKEY
			{
				if (alertWindow != null && alertWindow.Visible)
				{
					ShowAlert(true, false);
				}
				else if (popupWindow != null && popupWindow.Visible)
				{
					ShowPopup(true);
				}
				else
				{
					ShowPopup(true);
					ShowAlert(true, false);
				}
			}
			// Returning false lets the message continue to normal dispatch.
			return false;
		}

		#endregion

		protected void progView_DoubleClick(object Sender, EventArgs e)
		{
			if (progView.SelectedItem == null)
				return;
			ProgItem pi = ((ProgViewItem)progView.SelectedItem).Item;
			string url;
			// pi.server is an index into Settings.Servers, so the program's server decides which
			// home page the edit page is opened on.
			ServerInfo si = (ServerInfo)Settings.Servers[pi.server];
			url = si.HomePage + "progedit.php?TID=" + pi.TID;
			System.Diagnostics.Process.Start(url);
		}

		/// <summary>
		/// Called from the calendar, possibly on a worker thread; Invoke runs the status-bar update
		/// on the thread that owns progView and waits for it.
		/// </summary>
		private void NotifyMessageHandler(string text)
		{
			if (statusBar1 != null)
				progView.Invoke(new NotifyMessageCallback(NotifyMessageHandlerMain), new object[] { text });
		}

		private void NotifyMessageHandlerMain(string text)
		{
			statusBar1.Text =  text;
		}

		public void NotifyUpdateProgs()
		{
			progView.Invoke(new NotifyUpdateProgsCallback(NotifyUpdateProgsMain));
		}
		
		/// <summary>
		/// Runs on the UI thread after new program data arrives: it rebuilds the view and
		/// recomputes the next notification time from the fresh list.
		/// </summary>
		public void NotifyUpdateProgsMain()
		{
			ResetView();
			nextCheckTime = GetNextCheckTime();
			if (startupPopup)
			{
				startupPopup = false;
			}
			progView.Invalidate();
		}

		/// <summary>
		/// Times before the night hour are shown on the previous date with 24 added to the hour.
		/// With night 5, 03/15 02:30 gives dateStr "03/14" and returns "26:30", while 03/15 21:05
		/// gives "03/15" and "21:05".
		/// </summary>
		private string DateTimeToString(DateTime d, out string dateStr)
		{

			if (d.Hour < night)
			{
				d = d.AddDays(-1);
				dateStr = d.ToString("MM/dd");
				return string.Format("{0,2:D2}:{1:D2}", d.Hour + 24, d.Minute);
			}
			else
			{
				dateStr = d.ToString("MM/dd");
				return string.Format("{0,2:D2}:{1:D2}", d.Hour, d.Minute);
			}
		}

		public void UpdateViewItemState()
		{
			progView.Invalidate();
		}

		/// <summary>
		/// Returns the earliest future instant among program starts and, when PreNotify is on,
		/// start minus PreNotifyMinutes. With now 20:00 and PreNotifyMinutes 5, a 20:30 program
		/// gives 20:25; a 20:03 program gives 20:03, because its 19:58 pre-notify time is already
		/// past. The result stays in year 9999 if no program starts later than now.
		/// </summary>
		public DateTime GetNextCheckTime()
		{
			DateTime nextTime;
			DateTime now = DateTime.Now.ToLocalTime();
			nextTime = new DateTime(9999, 1, 1, 0, 0, 0, 0);
			// cal.Progs is read here without the lock MakePopupItems takes.
			foreach (ProgItem pi in cal.Progs)
			{
				if (pi.StTime > now)
				{
					if (Settings.PreNotify)
					{
						DateTime prenotifyTime = pi.StTime.Add(TimeSpan.FromMinutes(-Settings.PreNotifyMinutes));
						if (prenotifyTime > now && prenotifyTime < nextTime)
						{
							nextTime = prenotifyTime;
						}
					}
					if (pi.StTime < nextTime)
					{
						nextTime = pi.StTime;
					}
				}
			}

			return nextTime;
		}

		public void ResetView()
		{
			Trace.WriteLine("ResetView");
			progView.Progs = cal.Progs;
			progView.ResetLayout();
			progView.AutoScroll();
		}

		/// <summary>
		/// Ticks every 1000 ms and does three independent checks per tick.
		/// </summary>
		private void timer1_Tick(object sender, System.EventArgs e)
		{
			DateTime now = DateTime.Now.ToLocalTime();
			// A minute change only repaints, so the now and next marks in the list move without a
			// full relayout.
			if (now.Minute != prevCheckTime.Minute)
			{
				//現在、次回を更新
				UpdateViewItemState();
			}

			// The clock went backwards, for example after a manual time change, so the layout is
			// rebuilt.
			if (now < prevCheckTime)
			{
				//日付が変わったりしたら
				Trace.WriteLine("時間が巻き戻った");
				ResetView();
			}

			// Once the pending notify time passes, the popup and sound fire once, and
			// nextCheckTime moves to the following event so the next tick does not fire again.
			if (now > nextCheckTime)
			{
				Trace.WriteLine("チェック時間到達");
				//通知時間を過ぎていたら表示更新
				if (Settings.ShowPopup)
				{
					ShowPopup(false);
					if (Settings.PlaySound)
						PeldeNo.Syoboi.PlaySound(Settings.SoundNotify, false);
				}
				ResetView();
				nextCheckTime = GetNextCheckTime();
			}
			// Must be updated last so all comparisons above use the previous tick's time.
			prevCheckTime = now;
		}

		/// <summary>
		/// With toggle true a visible window is hidden instead of refreshed; this is the hotkey
		/// path. The popup window is created once and reused.
		/// </summary>
		private void ShowPopup(bool toggle)
		{
			ArrayList ar = MakePopupItems();
			if (popupWindow == null)
			{
				popupWindow = new PopupForm();
				popupWindow.DataType = PopupDataType.Program;
			}

			if (toggle)
			{
				if (popupWindow.Visible)
					popupWindow.Hide();
				else
					ShowPopupWindow(popupWindow, ar);
			}
			else
				ShowPopupWindow(popupWindow, ar);
		}

		/// <summary>
		/// Copies the current settings onto the window each time it is shown, so option changes
		/// apply on the next popup. An empty list returns without showing anything.
		/// </summary>
		private void ShowPopupWindow(PopupForm wnd, ArrayList ar)
		{
			if (enablePopup)
			{
				ColorSettings c;
				c = Settings.Colors;

				if (ar.Count == 0)
					return;
				wnd.ProgItems = ar;
				wnd.Font = Settings.PopupFont;
				wnd.MaxCount = Settings.PopupLineMax;
				// The location comes from the window's DataType, so alert windows use
				// Settings.AlertLoc even though ShowAlert sets LeftDown when it creates them.
				if (wnd.DataType == PopupDataType.Program)
				{
					wnd.PopupLoc = Settings.PopupLoc;
				}
				else
				{
					wnd.PopupLoc = Settings.AlertLoc;
				}
				wnd.FontSmooth = Settings.FontSmooth;
				wnd.PopupTime = Settings.PopupTime;
				wnd.TopLevel = true;
				wnd.ForeColor = c.PopupColor.Value;
				wnd.BackColor = c.PopupBkColor.Value;
				wnd.NowColor = c.PopupNowColor.Value;
				wnd.NearColor = c.PopupNearColor.Value;
				double d = Settings.PopupOpacity;
				// PopupOpacity is a transparency percentage: 0 gives Opacity 1.0 and 30 gives 0.7.
				d = (100 - d) / 100;
				wnd.Opacity = d;
				wnd.ShowPopup();
			}
		}

		/// <summary>
		/// sound plays the alert sound only on the show path, never when toggling the window off.
		/// </summary>
		private void ShowAlert(bool toggle, bool sound)
		{
			if (alertWindow == null)
			{
				alertWindow = new PopupForm();
				alertWindow.DataType = PopupDataType.Alert;
				alertWindow.PopupLoc = PopupLocation.LeftDown;
			}

			if (toggle)
			{
				if (alertWindow.Visible)
					alertWindow.Hide();
				else
				{
					ShowPopupWindow(alertWindow, alertList);
					if (sound && Settings.PlaySound)
						PeldeNo.Syoboi.PlaySound(Settings.SoundAlert, false);
				}
			}
			else
			{
				ShowPopupWindow(alertWindow, alertList);
				if (sound && Settings.PlaySound)
					PeldeNo.Syoboi.PlaySound(Settings.SoundAlert, false);
			}
		}

		/// <summary>
		/// Selects programs that have not ended, are not zero-length, and start less than one day
		/// from now. Programs already running have a negative span and so are included.
		/// </summary>
		private ArrayList MakePopupItems()
		{
			ArrayList ret = new ArrayList();
			// Locks the program list while it is enumerated.
			lock (cal.Progs)
			{
				DateTime now = DateTime.Now.ToLocalTime();
				foreach (ProgItem pi in cal.Progs)
				{
					if (now < pi.EdTime)
					{
						TimeSpan t = pi.StTime - now;
						if (pi.StTime != pi.EdTime && t.TotalDays < 1)
						{
							ret.Add(pi);
						}
					}
				}
			}
			return ret;
		}

		private void listView1_SelectedIndexChanged(object sender, System.EventArgs e)
		{

		}

		/// <summary>
		/// Stops the network clients first, then saves with saveWindow true so the window geometry
		/// is recorded.
		/// </summary>
		private void MainForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			alertClient.Stop();
			notifyIcon.Visible = false;
			cal.Stop();
			SaveData(true);
		}

		/// <summary>
		/// Builds a fresh XML document under the AlsazaCalPop root, with Settings and Servers child
		/// elements whose paths match those LoadData selects, and overwrites dataFile.
		/// </summary>
		private void SaveData(bool saveWindow)
		{
			ColorSettings c = Settings.Colors;

			System.Xml.XmlDocument xdoc = new System.Xml.XmlDocument();
			xdoc.AppendChild(xdoc.CreateXmlDeclaration("1.0", "", ""));
			XmlElement xe = xdoc.CreateElement("AlsazaCalPop");
			xdoc.AppendChild(xe);
			XmlElement xe2;
			XmlAttribute xa;

			xe2 = xdoc.CreateElement("Settings");
			PeldeNo.Syoboi.WriteXmlFromObj(xdoc, xe2, "PreNotify"			, Settings.PreNotify);
			PeldeNo.Syoboi.WriteXmlFromObj(xdoc, xe2, "ShowPopup"			, Settings.ShowPopup);
			PeldeNo.Syoboi.WriteXmlFromObj(xdoc, xe2, "PlaySound"			, Settings.PlaySound);
			PeldeNo.Syoboi.WriteXmlFromObj(xdoc, xe2, "SoundNotify"		, Settings.SoundNotify);
			PeldeNo.Syoboi.WriteXmlFromObj(xdoc, xe2, "SoundAlert"		, Settings.SoundAlert);
			PeldeNo.Syoboi.WriteXmlFromObj(xdoc, xe2, "BackImage"			, Settings.BackImage);
			PeldeNo.Syoboi.WriteXmlFromObj(xdoc, xe2, "BackImageBlend"	, Settings.BackImageBlend);
			PeldeNo.Syoboi.WriteXmlFromObj(xdoc, xe2, "PopupTime"			, Settings.PopupTime);
			PeldeNo.Syoboi.WriteXmlFromObj(xdoc, xe2, "PopupLineMax"		, Settings.PopupLineMax);
			PeldeNo.Syoboi.WriteXmlFromObj(xdoc, xe2, "PopupLoc"			, (int)Settings.PopupLoc);
			PeldeNo.Syoboi.WriteXmlFromObj(xdoc, xe2, "AlertLoc"			, (int)Settings.AlertLoc);
			PeldeNo.Syoboi.WriteXmlFromObj(xdoc, xe2, "MinimizedStart"	, Settings.MinimizedStart);
			PeldeNo.Syoboi.WriteXmlFromObj(xdoc, xe2, "UseTaskTray"		, Settings.UseTaskTray);
			PeldeNo.Syoboi.WriteXmlFromObj(xdoc, xe2, "FontSmooth"		, Settings.FontSmooth);
			PeldeNo.Syoboi.WriteXmlFromObj(xdoc, xe2, "ListFont"			, Settings.ListFont);
			PeldeNo.Syoboi.WriteXmlFromObj(xdoc, xe2, "PopupFont"			, Settings.PopupFont);
			PeldeNo.Syoboi.WriteXmlFromObj(xdoc, xe2, "PopupHotKey"		, Settings.PopupHotKey);
			PeldeNo.Syoboi.WriteXmlFromObj(xdoc, xe2, "PopupHotKeyMod"	, Settings.PopupHotKeyMod);
			PeldeNo.Syoboi.WriteXmlFromObj(xdoc, xe2, "PopupOpacity"		, Settings.PopupOpacity);
			// The serial is taken from the live client, not from Settings, so the most recent
			// alert position is what gets stored.
			PeldeNo.Syoboi.WriteXmlFromObj(xdoc, xe2, "AlertSerial"		, alertClient.AlertSerial);
			PeldeNo.Syoboi.WriteXmlFromObj(xdoc, xe2, "UserID"			, Settings.UserID);

			FieldInfo[] fi;
			// Each public instance field declared on ColorSettings is saved under its field name
			// and read back by the same name in LoadData, so renaming a field changes its XML key.
			fi = c.GetType().GetFields(BindingFlags.Public
				| BindingFlags.Instance
				| BindingFlags.DeclaredOnly );
			for (int i = 0; i < fi.Length; i++)
			{
				PeldeNo.Syoboi.WriteXmlFromObj(xdoc, xe2, fi[i].Name, ((ColorSetting)fi[i].GetValue(c)).Value);
			}
			if (saveWindow)
			{
				// A window hidden to the tray is shown and restored first, so Location and Size
				// are read from a normal window.
				if (this.Visible == false)
				{
					Visible = true;
					WindowState = FormWindowState.Normal;
				}
			}

			PeldeNo.Syoboi.WriteXmlFromObj(xdoc, xe2, "WindowPos", Location);
			PeldeNo.Syoboi.WriteXmlFromObj(xdoc, xe2, "WindowSize", Size);
			xe.AppendChild(xe2);

			xe2 = xdoc.CreateElement("Servers");
			// Locks the server list while it is enumerated, and Servers is appended to the root
			// inside the lock.
			lock (Settings.Servers)
			{
				XmlElement xe3;
				foreach (ServerInfo si in Settings.Servers)
				{
					xe3 = xdoc.CreateElement("Server");
					xa = xdoc.CreateAttribute("url");
					xa.Value = si.Url;
					xe3.Attributes.Append(xa);
					if (si.Page != null)
						xe3.InnerText = si.Page;
					xe2.AppendChild(xe3);
				}
				xe.AppendChild(xe2);
			}

			xdoc.Save(dataFile);
		}

		/// <summary>
		/// A missing file is silently treated as first run; any other error is reported in a
		/// message box, and settings already read before the failure keep their new values.
		/// </summary>
		private void LoadData()
		{
			ColorSettings c = Settings.Colors;
			XmlDocument xdoc = new System.Xml.XmlDocument();

			try
			{
				xdoc.Load(dataFile);
				// Only the first Server element is used: its inner text becomes the page, and the
				// URL is set to the fixed calendar address.
				foreach (XmlElement xe1 in xdoc.SelectNodes("AlsazaCalPop/Servers/Server"))
				{
					string url = xe1.Attributes["url"].Value;
					string page = xe1.InnerText;
					ServerInfo si = new ServerInfo();
					si.Url = "http://cal.syoboi.jp/cal_chk.php";
					si.Page = page;
					Settings.Servers.Add(si);
					break;
				}

				XmlElement xe;
				xe = (XmlElement)xdoc.SelectSingleNode("AlsazaCalPop/Settings");
				Settings.PreNotify			= PeldeNo.Syoboi.ReadXmlBool(xe, "PreNotify", Settings.PreNotify);
				Settings.ShowPopup			= PeldeNo.Syoboi.ReadXmlBool(xe, "ShowPopup", Settings.ShowPopup);
				Settings.PlaySound			= PeldeNo.Syoboi.ReadXmlBool(xe, "PlaySound", Settings.PlaySound);
				Settings.SoundNotify		= PeldeNo.Syoboi.ReadXmlString(xe, "SoundNotify", Settings.SoundNotify);
				Settings.SoundAlert			= PeldeNo.Syoboi.ReadXmlString(xe, "SoundAlert", Settings.SoundAlert);
				Settings.BackImage			= PeldeNo.Syoboi.ReadXmlString(xe, "BackImage", Settings.BackImage);
				Settings.BackImageBlend		= PeldeNo.Syoboi.ReadXmlInt(xe, "BackImageBlend", Settings.BackImageBlend);
				Settings.PopupTime			= PeldeNo.Syoboi.ReadXmlInt(xe, "PopupTime", Settings.PopupTime);
				Settings.PopupLineMax		= PeldeNo.Syoboi.ReadXmlInt(xe, "PopupLineMax", Settings.PopupLineMax);
				Settings.PopupLoc			= (PopupLocation)PeldeNo.Syoboi.ReadXmlInt(xe, "PopupLoc", (int)Settings.PopupLoc);
				Settings.AlertLoc			= (PopupLocation)PeldeNo.Syoboi.ReadXmlInt(xe, "AlertLoc", (int)Settings.AlertLoc);
				Settings.MinimizedStart		= PeldeNo.Syoboi.ReadXmlBool(xe, "MinimizedStart", Settings.MinimizedStart);
				Settings.UseTaskTray		= PeldeNo.Syoboi.ReadXmlBool(xe, "UseTaskTray", Settings.UseTaskTray);
				Settings.FontSmooth			= PeldeNo.Syoboi.ReadXmlBool(xe, "FontSmooth", Settings.FontSmooth);
				Settings.ListFont			= PeldeNo.Syoboi.ReadXmlFont(xe, "ListFont", Settings.ListFont);
				Settings.PopupFont			= PeldeNo.Syoboi.ReadXmlFont(xe, "PopupFont", Settings.PopupFont);
				Settings.PopupHotKey		= PeldeNo.Syoboi.ReadXmlInt(xe, "PopupHotKey", Settings.PopupHotKey);
				Settings.PopupHotKeyMod		= PeldeNo.Syoboi.ReadXmlInt(xe, "PopupHotKeyMod", Settings.PopupHotKeyMod);
				Settings.PopupOpacity		= PeldeNo.Syoboi.ReadXmlInt(xe, "PopupOpacity", Settings.PopupOpacity);
				Settings.AlertSerial		= PeldeNo.Syoboi.ReadXmlInt(xe, "AlertSerial", Settings.AlertSerial);
				Settings.UserID				= PeldeNo.Syoboi.ReadXmlString(xe, "UserID", Settings.UserID);
				FieldInfo[] fi;
				fi = c.GetType().GetFields(BindingFlags.Public
					| BindingFlags.Instance
					| BindingFlags.DeclaredOnly );
				// Each ColorSetting object is updated in place, so progView, which holds the same
				// ColorSettings, sees the loaded colours.
				for (int i = 0; i < fi.Length; i++)
				{
					ColorSetting c2 = (ColorSetting)fi[i].GetValue(c);
					c2.Value = PeldeNo.Syoboi.ReadXmlColor(xe, fi[i].Name, c2.Value);
				}
				Settings.WindowPos			= PeldeNo.Syoboi.ReadXmlPoint(xe, "WindowPos", Settings.WindowPos);
				Settings.WindowSize			= PeldeNo.Syoboi.ReadXmlSize(xe, "WindowSize", Settings.WindowSize);
			}
			catch (FileNotFoundException)
			{
			}
			catch (Exception e)
			{
				System.Windows.Forms.MessageBox.Show("設定ファイルの読み込みでエラーが発生しました" + "\r\n" + "(" + e.ToString() + ")", this.Text);
			}
		}

		/// <summary>
		/// Pushes the settings into the view and tray icon, then rebuilds the browser menu with one
		/// item for each server that has a HomePage, titled by Title when it is set.
		/// </summary>
		private void UpdateSettings()
		{
			if (Settings.ListFont != null)
				progView.ListFont = Settings.ListFont;
			progView.FontSmooth = Settings.FontSmooth;
			notifyIcon.Visible = Settings.UseTaskTray;
			progView.BackBlend = Settings.BackImageBlend;

			progView.SetBackImage(Settings.BackImage);

			progView.ResetLayout();
			progView.Invalidate();

			//ブラウザを設定
			menuBrowser.MenuItems.Clear();
			foreach (ServerInfo si in Settings.Servers)
			{
				if (si.HomePage != null)
				{
					BrowserMenuItem mi = new BrowserMenuItem();
					if (si.Title != null)
						mi.Text = si.Title;
					else
						mi.Text = si.HomePage;
					menuBrowser.MenuItems.Add(mi);
					mi.Url = si.HomePage;
					mi.Click += new EventHandler(BrowserMenu_Click);
				}
			}
			
		}

		private void BrowserMenu_Click(object sender, System.EventArgs e)
		{
			BrowserMenuItem mi = (BrowserMenuItem)sender;
			System.Diagnostics.Process.Start(mi.Url);
		}

		/// <summary>
		/// Restores the one-hour interval after each check, which undoes the 30-second interval set
		/// by an "update" alert.
		/// </summary>
		private void AutoCheckTimer_Tick(object sender, EventArgs e)
		{
			cal.CheckStart(Settings.UserID);
			autoCheckTimer.Interval = AUTO_CHECK_TIMER_DEFAULT;
		}

		private void NotifyIcon_DoubleClick(object sender, EventArgs e)
		{
			Show();
			WindowState = FormWindowState.Normal;
			Activate();

		}

		/// <summary>
		/// Minimizing hides the window only in tray mode, where the tray icon's double-click is the
		/// way back.
		/// </summary>
		private void MainForm_Resize(object sender, EventArgs e)
		{
			if (WindowState == FormWindowState.Minimized)
			{
				if (Settings.UseTaskTray)
				{
					Hide();
				}
			}
		}

		private void MainForm_Load(object sender, EventArgs e)
		{
			if (Settings.MinimizedStart && Settings.UseTaskTray)
			{
				Hide();
			}

			UpdateSettings();

			// A saved position is applied only when both coordinates are positive, so a position
			// of 0 or below keeps the default placement.
			if (Settings.WindowPos.X > 0 && Settings.WindowPos.Y > 0)
			{
				this.Location = Settings.WindowPos;
				this.Size = Settings.WindowSize;
			}

			ResetView();

			// Both timers start only after the first layout, and an immediate check fills the list
			// instead of waiting an hour.
			timer1.Enabled = true;
			autoCheckTimer.Enabled = true;
			cal.CheckStart(Settings.UserID);

			// The hotkey needs both a key and a modifier; the message filter is added first so
			// WM_HOTKEY reaches PreFilterMessage.
			if (Settings.PopupHotKey != 0 && Settings.PopupHotKeyMod != 0)
			{
				Application.AddMessageFilter(this);
				PeldeNo.Syoboi.RegisterHotKey(this.Handle, 0, (uint)Settings.PopupHotKeyMod, (uint)Settings.PopupHotKey);
			}
		}

		private void MainForm_Activated(object sender, EventArgs e)
		{
			progView.Focus();
		}

		private void MainForm_VisibleChanged(object sender, EventArgs e)
		{
		}

		private void menuShowPopup_Click(object sender, System.EventArgs e)
		{
			ShowPopup(false);
			ShowAlert(false, false);
		}

		private void menuOption_Click(object sender, System.EventArgs e)
		{
			ConfigForm cd = new ConfigForm();
			cd.Owner = this;
			if (Visible == false)
			{
				cd.StartPosition = FormStartPosition.CenterScreen;
			}
			if (cd.ShowDialog() == DialogResult.OK)
			{
				//設定を更新
				UpdateSettings();
				// Saved with saveWindow false, so an open options dialog does not force a hidden
				// main window back on screen.
				SaveData(false);
				cal.CheckStart(Settings.UserID);
			}
			cd.Dispose();
		}

		private void menuExit_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void menuAbout_Click(object sender, System.EventArgs e)
		{
			AboutForm cd = new AboutForm();
			cd.ShowDialog();
		}

		private void menuCheck_Click(object sender, System.EventArgs e)
		{
			cal.CheckStart(Settings.UserID);

		}

		/// <summary>
		/// Alert client callback; it is marshalled to the UI thread because alertList and the
		/// timers are owned there.
		/// </summary>
		private void alertClient_AlertMessage(AlertMessage msg)
		{
			progView.Invoke(new AddAlertMessageCallback(AddAlertMessage), new object[]{msg});
		}

		delegate void AddAlertMessageCallback(AlertMessage msg);

		/// <summary>
		/// An "update" alert does not display anything: it restarts the auto-check countdown at 30
		/// seconds. Other messages are appended and trimmed from the front; with PopupLineMax 10,
		/// the 11th message drops the oldest.
		/// </summary>
		private void AddAlertMessage(AlertMessage msg)
		{
			if (msg.Type == "update")
			{
				//タイマーを動かす
				autoCheckTimer.Interval = 30000;
				autoCheckTimer.Stop();
				autoCheckTimer.Start();
				return;
			}
			// Stopping and later restarting the 750 ms delay timer means a burst of messages shows
			// one popup, 750 ms after the last one.
			alertPopupDelayTimer.Stop();

			alertList.Add(msg);
			while (alertList.Count > Settings.PopupLineMax)
				alertList.RemoveAt(0);
			// System messages skip the delay and show at once.
			if (msg.Type == "sysmsg")
			{
				ShowAlert(false, true);
			}
			else
			{
				alertPopupDelayTimer.Start();
			}
		}

		/// <summary>
		/// Fires once per delay period: it shows the alerts with sound and then stops itself.
		/// </summary>
		private void alertPopupDelayTimer_Tick(object sender, System.EventArgs e)
		{
			ShowAlert(false, true);
			alertPopupDelayTimer.Stop();
		}

		/// <summary>
		/// Connection changes are turned into sysmsg alerts so they appear in the alert popup at
		/// once.
		/// </summary>
		private void alertClient_StateChanged(bool state)
		{
			AlertMessage msg = new AlertMessage();
			msg.Type = "sysmsg";
			msg.Time = DateTime.Now;
			if (state)
			{
				msg.Message = "syobocalに接続しました";
			}
			else
			{
				msg.Message = "syobocalとの接続が切れました";
			}
			// Exceptions from Invoke are swallowed so a state change reported while the window
			// cannot accept calls does not reach the client.
			try
			{
				progView.Invoke(new AddAlertMessageCallback(AddAlertMessage), new object[]{msg});
			}
			catch
			{
			}
		}

		private void menuEnablePopup_Click(object sender, System.EventArgs e)
		{
			enablePopup = !enablePopup;
		}

		/// <summary>
		/// The check mark is refreshed each time the tray menu opens, so it matches enablePopup.
		/// </summary>
		private void trayMenu_Popup(object sender, System.EventArgs e)
		{
			menuEnablePopup.Checked = enablePopup;
		}

		private void MainForm_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
		}


	}
}
