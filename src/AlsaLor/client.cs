/*
 * Shared types for a desktop client plus a static helper class. The types include callback
 * delegates, popup placement and data-kind enums, labelled color settings for a graph and popups,
 * a settings struct, an alert record, an About dialog and the hot-key modifier bits. The helper
 * class, Syoboi, plays WAV sounds through winmm and fetches web pages with optional
 * If-Modified-Since. It also writes and reads fonts, colors, points and sizes as XML elements, and
 * pushes a 32-bit ARGB bitmap onto a layered window. The XML writer and the readers share no
 * state; they only have to agree on element and attribute names.
 */
using Microsoft.Win32;
using System;
using System.Xml;
using System.IO;
using System.Drawing;
using System.Drawing.Text;
using System.Collections;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using PeldeNo;

namespace AlsaLor
{
	public delegate void NotifyUpdateProgsCallback();

	public delegate void NotifyMessageCallback( string text );

	public delegate void ThreadEndCallback();

	public delegate void AlertMessageHandler(AlertMessage msg);

	public delegate void AlertClientStateChanged(bool state);

	/// <summary>
	/// None sits at -1 so that it stays distinct from the zero-based values Update (0) and Playing
	/// (1).
	/// </summary>
	public enum ProgItemStateImage
	{
		None = -1,
		Update = 0,
		Playing = 1,
	}

	public enum PopupLocation
	{
		LeftUp,
		RightUp,
		LeftDown,
		RightDown,
		Center,
	}

	public enum PopupDataType
	{
		Program,
		Alert,
	}

	/// <summary>
	/// Pairs a color with a display label. The parameterless constructor leaves Value as the empty
	/// Color and Caption null.
	/// </summary>
	public class ColorSetting
	{
		public Color Value;
		public string Caption;

		public ColorSetting()
		{
		}

		public ColorSetting(Color initValue, string initCaption)
		{
			Value = initValue;
			Caption = initCaption;
		}
	}

	/// <summary>
	/// Adds a reference to another ColorSetting in Src; the shown code never assigns it.
	/// </summary>
	public class ColorSetting2 : ColorSetting
	{
		public ColorSetting Src;

		public ColorSetting2()
		{
		}
	}

	public class BrowserMenuItem : MenuItem
	{
		public string Url;

		public BrowserMenuItem()
		{
		}
	}

	/// <summary>
	/// The constructor gives every field a value, so no ColorSetting here is null after
	/// construction. PopupColor and PopupBkColor follow the system WindowText and Info colors; all
	/// the other defaults are fixed RGB values.
	/// </summary>
	public class ColorSettings
	{
		public ColorSetting GraphBackColor;
		public ColorSetting GraphBoxColor;
		public ColorSetting GraphBoxTextColor;
		public ColorSetting GraphBoxFrameColor;
		public ColorSetting GraphPlayFrameColor;

		public ColorSetting GraphTimeBackColor;
		public ColorSetting GraphTimeTextColor;
		public ColorSetting GraphTimeFrameColor;

		public ColorSetting PopupColor;
		public ColorSetting PopupNowColor;
		public ColorSetting PopupNearColor;
		public ColorSetting PopupBkColor;

		public ColorSettings()
		{
			Color WindowTextColor = Color.FromKnownColor(KnownColor.WindowText);
			Color InfoColor = Color.FromKnownColor(KnownColor.Info);

			GraphBackColor = new ColorSetting(Color.FromArgb(255, 255, 255), "グラフ 背景色");
			GraphBoxTextColor = new ColorSetting(Color.FromArgb(0, 0, 0), "グラフ 番組の文字色");
			GraphBoxColor = new ColorSetting(Color.FromArgb(255, 255, 160), "グラフ 番組の背景色");
			GraphBoxFrameColor = new ColorSetting(Color.FromArgb(112, 112, 112), "グラフ 番組の枠の色");
			GraphPlayFrameColor = new ColorSetting(Color.FromArgb(255, 0, 0), "グラフ 放送中の枠の色");
			GraphTimeFrameColor = new ColorSetting(Color.FromArgb(128, 128, 128), "グラフ 時間軸の枠の色");
			GraphTimeTextColor = new ColorSetting(Color.FromArgb(0, 0, 0), "グラフ 時間軸の文字色");
			GraphTimeBackColor = new ColorSetting(Color.FromArgb(255, 255, 255), "グラフ 時間軸の背景色");

			PopupColor = new ColorSetting(WindowTextColor, "ポップアップ 文字色");
			PopupNowColor = new ColorSetting(Color.FromArgb(255, 0, 0), "ポップアップ 文字色(放送中)");
			// FromArgb with three components sets alpha to 255, so this is opaque pure blue.
			PopupNearColor = new ColorSetting(Color.FromArgb(00, 00, 255), "ポップアップ 文字色(15分以内)");
			PopupBkColor = new ColorSetting(InfoColor, "ポップアップ 背景色");
		}
	}

	/// <summary>
	/// Because this is a struct, assigning it copies the value fields, but the copy shares the same
	/// Servers list, Colors object and Font instances with the original.
	/// </summary>
	public struct SettingsData
	{
		// 事前通知
		public bool PreNotify;
		public int PreNotifyMinutes;

		// ポップアップ通知
		public bool ShowPopup;
		public int PopupTime;
		public PopupLocation PopupLoc;
		public PopupLocation AlertLoc;
		public int PopupLineMax;
		public bool PlaySound;
		public string SoundNotify;
		public string SoundAlert;
		public string BackImage;

		// 一般
		public bool MinimizedStart;
		public bool UseTaskTray;
		public System.Drawing.Point WindowPos;
		public System.Drawing.Size WindowSize;
		public Font ListFont;
		public Font PopupFont;
		public bool FontSmooth;
		public int BackImageBlend;

		// 通信
		public string UserID;
		public int AlertSerial;
		public ArrayList Servers;

		// カラー
		public ColorSettings Colors;

		// キーボード・ショートカット
		public int PopupHotKey;
		public int PopupHotKeyMod;

		// 透過オプション
		public int PopupOpacity;
	}

	/// <summary>
	/// Plain alert record; all fields start at their defaults (DateTime.MinValue and null strings)
	/// until a caller fills them.
	/// </summary>
	public class AlertMessage
	{
		public DateTime Time;
		public string Type;
		public string Message;
		public string Link;
	}

	public class AboutForm : Form
	{
		private Label label2;
		private Button button1;
		private Label versionLabel;
		private Label productLabel;

		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.Container components = null;

		public AboutForm()
		{
			// Must run first, because the labels only exist after InitializeComponent creates
			// them; the two assignments after it replace the designer placeholder texts.
			InitializeComponent();
			versionLabel.Text = Application.ProductVersion;
			productLabel.Text = Application.ProductName;
		}

		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Managed components are released only on an explicit Dispose, not when called from a
			// finalizer.
			if ( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナで生成されたコード 
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。コード エディタで 
		/// 変更するべきではありません。
		/// </summary>
		private void InitializeComponent()
		{
			this.productLabel = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.button1 = new System.Windows.Forms.Button();
			this.versionLabel = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// productLabel
			// 
			this.productLabel.Location = new System.Drawing.Point(50, 20);
			this.productLabel.Name = "productLabel";
			this.productLabel.Size = new System.Drawing.Size(192, 16);
			this.productLabel.TabIndex = 0;
			this.productLabel.Text = "AlsazaCalPop";
			this.productLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(42, 64);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(208, 20);
			this.label2.TabIndex = 1;
			this.label2.Text = "Copyright (C) 2003 T.Sato";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// button1
			// 
			this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.button1.Location = new System.Drawing.Point(109, 92);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(75, 20);
			this.button1.TabIndex = 2;
			this.button1.Text = "OK";
			// 
			// versionLabel
			// 
			this.versionLabel.Location = new System.Drawing.Point(50, 40);
			this.versionLabel.Name = "versionLabel";
			this.versionLabel.Size = new System.Drawing.Size(192, 16);
			this.versionLabel.TabIndex = 3;
			this.versionLabel.Text = "versionLabel";
			this.versionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// AboutForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.ClientSize = new System.Drawing.Size(292, 123);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.versionLabel,
																		  this.button1,
																		  this.label2,
																		  this.productLabel});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AboutForm";
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "AboutForm";
			this.ResumeLayout(false);

		}
		#endregion

	}

	public struct HitObject
	{
		public Rectangle Rect;
	}
}

namespace PeldeNo
{
	/// <summary>
	/// Each value is a single bit, matching the Win32 MOD_ALT, MOD_CONTROL, MOD_SHIFT and MOD_WIN
	/// values that RegisterHotKey accepts. Combine them with bitwise OR; for example, Control and
	/// Shift give 6.
	/// </summary>
	public enum HotKeyModifers
	{
		Alt = 1,
		Control = 2,
		Shift = 4,
		Windows = 8,
	}

	public class Syoboi
	{
		[DllImport("winmm.dll")]
		static extern int sndPlaySoundA(string lpszSoundName, int uFlags);

		/// <summary>
		/// Returns nonzero on success and zero on failure, for example when another registration
		/// already holds the same key combination.
		/// </summary>
		[DllImport("user32.dll")]
		public static extern int RegisterHotKey(IntPtr hwnd, int id, uint fsModifers, uint vk);

		public static int PlaySound(string sSoundFile, bool bSynchronous)
		{
			// Ignores a missing file instead of throwing.
			return PlaySound(sSoundFile, bSynchronous, true);
		}

		public static int PlaySound(string sSoundFile, bool bSynchronous, bool bIgnoreErrors)
		{
			// Turns off every optional flag: the default system sound may play, there is no
			// looping, and the sound may interrupt one already playing.
			return PlaySound(sSoundFile, bSynchronous, false, false, false, false, bIgnoreErrors);
		}

		public static int PlaySound(string sSoundFile, bool bSynchronous, bool bNoDefault, bool bLoop, bool bNoStop, bool bMemory, bool bIgnoreErrors)
		{
			int SND_SYNC = 0x0000;
			int SND_ASYNC = 0x0001;
			int SND_NODEFAULT = 0x0002;
			int SND_MEMORY = 0x0004;
			int SND_LOOP = 0x0008;
			int SND_NOSTOP = 0x0010;

			// A bare name is tried under the Windows media folder, first as given and then with
			// ".wav" appended. With WINDIR set to C:\Windows, "chimes" resolves to
			// C:\Windows\media\chimes.wav if only that file exists.
			if (!File.Exists(sSoundFile))
			{
				// Look for the sound in the Windows media folder, with or without the .wav extension.
				string sWindowsFolder = Environment.GetEnvironmentVariable("WINDIR");
				if (sWindowsFolder.Substring(sWindowsFolder.Length-1,1) != @"\") 
				{
					sWindowsFolder += @"\";
				}

				if (File.Exists(sWindowsFolder + @"media\" + sSoundFile))
					sSoundFile = sWindowsFolder + @"media\" + sSoundFile;
				else if (File.Exists(sWindowsFolder + @"media\" + sSoundFile + ".wav"))
					sSoundFile = sWindowsFolder + @"media\" + sSoundFile + ".wav";
			}

			// With bIgnoreErrors true, an unresolved name is still passed to sndPlaySound, which
			// then plays the system default sound unless SND_NODEFAULT is set.
			if (!File.Exists(sSoundFile) && !bIgnoreErrors)
			{
				throw new Exception("Sound file doesn't exist.");
			}

			// Calculate value to pass in sndPlaySound.
			int iSndPlaySoundFlags = 0;

			// SND_SYNC is 0, so the base is 0 or 1, and each later flag is a separate bit, so +=
			// works like OR. For example, asynchronous plus looping gives 1 + 8 = 9.
			if (bSynchronous) 
			{
				iSndPlaySoundFlags = SND_SYNC;
			}
			else
			{
				iSndPlaySoundFlags = SND_ASYNC;
			}

			if (bNoDefault)
			{
				iSndPlaySoundFlags += SND_NODEFAULT;
			}

			if (bLoop) 
			{
				iSndPlaySoundFlags += SND_LOOP;
			}

			if (bNoStop) 
			{
				iSndPlaySoundFlags += SND_NOSTOP;
			}

			if (bMemory) 
			{
				iSndPlaySoundFlags += SND_MEMORY;
			}

			// Play Sound
			return sndPlaySoundA(sSoundFile, iSndPlaySoundFlags);
		}

		/// <summary>
		/// Returns the HTTP status and puts the body, or an exception message, into page. A
		/// DateTime(1,1,1) in ifModifiedSince means no conditional header is sent. On success the
		/// same variable receives the response's Last-Modified value, so passing it back on the
		/// next call makes that request conditional. A 304 Not Modified reply surfaces as a
		/// WebException with a response, so the method returns 304, page holds the exception text
		/// and ifModifiedSince is left unchanged.
		/// </summary>
		public static System.Net.HttpStatusCode GetWebPage( string url, ref string page, string userAgent, ref DateTime ifModifiedSince )
		{
			System.Net.HttpWebResponse wr = null;

			try {
				// このメッセージをトレースログに残す
				System.Diagnostics.Trace.WriteLine("GetWebPage: " + url);
				// ページの文字列を初期化
				page = "";
				// 新しいリクエストを作成
				System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
				// リクエストのメソッドを設定
				req.Method = "GET";
				req.UserAgent = userAgent;
				req.AllowAutoRedirect = true;
				// If-Modified-Since ヘッダを設定
				if ( ifModifiedSince != new DateTime( 1, 1, 1 ) )
				{
					req.IfModifiedSince = ifModifiedSince;
				}
				// 応答を作成
				wr = (System.Net.HttpWebResponse)req.GetResponse();
				// 応答ストリームを作成
				Stream st = wr.GetResponseStream();
				// HTML テキストを読み込む
				TextReader tr = new System.IO.StreamReader( st, System.Text.Encoding.GetEncoding( "utf-8" ) );
				page = tr.ReadToEnd();
				// 読み終えた応答ストリームを閉じて接続を返す
				tr.Close();
			}				
			catch( System.Net.WebException ex )
			{
				page = ex.Message;
				if ( ex.Response is System.Net.HttpWebResponse )
				{
					wr = (System.Net.HttpWebResponse)ex.Response;
					System.Net.HttpStatusCode code = wr.StatusCode;
					// 応答を閉じて接続を返す
					wr.Close();
					return code;
				}
				else
				{
					// Zero is not a defined HttpStatusCode member; it signals that no HTTP
					// response arrived at all, such as a name-resolution failure or a timeout.
					return (System.Net.HttpStatusCode)0;
				}
			}
			catch (Exception ex)
			{
				page = ex.Message;
				// Covers non-web failures such as a malformed URL, which make WebRequest.Create
				// throw.
				return (System.Net.HttpStatusCode)0;
			}

			// Reached only when the try block completed, so wr is set here.
			ifModifiedSince = wr.LastModified;

			return wr.StatusCode;
		}

		/// <summary>
		/// Makes an unconditional request; the caller never sees the Last-Modified value.
		/// </summary>
		public static System.Net.HttpStatusCode GetWebPage( string url, ref string page, string userAgent )
		{
			DateTime ifModifiedSince = new DateTime( 1, 1, 1 );
			return GetWebPage( url, ref page, userAgent, ref ifModifiedSince );
		}

		public static System.Net.HttpStatusCode GetWebPage( string url, ref string page )
		{
			DateTime ifModifiedSince = new DateTime( 1, 1, 1 );
			return GetWebPage( url, ref page, null, ref ifModifiedSince );
		}

		// フォントの保存・参照
		public static void WriteXmlFromObj( XmlDocument doc, XmlElement elm, string name, object v )
		{
			// Appends a child element called name under elm. A Font is stored as name/size/style
			// attributes, with style as the integer of its FontStyle flags. A Color is stored as
			// the decimal value of its low 24 RGB bits with alpha dropped: (255,255,160) becomes
			// 0xFFFFA0 = 16777120. A Point uses X/Y attributes and a Size uses Width/Height. Any
			// other value is stored as ToString text, so a null v throws.
			XmlElement newElm = doc.CreateElement( name );
			System.Xml.XmlAttribute attr;
			if ( v is Font )
			{
				Font f = (Font)v;

				attr = doc.CreateAttribute( "name" );
				attr.Value = f.Name;
				newElm.Attributes.Append( attr );

				attr = doc.CreateAttribute( "size" );
				attr.Value = f.Size.ToString();
				newElm.Attributes.Append( attr );

				attr = doc.CreateAttribute( "style" );
				attr.Value = ((int)f.Style).ToString();
				newElm.Attributes.Append( attr );

				elm.AppendChild( newElm );
			}
			else if ( v is Color )
			{
				int c = ((Color)v).ToArgb();
				newElm.InnerText = (c & 0xFFFFFF).ToString();
				elm.AppendChild( newElm );
			}
			else if ( v is Point )
			{
				Point p = (Point)v;

				attr = doc.CreateAttribute( "X" );
				attr.Value = p.X.ToString();
				newElm.Attributes.Append( attr );

				attr = doc.CreateAttribute( "Y" );
				attr.Value = p.Y.ToString();
				newElm.Attributes.Append( attr );

				elm.AppendChild( newElm );
			}
			else if ( v is Size )
			{
				Size s = (Size)v;

				attr = doc.CreateAttribute( "Width" );
				attr.Value = s.Width.ToString();
				newElm.Attributes.Append( attr );

				attr = doc.CreateAttribute( "Height" );
				attr.Value = s.Height.ToString();
				newElm.Attributes.Append( attr );

				elm.AppendChild( newElm );
			}
			else
			{
				newElm.InnerText = v.ToString();
				elm.AppendChild( newElm );
			}
		}

		/// <summary>
		/// A missing element makes elm[name] null, and the resulting exception returns
		/// defaultValue. A present element returns false for any text other than "true" in any
		/// letter case; the text "True" written by WriteXmlFromObj reads back as true.
		/// </summary>
		public static bool ReadXmlBool( XmlElement elm, string name, bool defaultValue )
		{
			try
			{
				if ( elm[name].InnerText.ToLower() == "true" )
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			catch
			{
				return defaultValue;
			}
		}

		/// <summary>
		/// Falls back to the default only when the element is missing; empty text is returned as an
		/// empty string.
		/// </summary>
		public static string ReadXmlString( XmlElement elm, string name, string defaultValue )
		{
			try
			{
				return elm[name].InnerText;
			}
			catch
			{
				return defaultValue;
			}
		}

		/// <summary>
		/// Falls back to the default when the element is missing or its text is not a valid Int32,
		/// including text that overflows.
		/// </summary>
		public static int ReadXmlInt( XmlElement elm, string name, int defaultValue )
		{
			try
			{
				return System.Convert.ToInt32( elm[name].InnerText );
			}
			catch
			{
				return defaultValue;
			}
		}

		/// <summary>
		/// Reverses the 24-bit encoding and forces alpha to 255: 16777120 gives R 255, G 255, B
		/// 160. Negative text fails ToUInt32 and yields the default.
		/// </summary>
		public static Color ReadXmlColor( XmlElement elm, string name, Color defaultValue )
		{
			try
			{
				int c = (int)System.Convert.ToUInt32( elm[name].InnerText ) & 0xFFFFFF;
				return Color.FromArgb( 255, (c >> 16) & 255, (c >> 8) & 255, c & 255 );
			}
			catch
			{
				return defaultValue;
			}
		}

		/// <summary>
		/// All three attributes are required; if any one is missing or unparsable, the default is
		/// returned instead of a partially built font.
		/// </summary>
		public static Font ReadXmlFont( XmlElement elm, string name, Font defaultValue )
		{
			try
			{
				XmlElement newElm = elm[name];
				string n = newElm.Attributes["name"].Value;
				float s = (float)System.Convert.ToDouble( newElm.Attributes["size"].Value );
				FontStyle fs = (FontStyle)System.Convert.ToInt32( newElm.Attributes["style"].Value );
				return new Font( n, s, fs );
			}
			catch
			{
				return defaultValue;
			}
		}

		public static Point ReadXmlPoint( XmlElement elm, string name, Point defaultValue )
		{
			try
			{
				XmlElement newElm = elm[name];
				// Either attribute missing makes the whole read fall back to defaultValue.
				return new Point( System.Convert.ToInt32( newElm.Attributes["X"].Value ), System.Convert.ToInt32( newElm.Attributes["Y"].Value ) );
			}
			catch
			{
				return defaultValue;
			}
		}

		public static Size ReadXmlSize( XmlElement elm, string name, Size defaultValue )
		{
			try
			{
				XmlElement newElm = elm[name];
				// Either attribute missing makes the whole read fall back to defaultValue.
				return new Size( System.Convert.ToInt32( newElm.Attributes["Width"].Value ), System.Convert.ToInt32( newElm.Attributes["Height"].Value ) );
			}
			catch
			{
				return defaultValue;
			}
		}

		/// <summary>Draws the layered window.</summary>
		public static void SetWindowAlpha(IntPtr Handle, Bitmap bitmap)
		{
			// The bitmap must be 32ppp with alpha-channel.
			if (bitmap.PixelFormat != System.Drawing.Imaging.PixelFormat.Format32bppArgb)
				throw new Exception("ビットマップが32ビットでない");

			// Get the hDC of the desktop (the parent of our window).
			IntPtr hScreenDC = Win32.GetDC( IntPtr.Zero );

			// Create a compatible DC with the screen.
			IntPtr hMemDC = Win32.CreateCompatibleDC( hScreenDC );
		
			// Handle to our DIB section.
			IntPtr hBitmap = IntPtr.Zero, hOldBitmap = IntPtr.Zero;

			// The try/finally guarantees that the screen DC and memory DC are released even if
			// creating or selecting the HBITMAP throws.
			try
			{
				// Create the DIB section with an alpha channel.
				hBitmap = bitmap.GetHbitmap(Color.FromArgb(0));
				// The previous bitmap is kept so that it can be selected back before the new one
				// is deleted, because GDI cannot delete a bitmap still selected into a DC.
				hOldBitmap = Win32.SelectObject(hMemDC, hBitmap);

				Win32.Size size = new Win32.Size( bitmap.Width, bitmap.Height );
				Win32.Point pointSource = new Win32.Point( 0, 0 );
				// The window stays where it is; only its image is replaced.
				Control window = Control.FromHandle( Handle );
				Win32.Point topPos = new Win32.Point( window.Left, window.Top );
				Win32.BLENDFUNCTION blend = new Win32.BLENDFUNCTION();
				blend.BlendOp = Win32.AC_SRC_OVER;
				blend.BlendFlags = 0;
				// A constant alpha of 255 together with AC_SRC_ALPHA means that only each pixel's
				// own alpha decides transparency.
				blend.SourceConstantAlpha = 0xFF;
				blend.AlphaFormat = Win32.AC_SRC_ALPHA;

				// Do the job...
				Win32.UpdateLayeredWindow(Handle, hScreenDC, ref topPos, ref size, hMemDC, ref pointSource, 0, ref blend, Win32.ULW_ALPHA);
			}
			finally
			{
				// Release the used resources.
				Win32.ReleaseDC(IntPtr.Zero, hScreenDC);
				// hBitmap is nonzero only after GetHbitmap succeeded, so the restore and delete
				// steps run only when there is something to undo.
				if(hBitmap != IntPtr.Zero)
				{
					Win32.SelectObject(hMemDC, hOldBitmap);
					Win32.DeleteObject(hBitmap);
				}
				// Deleted last, after the bitmap has been swapped out of it.
				Win32.DeleteDC(hMemDC);
			}
		}
	}
}
