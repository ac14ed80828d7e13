/*
 * A modal options dialog that fills its controls from the owning MainForm's Settings on Load and
 * writes them back on Closing, unless the dialog was cancelled. Colour entries are found by
 * reflection over the public instance fields of Settings.Colors. They are shown as category header
 * strings followed by ColorSetting2 copies, and each copy is pushed back to its Src only on
 * commit. The server list is read and rebuilt under a lock on Settings.Servers. The location combo
 * boxes must be filled before a location is selected, so Load does these steps in that order.
 */
using System;
using System.Drawing;
using PeldeNo;
using Microsoft.Win32;
using System.Collections;
using System.Windows.Forms;

namespace AlsaLor
{
	public class ConfigForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Width in pixels of the colour swatch drawn at the right edge of each colour entry; with
		/// 48 the swatch is inset one pixel and is 46 pixels wide.
		/// </summary>
		public const int boxWidth = 48;
		private System.Windows.Forms.TabControl tabControl1;
		private System.Windows.Forms.TabPage tabPopup;
		private System.Windows.Forms.TabPage tabNotify;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.CheckBox PreNotify;
		private System.Windows.Forms.NumericUpDown PopupTime;
		private System.Windows.Forms.Button btnRef;
		private System.Windows.Forms.ComboBox PopupLoc;
		private System.Windows.Forms.CheckBox ShowPopup;
		private System.Windows.Forms.CheckBox PlaySound;
		private System.Windows.Forms.TabPage tabServer;
		private System.Windows.Forms.TextBox SoundNotify;
		private System.Windows.Forms.NumericUpDown PopupLineMax;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.TabPage tabOther;
		private System.Windows.Forms.CheckBox UseTaskTray;
		private System.Windows.Forms.CheckBox MinimizedStart;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.TabPage tabColor;
		private System.Windows.Forms.Button ColorChange;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.ToolTip toolTip1;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Button btnEdit;
		private System.Windows.Forms.Button btnDel;
		private System.Windows.Forms.Button btnAdd;
		private System.Windows.Forms.ListView serverList;
		private System.Windows.Forms.ListBox colorList;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ColumnHeader columnUrl;
		private System.Windows.Forms.ColumnHeader columnTitle;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.CheckBox hotKeyWin;
		private System.Windows.Forms.CheckBox hotKeyAlt;
		private System.Windows.Forms.CheckBox hotKeyCtrl;
		private System.Windows.Forms.CheckBox hotKeyShift;
		private System.Windows.Forms.ComboBox hotKeyKey;
		private System.Windows.Forms.Label label9;
		private System.Windows.Forms.Label label10;
		private System.Windows.Forms.NumericUpDown popupOpacity;
		private System.Windows.Forms.Label label11;
		private System.Windows.Forms.Label label12;
		private System.Windows.Forms.ComboBox AlertLoc;
		private System.Windows.Forms.Label label13;
		private System.Windows.Forms.Label label14;
		private System.Windows.Forms.Button btnRef2;
		private System.Windows.Forms.Button button3;
		private System.Windows.Forms.TextBox SoundAlert;
		private System.Windows.Forms.CheckBox fontSmooth;
		private System.Windows.Forms.Button button2;
		private System.Windows.Forms.Label label15;
		private System.Windows.Forms.Button ListFont;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Button PopupFont;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.TextBox backImageFileName;
		private System.Windows.Forms.Label label16;
		private System.Windows.Forms.Label label17;
		private System.Windows.Forms.NumericUpDown backImageBlend;
		private System.Windows.Forms.Label label18;
		private System.Windows.Forms.TextBox userID;

		public ConfigForm()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();
		}

		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Components are released only on the Dispose(true) path; the finalizer path skips
			// them and only calls the base class.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナで生成されたコード 
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。コードの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.tabControl1 = new System.Windows.Forms.TabControl();
			this.tabOther = new System.Windows.Forms.TabPage();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.label9 = new System.Windows.Forms.Label();
			this.hotKeyWin = new System.Windows.Forms.CheckBox();
			this.hotKeyAlt = new System.Windows.Forms.CheckBox();
			this.hotKeyCtrl = new System.Windows.Forms.CheckBox();
			this.hotKeyShift = new System.Windows.Forms.CheckBox();
			this.hotKeyKey = new System.Windows.Forms.ComboBox();
			this.MinimizedStart = new System.Windows.Forms.CheckBox();
			this.UseTaskTray = new System.Windows.Forms.CheckBox();
			this.tabColor = new System.Windows.Forms.TabPage();
			this.label17 = new System.Windows.Forms.Label();
			this.backImageBlend = new System.Windows.Forms.NumericUpDown();
			this.label16 = new System.Windows.Forms.Label();
			this.PopupFont = new System.Windows.Forms.Button();
			this.label7 = new System.Windows.Forms.Label();
			this.button2 = new System.Windows.Forms.Button();
			this.backImageFileName = new System.Windows.Forms.TextBox();
			this.label15 = new System.Windows.Forms.Label();
			this.ListFont = new System.Windows.Forms.Button();
			this.label6 = new System.Windows.Forms.Label();
			this.fontSmooth = new System.Windows.Forms.CheckBox();
			this.colorList = new System.Windows.Forms.ListBox();
			this.ColorChange = new System.Windows.Forms.Button();
			this.label8 = new System.Windows.Forms.Label();
			this.tabNotify = new System.Windows.Forms.TabPage();
			this.label14 = new System.Windows.Forms.Label();
			this.label13 = new System.Windows.Forms.Label();
			this.button1 = new System.Windows.Forms.Button();
			this.btnRef = new System.Windows.Forms.Button();
			this.SoundNotify = new System.Windows.Forms.TextBox();
			this.ShowPopup = new System.Windows.Forms.CheckBox();
			this.PreNotify = new System.Windows.Forms.CheckBox();
			this.PlaySound = new System.Windows.Forms.CheckBox();
			this.SoundAlert = new System.Windows.Forms.TextBox();
			this.btnRef2 = new System.Windows.Forms.Button();
			this.button3 = new System.Windows.Forms.Button();
			this.tabPopup = new System.Windows.Forms.TabPage();
			this.label12 = new System.Windows.Forms.Label();
			this.AlertLoc = new System.Windows.Forms.ComboBox();
			this.label11 = new System.Windows.Forms.Label();
			this.label10 = new System.Windows.Forms.Label();
			this.PopupLoc = new System.Windows.Forms.ComboBox();
			this.label4 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.PopupTime = new System.Windows.Forms.NumericUpDown();
			this.label3 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.PopupLineMax = new System.Windows.Forms.NumericUpDown();
			this.popupOpacity = new System.Windows.Forms.NumericUpDown();
			this.tabServer = new System.Windows.Forms.TabPage();
			this.serverList = new System.Windows.Forms.ListView();
			this.columnUrl = new System.Windows.Forms.ColumnHeader();
			this.columnTitle = new System.Windows.Forms.ColumnHeader();
			this.btnEdit = new System.Windows.Forms.Button();
			this.btnDel = new System.Windows.Forms.Button();
			this.btnAdd = new System.Windows.Forms.Button();
			this.label5 = new System.Windows.Forms.Label();
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this.label18 = new System.Windows.Forms.Label();
			this.userID = new System.Windows.Forms.TextBox();
			this.tabControl1.SuspendLayout();
			this.tabOther.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.tabColor.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.backImageBlend)).BeginInit();
			this.tabNotify.SuspendLayout();
			this.tabPopup.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.PopupTime)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.PopupLineMax)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.popupOpacity)).BeginInit();
			this.tabServer.SuspendLayout();
			this.SuspendLayout();
			// 
			// btnOK
			// 
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.Location = new System.Drawing.Point(264, 276);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(75, 20);
			this.btnOK.TabIndex = 5;
			this.btnOK.Text = "OK";
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(348, 276);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 20);
			this.btnCancel.TabIndex = 6;
			this.btnCancel.Text = "キャンセル";
			// 
			// tabControl1
			// 
			this.tabControl1.Controls.Add(this.tabOther);
			this.tabControl1.Controls.Add(this.tabColor);
			this.tabControl1.Controls.Add(this.tabNotify);
			this.tabControl1.Controls.Add(this.tabPopup);
			this.tabControl1.Controls.Add(this.tabServer);
			this.tabControl1.Location = new System.Drawing.Point(8, 8);
			this.tabControl1.Name = "tabControl1";
			this.tabControl1.SelectedIndex = 0;
			this.tabControl1.Size = new System.Drawing.Size(416, 260);
			this.tabControl1.TabIndex = 0;
			// 
			// tabOther
			// 
			this.tabOther.Controls.Add(this.groupBox1);
			this.tabOther.Controls.Add(this.MinimizedStart);
			this.tabOther.Controls.Add(this.UseTaskTray);
			this.tabOther.Location = new System.Drawing.Point(4, 21);
			this.tabOther.Name = "tabOther";
			this.tabOther.Size = new System.Drawing.Size(408, 235);
			this.tabOther.TabIndex = 3;
			this.tabOther.Text = "全般";
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.label9);
			this.groupBox1.Controls.Add(this.hotKeyWin);
			this.groupBox1.Controls.Add(this.hotKeyAlt);
			this.groupBox1.Controls.Add(this.hotKeyCtrl);
			this.groupBox1.Controls.Add(this.hotKeyShift);
			this.groupBox1.Controls.Add(this.hotKeyKey);
			this.groupBox1.Location = new System.Drawing.Point(12, 148);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(356, 72);
			this.groupBox1.TabIndex = 5;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "通知ウィンドウを表示するホットキー(&H)";
			// 
			// label9
			// 
			this.label9.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(128)));
			this.label9.Location = new System.Drawing.Point(20, 48);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(128, 16);
			this.label9.TabIndex = 5;
			this.label9.Text = "次回起動時から有効";
			// 
			// hotKeyWin
			// 
			this.hotKeyWin.Location = new System.Drawing.Point(180, 24);
			this.hotKeyWin.Name = "hotKeyWin";
			this.hotKeyWin.Size = new System.Drawing.Size(68, 16);
			this.hotKeyWin.TabIndex = 3;
			this.hotKeyWin.Text = "Windows";
			// 
			// hotKeyAlt
			// 
			this.hotKeyAlt.Location = new System.Drawing.Point(128, 24);
			this.hotKeyAlt.Name = "hotKeyAlt";
			this.hotKeyAlt.Size = new System.Drawing.Size(48, 16);
			this.hotKeyAlt.TabIndex = 2;
			this.hotKeyAlt.Text = "Alt";
			// 
			// hotKeyCtrl
			// 
			this.hotKeyCtrl.Location = new System.Drawing.Point(72, 24);
			this.hotKeyCtrl.Name = "hotKeyCtrl";
			this.hotKeyCtrl.Size = new System.Drawing.Size(48, 16);
			this.hotKeyCtrl.TabIndex = 1;
			this.hotKeyCtrl.Text = "Ctrl";
			// 
			// hotKeyShift
			// 
			this.hotKeyShift.Location = new System.Drawing.Point(20, 24);
			this.hotKeyShift.Name = "hotKeyShift";
			this.hotKeyShift.Size = new System.Drawing.Size(48, 16);
			this.hotKeyShift.TabIndex = 0;
			this.hotKeyShift.Text = "Shift";
			// 
			// hotKeyKey
			// 
			this.hotKeyKey.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.hotKeyKey.Items.AddRange(new object[] {
															"(なし)",
															"A",
															"B",
															"C",
															"D",
															"E",
															"F",
															"G",
															"H",
															"I",
															"J",
															"K",
															"L",
															"M",
															"N",
															"O",
															"P",
															"Q",
															"R",
															"S",
															"T",
															"U",
															"V",
															"W",
															"X",
															"Y",
															"Z"});
			this.hotKeyKey.Location = new System.Drawing.Point(264, 20);
			this.hotKeyKey.Name = "hotKeyKey";
			this.hotKeyKey.Size = new System.Drawing.Size(72, 20);
			this.hotKeyKey.TabIndex = 4;
			// 
			// MinimizedStart
			// 
			this.MinimizedStart.Location = new System.Drawing.Point(12, 32);
			this.MinimizedStart.Name = "MinimizedStart";
			this.MinimizedStart.Size = new System.Drawing.Size(148, 16);
			this.MinimizedStart.TabIndex = 1;
			this.MinimizedStart.Text = "最小化で起動(&M)";
			// 
			// UseTaskTray
			// 
			this.UseTaskTray.Location = new System.Drawing.Point(12, 12);
			this.UseTaskTray.Name = "UseTaskTray";
			this.UseTaskTray.Size = new System.Drawing.Size(388, 16);
			this.UseTaskTray.TabIndex = 0;
			this.UseTaskTray.Text = "通知領域にアイコンを表示する(最小化するとタスクバーから消えます)(&T)";
			// 
			// tabColor
			// 
			this.tabColor.Controls.Add(this.label17);
			this.tabColor.Controls.Add(this.backImageBlend);
			this.tabColor.Controls.Add(this.label16);
			this.tabColor.Controls.Add(this.PopupFont);
			this.tabColor.Controls.Add(this.label7);
			this.tabColor.Controls.Add(this.button2);
			this.tabColor.Controls.Add(this.backImageFileName);
			this.tabColor.Controls.Add(this.label15);
			this.tabColor.Controls.Add(this.ListFont);
			this.tabColor.Controls.Add(this.label6);
			this.tabColor.Controls.Add(this.fontSmooth);
			this.tabColor.Controls.Add(this.colorList);
			this.tabColor.Controls.Add(this.ColorChange);
			this.tabColor.Controls.Add(this.label8);
			this.tabColor.Location = new System.Drawing.Point(4, 21);
			this.tabColor.Name = "tabColor";
			this.tabColor.Size = new System.Drawing.Size(408, 235);
			this.tabColor.TabIndex = 4;
			this.tabColor.Text = "表示";
			// 
			// label17
			// 
			this.label17.Location = new System.Drawing.Point(184, 52);
			this.label17.Name = "label17";
			this.label17.Size = new System.Drawing.Size(60, 16);
			this.label17.TabIndex = 5;
			this.label17.Text = "20～255";
			// 
			// backImageBlend
			// 
			this.backImageBlend.Location = new System.Drawing.Point(124, 48);
			this.backImageBlend.Maximum = new System.Decimal(new int[] {
																		   255,
																		   0,
																		   0,
																		   0});
			this.backImageBlend.Minimum = new System.Decimal(new int[] {
																		   20,
																		   0,
																		   0,
																		   0});
			this.backImageBlend.Name = "backImageBlend";
			this.backImageBlend.Size = new System.Drawing.Size(56, 19);
			this.backImageBlend.TabIndex = 4;
			this.backImageBlend.Value = new System.Decimal(new int[] {
																		 20,
																		 0,
																		 0,
																		 0});
			// 
			// label16
			// 
			this.label16.Location = new System.Drawing.Point(12, 52);
			this.label16.Name = "label16";
			this.label16.Size = new System.Drawing.Size(100, 16);
			this.label16.TabIndex = 3;
			this.label16.Text = "壁紙の透過率(&E)";
			// 
			// PopupFont
			// 
			this.PopupFont.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.PopupFont.Location = new System.Drawing.Point(124, 92);
			this.PopupFont.Name = "PopupFont";
			this.PopupFont.Size = new System.Drawing.Size(272, 20);
			this.PopupFont.TabIndex = 9;
			this.PopupFont.Click += new System.EventHandler(this.FontButton_Click);
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(12, 96);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(100, 16);
			this.label7.TabIndex = 8;
			this.label7.Text = "表示フォント(&F)";
			// 
			// button2
			// 
			this.button2.Location = new System.Drawing.Point(372, 28);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(24, 20);
			this.button2.TabIndex = 2;
			this.button2.Text = "...";
			this.button2.Click += new System.EventHandler(this.button2_Click);
			// 
			// backImageFileName
			// 
			this.backImageFileName.Location = new System.Drawing.Point(12, 28);
			this.backImageFileName.Name = "backImageFileName";
			this.backImageFileName.Size = new System.Drawing.Size(356, 19);
			this.backImageFileName.TabIndex = 1;
			this.backImageFileName.Text = "backImageFileName";
			// 
			// label15
			// 
			this.label15.Location = new System.Drawing.Point(12, 12);
			this.label15.Name = "label15";
			this.label15.Size = new System.Drawing.Size(284, 16);
			this.label15.TabIndex = 0;
			this.label15.Text = "壁紙(&B) 壁紙を使わない場合は空白にしてください。";
			// 
			// ListFont
			// 
			this.ListFont.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.ListFont.Location = new System.Drawing.Point(124, 68);
			this.ListFont.Name = "ListFont";
			this.ListFont.Size = new System.Drawing.Size(272, 20);
			this.ListFont.TabIndex = 7;
			this.ListFont.Click += new System.EventHandler(this.FontButton_Click);
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(12, 72);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(104, 16);
			this.label6.TabIndex = 6;
			this.label6.Text = "メインフォント(&L)";
			// 
			// fontSmooth
			// 
			this.fontSmooth.Location = new System.Drawing.Point(12, 116);
			this.fontSmooth.Name = "fontSmooth";
			this.fontSmooth.Size = new System.Drawing.Size(372, 16);
			this.fontSmooth.TabIndex = 10;
			this.fontSmooth.Text = "文字を綺麗にする(&A) (小さい文字も読みやすくなるが重い)";
			// 
			// colorList
			// 
			this.colorList.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
			this.colorList.Location = new System.Drawing.Point(12, 156);
			this.colorList.Name = "colorList";
			this.colorList.Size = new System.Drawing.Size(304, 69);
			this.colorList.TabIndex = 12;
			this.colorList.DoubleClick += new System.EventHandler(this.ColorChange_Click);
			this.colorList.DrawItem += new System.Windows.Forms.DrawItemEventHandler( this.colorList_DrawItem );
			this.colorList.SelectedIndexChanged += new System.EventHandler( this.colorList_SelectedIndexChanged );
			// 
			// ColorChange
			// 
			this.ColorChange.Location = new System.Drawing.Point(324, 156);
			this.ColorChange.Name = "ColorChange";
			this.ColorChange.TabIndex = 13;
			this.ColorChange.Text = "変更(&R)...";
			this.ColorChange.Click += new System.EventHandler(this.ColorChange_Click);
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(12, 140);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(124, 16);
			this.label8.TabIndex = 11;
			this.label8.Text = "色(&C)";
			// 
			// tabNotify
			// 
			this.tabNotify.Controls.Add(this.label14);
			this.tabNotify.Controls.Add(this.label13);
			this.tabNotify.Controls.Add(this.button1);
			this.tabNotify.Controls.Add(this.btnRef);
			this.tabNotify.Controls.Add(this.SoundNotify);
			this.tabNotify.Controls.Add(this.ShowPopup);
			this.tabNotify.Controls.Add(this.PreNotify);
			this.tabNotify.Controls.Add(this.PlaySound);
			this.tabNotify.Controls.Add(this.SoundAlert);
			this.tabNotify.Controls.Add(this.btnRef2);
			this.tabNotify.Controls.Add(this.button3);
			this.tabNotify.Location = new System.Drawing.Point(4, 21);
			this.tabNotify.Name = "tabNotify";
			this.tabNotify.Size = new System.Drawing.Size(408, 235);
			this.tabNotify.TabIndex = 1;
			this.tabNotify.Text = "通知";
			// 
			// label14
			// 
			this.label14.Location = new System.Drawing.Point(28, 116);
			this.label14.Name = "label14";
			this.label14.Size = new System.Drawing.Size(232, 12);
			this.label14.TabIndex = 7;
			this.label14.Text = "イベント通知音(伝言板、評価、更新の素)";
			// 
			// label13
			// 
			this.label13.Location = new System.Drawing.Point(28, 72);
			this.label13.Name = "label13";
			this.label13.Size = new System.Drawing.Size(100, 12);
			this.label13.TabIndex = 3;
			this.label13.Text = "番組開始音";
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(320, 88);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(48, 23);
			this.button1.TabIndex = 6;
			this.button1.Text = "再生";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// btnRef
			// 
			this.btnRef.Location = new System.Drawing.Point(292, 88);
			this.btnRef.Name = "btnRef";
			this.btnRef.Size = new System.Drawing.Size(24, 23);
			this.btnRef.TabIndex = 5;
			this.btnRef.Text = "...";
			this.btnRef.Click += new System.EventHandler(this.btnRef_Click);
			// 
			// SoundNotify
			// 
			this.SoundNotify.Location = new System.Drawing.Point(28, 88);
			this.SoundNotify.Name = "SoundNotify";
			this.SoundNotify.Size = new System.Drawing.Size(256, 19);
			this.SoundNotify.TabIndex = 4;
			this.SoundNotify.Text = "textBox1";
			// 
			// ShowPopup
			// 
			this.ShowPopup.Location = new System.Drawing.Point(12, 32);
			this.ShowPopup.Name = "ShowPopup";
			this.ShowPopup.Size = new System.Drawing.Size(176, 16);
			this.ShowPopup.TabIndex = 1;
			this.ShowPopup.Text = "通知ウィンドウを表示する(&P)";
			// 
			// PreNotify
			// 
			this.PreNotify.Location = new System.Drawing.Point(12, 12);
			this.PreNotify.Name = "PreNotify";
			this.PreNotify.Size = new System.Drawing.Size(144, 16);
			this.PreNotify.TabIndex = 0;
			this.PreNotify.Text = "5分前にも通知する(&N)";
			this.toolTip1.SetToolTip(this.PreNotify, "イベントの発生時間の5分前にも通知します");
			// 
			// PlaySound
			// 
			this.PlaySound.Location = new System.Drawing.Point(12, 52);
			this.PlaySound.Name = "PlaySound";
			this.PlaySound.Size = new System.Drawing.Size(160, 16);
			this.PlaySound.TabIndex = 2;
			this.PlaySound.Text = "サウンドを再生する(&S)";
			// 
			// SoundAlert
			// 
			this.SoundAlert.Location = new System.Drawing.Point(28, 136);
			this.SoundAlert.Name = "SoundAlert";
			this.SoundAlert.Size = new System.Drawing.Size(256, 19);
			this.SoundAlert.TabIndex = 8;
			this.SoundAlert.Text = "textBox1";
			// 
			// btnRef2
			// 
			this.btnRef2.Location = new System.Drawing.Point(292, 132);
			this.btnRef2.Name = "btnRef2";
			this.btnRef2.Size = new System.Drawing.Size(24, 23);
			this.btnRef2.TabIndex = 9;
			this.btnRef2.Text = "...";
			this.btnRef2.Click += new System.EventHandler(this.btnRef_Click);
			// 
			// button3
			// 
			this.button3.Location = new System.Drawing.Point(320, 132);
			this.button3.Name = "button3";
			this.button3.Size = new System.Drawing.Size(48, 23);
			this.button3.TabIndex = 10;
			this.button3.Text = "再生";
			this.button3.Click += new System.EventHandler(this.button1_Click);
			// 
			// tabPopup
			// 
			this.tabPopup.Controls.Add(this.label12);
			this.tabPopup.Controls.Add(this.AlertLoc);
			this.tabPopup.Controls.Add(this.label11);
			this.tabPopup.Controls.Add(this.label10);
			this.tabPopup.Controls.Add(this.PopupLoc);
			this.tabPopup.Controls.Add(this.label4);
			this.tabPopup.Controls.Add(this.label2);
			this.tabPopup.Controls.Add(this.PopupTime);
			this.tabPopup.Controls.Add(this.label3);
			this.tabPopup.Controls.Add(this.label1);
			this.tabPopup.Controls.Add(this.PopupLineMax);
			this.tabPopup.Controls.Add(this.popupOpacity);
			this.tabPopup.Location = new System.Drawing.Point(4, 21);
			this.tabPopup.Name = "tabPopup";
			this.tabPopup.Size = new System.Drawing.Size(408, 235);
			this.tabPopup.TabIndex = 0;
			this.tabPopup.Text = "通知ウィンドウ";
			// 
			// label12
			// 
			this.label12.Location = new System.Drawing.Point(8, 60);
			this.label12.Name = "label12";
			this.label12.Size = new System.Drawing.Size(112, 20);
			this.label12.TabIndex = 5;
			this.label12.Text = "アラート表示位置(&L)";
			// 
			// AlertLoc
			// 
			this.AlertLoc.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.AlertLoc.Location = new System.Drawing.Point(124, 56);
			this.AlertLoc.Name = "AlertLoc";
			this.AlertLoc.Size = new System.Drawing.Size(121, 20);
			this.AlertLoc.TabIndex = 6;
			this.toolTip1.SetToolTip(this.AlertLoc, "通知ウィンドウの表示位置");
			// 
			// label11
			// 
			this.label11.Location = new System.Drawing.Point(176, 132);
			this.label11.Name = "label11";
			this.label11.Size = new System.Drawing.Size(176, 16);
			this.label11.TabIndex = 13;
			this.label11.Text = "% (100%で完全に透明になる)";
			// 
			// label10
			// 
			this.label10.Location = new System.Drawing.Point(8, 132);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(100, 16);
			this.label10.TabIndex = 11;
			this.label10.Text = "透明度(&O)";
			// 
			// PopupLoc
			// 
			this.PopupLoc.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.PopupLoc.Location = new System.Drawing.Point(124, 32);
			this.PopupLoc.Name = "PopupLoc";
			this.PopupLoc.Size = new System.Drawing.Size(121, 20);
			this.PopupLoc.TabIndex = 4;
			this.toolTip1.SetToolTip(this.PopupLoc, "通知ウィンドウの表示位置");
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(8, 84);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(100, 16);
			this.label4.TabIndex = 7;
			this.label4.Text = "表示数(最大)(&M)";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(176, 12);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(24, 12);
			this.label2.TabIndex = 2;
			this.label2.Text = "秒";
			// 
			// PopupTime
			// 
			this.PopupTime.Location = new System.Drawing.Point(124, 8);
			this.PopupTime.Name = "PopupTime";
			this.PopupTime.Size = new System.Drawing.Size(48, 19);
			this.PopupTime.TabIndex = 1;
			this.PopupTime.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.toolTip1.SetToolTip(this.PopupTime, "ここで設定した時間が経過すると自動的に通知ウィンドウが消えます");
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(8, 12);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(100, 16);
			this.label3.TabIndex = 0;
			this.label3.Text = "表示時間(&T)";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 36);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(100, 20);
			this.label1.TabIndex = 3;
			this.label1.Text = "通知表示位置(&L)";
			// 
			// PopupLineMax
			// 
			this.PopupLineMax.Location = new System.Drawing.Point(124, 80);
			this.PopupLineMax.Name = "PopupLineMax";
			this.PopupLineMax.Size = new System.Drawing.Size(48, 19);
			this.PopupLineMax.TabIndex = 8;
			this.PopupLineMax.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.toolTip1.SetToolTip(this.PopupLineMax, "通知ウィンドウが大きくなりすぎないように大きさを制限する値");
			// 
			// popupOpacity
			// 
			this.popupOpacity.Location = new System.Drawing.Point(124, 128);
			this.popupOpacity.Maximum = new System.Decimal(new int[] {
																	 99,
																	 0,
																	 0,
																	 0});
			this.popupOpacity.Name = "popupOpacity";
			this.popupOpacity.Size = new System.Drawing.Size(48, 19);
			this.popupOpacity.TabIndex = 12;
			this.popupOpacity.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.toolTip1.SetToolTip(this.popupOpacity, "通知ウィンドウが大きくなりすぎないように大きさを制限する値");
			// 
			// tabServer
			// 
			this.tabServer.Controls.Add(this.userID);
			this.tabServer.Controls.Add(this.label18);
			this.tabServer.Controls.Add(this.serverList);
			this.tabServer.Controls.Add(this.btnEdit);
			this.tabServer.Controls.Add(this.btnDel);
			this.tabServer.Controls.Add(this.btnAdd);
			this.tabServer.Controls.Add(this.label5);
			this.tabServer.Location = new System.Drawing.Point(4, 21);
			this.tabServer.Name = "tabServer";
			this.tabServer.Size = new System.Drawing.Size(408, 235);
			this.tabServer.TabIndex = 2;
			this.tabServer.Text = "サーバー";
			// 
			// serverList
			// 
			this.serverList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						 this.columnUrl,
																						 this.columnTitle});
			this.serverList.Location = new System.Drawing.Point(8, 64);
			this.serverList.Name = "serverList";
			this.serverList.Size = new System.Drawing.Size(360, 140);
			this.serverList.TabIndex = 1;
			this.serverList.View = System.Windows.Forms.View.Details;
			this.serverList.Visible = false;
			// 
			// columnUrl
			// 
			this.columnUrl.Text = "URL";
			this.columnUrl.Width = 250;
			// 
			// columnTitle
			// 
			this.columnTitle.Text = "タイトル";
			this.columnTitle.Width = 90;
			// 
			// btnEdit
			// 
			this.btnEdit.Location = new System.Drawing.Point(224, 208);
			this.btnEdit.Name = "btnEdit";
			this.btnEdit.Size = new System.Drawing.Size(68, 20);
			this.btnEdit.TabIndex = 3;
			this.btnEdit.Text = "編集(&E)...";
			this.btnEdit.Visible = false;
			this.btnEdit.Click += new System.EventHandler(this.btnEdit_Click);
			// 
			// btnDel
			// 
			this.btnDel.Location = new System.Drawing.Point(296, 208);
			this.btnDel.Name = "btnDel";
			this.btnDel.Size = new System.Drawing.Size(68, 20);
			this.btnDel.TabIndex = 4;
			this.btnDel.Text = "削除(&D)...";
			this.btnDel.Visible = false;
			this.btnDel.Click += new System.EventHandler(this.btnDel_Click);
			// 
			// btnAdd
			// 
			this.btnAdd.Location = new System.Drawing.Point(152, 208);
			this.btnAdd.Name = "btnAdd";
			this.btnAdd.Size = new System.Drawing.Size(68, 20);
			this.btnAdd.TabIndex = 2;
			this.btnAdd.Text = "追加(&A)...";
			this.btnAdd.Visible = false;
			this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(8, 48);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(188, 12);
			this.label5.TabIndex = 0;
			this.label5.Text = "サーバー一覧(&L)";
			this.label5.Visible = false;
			// 
			// label18
			// 
			this.label18.Location = new System.Drawing.Point(16, 16);
			this.label18.Name = "label18";
			this.label18.Size = new System.Drawing.Size(56, 23);
			this.label18.TabIndex = 5;
			this.label18.Text = "ユーザID:";
			// 
			// userID
			// 
			this.userID.Location = new System.Drawing.Point(80, 12);
			this.userID.Name = "userID";
			this.userID.Size = new System.Drawing.Size(128, 19);
			this.userID.TabIndex = 6;
			this.userID.Text = "";
			// 
			// ConfigForm
			// 
			this.AcceptButton = this.btnOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(434, 305);
			this.Controls.Add(this.tabControl1);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOK);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ConfigForm";
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "オプション";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.ConfigForm_Closing);
			this.Load += new System.EventHandler(this.ConfigForm_Load);
			this.tabControl1.ResumeLayout(false);
			this.tabOther.ResumeLayout(false);
			this.groupBox1.ResumeLayout(false);
			this.tabColor.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.backImageBlend)).EndInit();
			this.tabNotify.ResumeLayout(false);
			this.tabPopup.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.PopupTime)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.PopupLineMax)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.popupOpacity)).EndInit();
			this.tabServer.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The button's own Font holds the chosen font, and the caption describes it. For example,
		/// a 9pt regular font gives " MS UI Gothic, 9pt, Regular "; fractional sizes are rounded by
		/// Convert.ToInt32.
		/// </summary>
		private void UpdateFontButtonText(Button btn)
		{
			btn.Text = String.Format(" {0}, {1}pt, {2} ", btn.Font.Name, Convert.ToInt32(btn.Font.SizeInPoints), btn.Font.Style);
		}
		/// <summary>
		/// GetLocation and SelectLocation match by text, not index, so this order only affects
		/// display. These exact strings must stay in step with both switches.
		/// </summary>
		private void InitLocationSelector(ComboBox cb)
		{
			cb.Items.Add("左上");
			cb.Items.Add("右上");
			cb.Items.Add("左下");
			cb.Items.Add("右下");
			cb.Items.Add("中央");
		}

		/// <summary>
		/// Owner must be a MainForm, or the cast throws, so the dialog has to be shown with that
		/// owner.
		/// </summary>
		private void ConfigForm_Load(object sender, EventArgs e)
		{
			tabControl1.TabPages[0].Select();

			InitLocationSelector(PopupLoc);
			InitLocationSelector(AlertLoc);

			MainForm owner = (MainForm)this.Owner;
			PreNotify.Checked = owner.Settings.PreNotify;
			ShowPopup.Checked = owner.Settings.ShowPopup;
			PlaySound.Checked = owner.Settings.PlaySound;
			SoundNotify.Text = owner.Settings.SoundNotify;
			SoundAlert.Text = owner.Settings.SoundAlert;
			backImageFileName.Text = owner.Settings.BackImage;
			backImageBlend.Value = owner.Settings.BackImageBlend;
			PopupTime.Value = owner.Settings.PopupTime;
			PopupLineMax.Value = owner.Settings.PopupLineMax;
			MinimizedStart.Checked = owner.Settings.MinimizedStart;
			UseTaskTray.Checked = owner.Settings.UseTaskTray;
			ListFont.Font = owner.Settings.ListFont;
			UpdateFontButtonText(ListFont);
			PopupFont.Font = owner.Settings.PopupFont;
			UpdateFontButtonText(PopupFont);
			popupOpacity.Value = owner.Settings.PopupOpacity;
			fontSmooth.Checked = owner.Settings.FontSmooth;
			// Each modifier box reads its own bit of the stored mask; for example, a mask of
			// Alt|Control checks those two and clears Shift and Windows.
			hotKeyAlt.Checked = (owner.Settings.PopupHotKeyMod & (int)HotKeyModifers.Alt) != 0;
			hotKeyShift.Checked = (owner.Settings.PopupHotKeyMod & (int)HotKeyModifers.Shift) != 0;
			hotKeyCtrl.Checked = (owner.Settings.PopupHotKeyMod & (int)HotKeyModifers.Control) != 0;
			hotKeyWin.Checked = (owner.Settings.PopupHotKeyMod & (int)HotKeyModifers.Windows) != 0;
			// The stored key code is cast to a char and matched against the item text, so 65
			// selects "A". An empty result falls back to the first entry.
			hotKeyKey.Text = ((char)owner.Settings.PopupHotKey).ToString();
			if (hotKeyKey.Text == "")
				hotKeyKey.SelectedIndex = 0;

			// Holds the previous category, so a header is added only when the category changes.
			// Fields that share a category must come out of GetFields next to each other to share
			// one header.
			string cat = "";
			foreach (System.Reflection.FieldInfo fi in owner.Settings.Colors.GetType().GetFields(
				System.Reflection.BindingFlags.Public|
				System.Reflection.BindingFlags.Instance|
				System.Reflection.BindingFlags.DeclaredOnly
				))
			{
				ColorSetting cs = (ColorSetting)fi.GetValue(owner.Settings.Colors);
				// Splits at the first space into a category and a caption; for example, "List
				// Background" gives "List" and "Background". Every Caption needs a space, since
				// items[1] is read below.
				string[] items = cs.Caption.Split(new char[] { ' ' }, 2);
				if (items[0] != cat)
				{
					colorList.Items.Add("▼" + items[0]);
					cat = items[0];
				}
				// The edit works on this copy. Src keeps the original so the change is applied
				// only when the dialog commits.
				ColorSetting2 cs2 = new ColorSetting2();
				cs2.Value = cs.Value;
				cs2.Caption = items[1];
				cs2.Src = cs;
				colorList.Items.Add(cs2);
			}

			// Locked on the same list object that Closing locks while rebuilding it.
			lock (owner.Settings.Servers)
			{
				foreach (ServerInfo si in owner.Settings.Servers)
				{
					// The URL is the first column; a title subitem is added only when one exists.
					System.Windows.Forms.ListViewItem lvi = serverList.Items.Add(si.Url);
					if (si.Title != null)
						lvi.SubItems.Add(si.Title);
				}
			}
			// A width of -1 sizes each column to its longest item.
			serverList.Columns[0].Width = -1;
			serverList.Columns[1].Width = -1;

			userID.Text = owner.Settings.UserID;

			// Runs after InitLocationSelector; setting the text of a drop-down list only selects
			// an existing item.
			SelectLocation(PopupLoc, owner.Settings.PopupLoc);
			SelectLocation(AlertLoc, owner.Settings.AlertLoc);
		}

		/// <summary>
		/// An enum value not listed here leaves the combo box text unchanged.
		/// </summary>
		private void SelectLocation(ComboBox cb, PopupLocation loc)
		{
			switch (loc)
			{
				case PopupLocation.LeftUp: cb.Text = "左上"; break;
				case PopupLocation.RightUp: cb.Text = "右上"; break;
				case PopupLocation.LeftDown: cb.Text = "左下"; break;
				case PopupLocation.RightDown: cb.Text = "右下"; break;
				case PopupLocation.Center: cb.Text = "中央"; break;
			}
		}
		/// <summary>
		/// Any unmatched text, such as an empty one with nothing selected, maps to RightDown.
		/// </summary>
		private PopupLocation GetLocation(ComboBox cb)
		{
			switch (cb.Text)
			{
				case "左上": return PopupLocation.LeftUp;
				case "右上": return PopupLocation.RightUp;
				case "左下": return PopupLocation.LeftDown;
				case "右下": return PopupLocation.RightDown;
				case "中央": return PopupLocation.Center;
			}
			return PopupLocation.RightDown;
		}

		/// <summary>
		/// Any result other than Cancel commits every control back to Settings; Cancel leaves
		/// Settings untouched.
		/// </summary>
		private void ConfigForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (this.DialogResult != DialogResult.Cancel)
			{
				MainForm owner = (MainForm)this.Owner;
				owner.Settings.PreNotify = this.PreNotify.Checked;
				owner.Settings.ShowPopup = this.ShowPopup.Checked;
				owner.Settings.PlaySound = this.PlaySound.Checked;
				owner.Settings.SoundNotify = this.SoundNotify.Text;
				owner.Settings.SoundAlert = SoundAlert.Text;
				owner.Settings.BackImage = this.backImageFileName.Text;
				owner.Settings.BackImageBlend = (int)this.backImageBlend.Value;
				owner.Settings.PopupTime = Convert.ToInt32(this.PopupTime.Value);
				owner.Settings.PopupLineMax = Convert.ToInt32(this.PopupLineMax.Value);
				owner.Settings.MinimizedStart = this.MinimizedStart.Checked;
				owner.Settings.UseTaskTray = this.UseTaskTray.Checked;
				owner.Settings.FontSmooth = this.fontSmooth.Checked;
				owner.Settings.ListFont = ListFont.Font;
				owner.Settings.PopupFont = PopupFont.Font;
				// Builds the mask from the four boxes; for example, Shift and Ctrl checked give
				// Shift|Control.
				owner.Settings.PopupHotKeyMod =
					(hotKeyAlt.Checked ? (int)HotKeyModifers.Alt : 0) |
					(hotKeyShift.Checked ? (int)HotKeyModifers.Shift : 0) |
					(hotKeyCtrl.Checked ? (int)HotKeyModifers.Control : 0) |
					(hotKeyWin.Checked ? (int)HotKeyModifers.Windows : 0);
				try
				{
					// Stores the code of the first character of the selected text, and 0 for the
					// first entry "(なし)". If there is no character to read, the catch stores 0.
					owner.Settings.PopupHotKey = hotKeyKey.SelectedIndex == 0 ? 0 : Convert.ToInt32(hotKeyKey.Text[0]);
				}
				catch
				{
					owner.Settings.PopupHotKey = 0;
				}
				owner.Settings.PopupOpacity = Convert.ToInt32(this.popupOpacity.Value);
				// Header strings are skipped. Each ColorSetting2 copies its edited value back into
				// the original ColorSetting.
				foreach (object obj in colorList.Items)
				{
					if (obj is ColorSetting2)
					{
						ColorSetting2 cs = obj as ColorSetting2;
						cs.Src.Value = cs.Value;
					}
				}
				owner.Settings.PopupLoc = GetLocation(PopupLoc);
				owner.Settings.AlertLoc = GetLocation(AlertLoc);

				// The new list is built before Clear, so the loop can still find each URL in the
				// old list. Page is carried over for URLs that already existed. New URLs get a
				// fresh ServerInfo, and duplicates are kept as they are.
				// The server list is locked as in the load step, so other threads never see it
				// half rebuilt.
				lock (owner.Settings.Servers)
				{
					System.Collections.ArrayList servers = new System.Collections.ArrayList();
					foreach (System.Windows.Forms.ListViewItem lvi in serverList.Items)
					{
						ServerInfo si = new ServerInfo();
						// Trimmed before comparison, so surrounding spaces neither stop an
						// existing URL from matching nor get stored.
						si.Url = lvi.Text.Trim();
						foreach (ServerInfo s in owner.Settings.Servers)
						{
							if (si.Url == s.Url)
							{
								//既存のアドレスはそのまま
								si.Page = s.Page;
								break;
							}
						}
						servers.Add(si);
					}
					owner.Settings.Servers.Clear();
					foreach (ServerInfo si in servers)
					{
						owner.Settings.Servers.Add(si);
					}
				}

				owner.Settings.UserID = userID.Text;
			}
		}

		/// <summary>
		/// Shared by btnRef and btnRef2; the sender decides which text box receives the chosen
		/// path. The dialog starts in the media folder under SystemRoot.
		/// </summary>
		private void btnRef_Click(object sender, System.EventArgs e)
		{
			OpenFileDialog ofd = new OpenFileDialog();
			ofd.Title = "サウンドファイル選択";
			ofd.Multiselect = false;
			ofd.InitialDirectory = Environment.GetEnvironmentVariable("SystemRoot") + @"\media";
			ofd.Filter = "サウンドファイル(*.wav)|*.wav";

			if (ofd.ShowDialog() == DialogResult.OK)
			{
				if (sender == btnRef)
					SoundNotify.Text = ofd.FileName;
				else
					SoundAlert.Text = ofd.FileName;
			}
		}

		/// <summary>
		/// Shared by button1 and button3. It plays the path currently typed in the matching box,
		/// not the saved setting.
		/// </summary>
		private void button1_Click(object sender, System.EventArgs e)
		{
			if (sender == button1)
				PeldeNo.Syoboi.PlaySound(SoundNotify.Text, false);
			else
				PeldeNo.Syoboi.PlaySound(SoundAlert.Text, false);
		}

		/// <summary>
		/// Shared by ListFont and PopupFont. The chosen font is stored on the clicked button
		/// itself, which Closing reads back.
		/// </summary>
		private void FontButton_Click(object sender, System.EventArgs e)
		{
			FontDialog fd = new FontDialog();
			fd.Font = ((Button)sender).Font;
			if (fd.ShowDialog() == DialogResult.OK)
			{
				((Button)sender).Font = fd.Font;
				this.UpdateFontButtonText((Button)sender);
			}
		}
		/// <summary>
		/// Packs red into the low byte and blue into the third; for example, R=1, G=2, B=3 gives
		/// 0x030201.
		/// </summary>
		private int ColorToInt(System.Drawing.Color c)
		{
			return (c.B << 16) | (c.G << 8) | c.R;
		}
		private ColorDialog CreateColorDialog()
		{
			ColorDialog cd = new ColorDialog();
			cd.AllowFullOpen = true;
			cd.AnyColor = true;
			return cd;
		}

		/// <summary>
		/// Returns early when the selection is not a ColorSetting, such as a header string or no
		/// selection. The dialog starts at the current value, and Refresh repaints so the swatch
		/// shows the change.
		/// </summary>
		private void ColorChange_Click(object sender, System.EventArgs e)
		{
			if (!(colorList.SelectedItem is ColorSetting))
				return;
			ColorSetting cs = (ColorSetting)colorList.SelectedItem;
			ColorDialog cd = CreateColorDialog();
			cd.Color = cs.Value;
			if (cd.ShowDialog() == DialogResult.OK)
			{
				cs.Value = cd.Color;
			}
			colorList.Refresh();
		}

		/// <summary>
		/// A new entry carries only a URL in the first column. The dialog is disposed whether or
		/// not it was accepted.
		/// </summary>
		private void btnAdd_Click(object sender, System.EventArgs e)
		{
			EditServerDialog dlg = new EditServerDialog();
			dlg.Text = "新しいURLの追加";
			dlg.txtUrl.Text = "";
			if (dlg.ShowDialog() == DialogResult.OK)
			{
				serverList.Items.Add(dlg.txtUrl.Text);
			}
			dlg.Dispose();
		}

		/// <summary>
		/// Works on the focused item, which can differ from the selected one.
		/// </summary>
		private void btnEdit_Click(object sender, System.EventArgs e)
		{
			if (serverList.FocusedItem == null)
				return;

			EditServerDialog dlg = new EditServerDialog();
			dlg.Text = "URLの編集";
			dlg.txtUrl.Text = serverList.FocusedItem.Text;
			if (dlg.ShowDialog() == DialogResult.OK)
			{
				serverList.FocusedItem.Text = dlg.txtUrl.Text;
			}
			dlg.Dispose();
		}

		private void btnDel_Click(object sender, System.EventArgs e)
		{
			if (serverList.FocusedItem == null)
				return;

			// Only Yes removes the item; No and Cancel both keep it.
			DialogResult ret = MessageBox.Show(serverList.FocusedItem.Text + "\r\nを削除しますか？", "削除確認", MessageBoxButtons.YesNoCancel);
			if (ret == DialogResult.Yes)
			{
				serverList.FocusedItem.Remove();
			}
		}

		/// <summary>
		/// Header strings are drawn as plain text. Any other entry is drawn as its caption plus a
		/// swatch of its colour.
		/// </summary>
		private void colorList_DrawItem(object sender, System.Windows.Forms.DrawItemEventArgs e)
		{
			object item = colorList.Items[e.Index];
			System.Drawing.Brush tb = new System.Drawing.SolidBrush(e.ForeColor);
			RectangleF rc = e.Bounds;
			e.DrawBackground();
			if (item is string)
			{
				e.Graphics.DrawString(item as string, e.Font, tb, rc);
				tb.Dispose();
				return;
			}
			ColorSetting cs = (ColorSetting)colorList.Items[e.Index];
			e.Graphics.DrawString(cs.Caption, e.Font, tb, rc);
			tb.Dispose();
			System.Drawing.Brush swatch = new System.Drawing.SolidBrush(cs.Value);
			// The swatch is inset one pixel inside the right end of the row; for example, Right
			// 304 and Height 13 give x 257, width 46 and height 11.
			e.Graphics.FillRectangle(swatch, new RectangleF(e.Bounds.Right - boxWidth + 1, e.Bounds.Top + 1, boxWidth - 2, e.Bounds.Height - 2));
			swatch.Dispose();
		}

		/// <summary>
		/// Change is enabled only for colour entries, not headers, matching the check in
		/// ColorChange_Click.
		/// </summary>
		private void colorList_SelectedIndexChanged( object sender, System.EventArgs e )
		{
			ColorChange.Enabled = ( colorList.SelectedItem is ColorSetting );
		}

		/// <summary>
		/// The chosen path replaces the text box; cancelling leaves it unchanged, and an empty box
		/// means no background image.
		/// </summary>
		private void button2_Click( object sender, System.EventArgs e )
		{
			OpenFileDialog ofd = new OpenFileDialog();
			ofd.Title = "壁紙ファイル選択";
			ofd.Multiselect = false;
			ofd.Filter = "画像ファイル(bmp/png/jpg)|*.bmp;*.png;*.jpg;*.gif";

			if ( ofd.ShowDialog() == DialogResult.OK )
			{
				backImageFileName.Text = ofd.FileName;
			}
		}
	}
}
