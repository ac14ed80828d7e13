/*
 * Shows a borderless, topmost tool-window popup that lists either programme items or alert
 * messages, chosen by DataType. ShowPopup makes the emphasis font and calls CalcWindowSize, which
 * runs the drawing routine against an empty clip to measure it. It then places the window in a
 * corner or the centre of the primary working area and shows it without taking focus, through
 * SetVisibleCore. Paint runs the same routine again for real, reusing the column widths found
 * while measuring. A one-shot timer or a mouse click hides the popup.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Drawing.Drawing2D;

using PeldeNo;

namespace AlsaLor
{
    public class PopupForm : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Holds ProgItem objects when DataType is Program and AlertMessage objects when it is
        /// Alert; the drawing routines cast each entry to the matching type.
        /// </summary>
        public ArrayList ProgItems;

        private System.Windows.Forms.Timer timer1;
        public int MaxCount;            // 表示する番組数
        public PopupLocation PopupLoc;
        /// <summary>
        /// Widest left, time and title strings so far. CalcWindowSize resets them to 0 and the
        /// drawing routines only raise them, so the columns are already aligned when Paint runs.
        /// </summary>
        private float leftStrMaxWidth;
        private float dateStrMaxWidth;
        private float titleStrMaxWidth;

        /// <summary>
        /// Emphasis font for on-air rows, replaced on each ShowPopup.
        /// </summary>
        private Font nowFont;
        public Color NowColor;       // 放送中
        public Color NearColor;      // 放送間近
        public PopupDataType DataType;      // リストの種類
        /// <summary>
        /// Set false when the size is recalculated and true once MakeLayer has applied a new
        /// bitmap.
        /// </summary>
        public bool createdLayer;
        /// <summary>
        /// Fraction from 0 to 1 that scales the background fill's alpha; 0.5 gives alpha 127.
        /// </summary>
        public double BackOpacity;
        /// <summary>
        /// Last value passed to SetVisibleCore; the Visible getter returns it because that override
        /// skips the base call.
        /// </summary>
        public bool visibleState;
        /// <summary>
        /// Chooses antialiased text in Paint; otherwise text is drawn 1-bit and grid-fitted.
        /// </summary>
        public bool FontSmooth;

        // ウィンドウ位置設定用API
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd,
            IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);
        /// <summary>
        /// Win32 SetWindowPos flags; only NOSIZE, NOMOVE, NOACTIVATE, SHOWWINDOW and HIDEWINDOW are
        /// used, all in SetVisibleCore.
        /// </summary>
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_NOREDRAW = 0x0008;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint SWP_FRAMECHANGED = 0x0020;
        private const uint SWP_SHOWWINDOW = 0x0040;
        private const uint SWP_HIDEWINDOW = 0x0080;
        private const uint SWP_NOCOPYBITS = 0x0100;
        private const uint SWP_NOOWNERZORDER = 0x0200;
        private const uint SWP_NOSENDCHANGING = 0x0400;
        private const uint SWP_DRAWFRAME = SWP_FRAMECHANGED;
        private const uint SWP_NOREPOSITION = SWP_NOOWNERZORDER;
        private const uint SWP_DEFERERASE = 0x2000;
        private const uint SWP_ASYNCWINDOWPOS = 0x4000;

        /// <summary>
        /// Display time in seconds, kept in the timer as milliseconds (8000 at start, so 8);
        /// reading truncates, so 8500 ms would give 8. Setting it restarts the timer even while the
        /// popup is hidden, and a value below 1 is rejected by Timer.Interval.
        /// </summary>
        public int PopupTime
        {
            get { return timer1.Interval / 1000; }
            set
            {
                timer1.Stop();
                timer1.Interval = value * 1000;
                timer1.Start();
            }
        }

        /// <summary>
        /// Pixel padding around the content and the extra gap between rows, used by both drawing
        /// routines.
        /// </summary>
        public int Margin = 6;
        public int LineSpace = 4;

        //--------------------------------------------------
        /// <summary>
        /// デフォルトコンストラクタ
        /// </summary>
        public PopupForm()
        {
            InitializeComponent();

            // Bottom right; ShowPopup's default branch places the window here for any location it
            // does not list.
            PopupLoc = PopupLocation.RightDown;
        }

        //--------------------------------------------------
        /// <summary>
        /// Disposeメソッドのオーバーライド
        /// </summary>
        /// <param name="disposing"></param>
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

        //--------------------------------------------------
        /// <summary>
        /// ポップアップウィンドウのデザイン
        /// フォームの左上の角を基準に(0, 0)です。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();

            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.timer1.Enabled = true;
            this.timer1.Interval = 8000;

            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
            this.BackColor = System.Drawing.Color.PaleTurquoise;
            this.ClientSize = new System.Drawing.Size(232, 68);
            this.ControlBox = false;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PopupForm";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "PopupForm";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.PopupForm_Load);
            this.MouseUp += PopupForm_MouseUp;
            this.Paint += PopupForm_Paint;
        }

        //--------------------------------------------------
        /// <summary>
        /// 未使用
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PopupForm_Load(object sender, System.EventArgs e)
        {

        }

        //--------------------------------------------------
        /// <summary>
        /// ポップアップの左側の文字列を取得する
        /// </summary>
        /// <param name="i">番組情報</param>
        /// <returns></returns>
        private string MakeLeftString(ProgItem i)
        {
            string str;
            // Three states relative to now: ended, on air with whole minutes left (truncated), or
            // upcoming with the time until start.
            if (i.EdTime < DateTime.Now)
            {
                str = "終了";
            }
            else
            {
                if (i.StTime <= DateTime.Now && DateTime.Now < i.EdTime)
                {
                    TimeSpan remain = i.EdTime - DateTime.Now;
                    str = "放送中 (残り" + ((int)remain.TotalMinutes).ToString() + "分)";
                }
                else
                {
                    TimeSpan remain = i.StTime - DateTime.Now;
                    str = "あと";
                    // A day or more shows only the days; otherwise hours appear only when
                    // non-zero, followed by minutes. 1 h 5 min 40 s gives "あと1時間5分", and 40 s
                    // gives "あと0分".
                    if (remain.Days > 0)
                    {
                        str += remain.Days.ToString() + " 日";
                    }
                    else
                    {
                        if (remain.Hours > 0)
                        {
                            str += remain.Hours + "時間";
                        }
                        str += remain.Minutes + "分";
                    }
                }
            }
            return str;
        }

        private string MakeDateString(ProgItem i)
        {
            // Start and end as HH:mm, so a show that runs past midnight reads like 23:30-00:30.
            return i.StTime.ToString("HH:mm") + "-" + i.EdTime.ToString("HH:mm");
        }
        private void PopupForm_Paint(object sender, PaintEventArgs e)
        {
            // Only Paint honours FontSmooth; MakeLayer always antialiases.
            if (this.FontSmooth == true)
            {
                e.Graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
                e.Graphics.TextContrast = 0;
            }
            else
            {
                e.Graphics.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
            }
            // Same dispatch as CalcWindowSize, so what is drawn matches what was measured; the
            // size returned here is ignored.
            switch (DataType)
            {
                case PopupDataType.Program:
                    DrawWindow_Popup(e.Graphics);
                    break;
                case PopupDataType.Alert:
                    DrawWindow_Alert(e.Graphics);
                    break;
                default:
                    throw new Exception("未定義のDataType");
            }
        }

        private void MakeLayer()
        {
            // Renders the popup into a 32-bit ARGB bitmap, which Syoboi.SetWindowAlpha applies to
            // the window handle.
            Bitmap bmp = new Bitmap(this.Width, this.Height, PixelFormat.Format32bppArgb);
            Graphics grp = Graphics.FromImage(bmp);

            // SourceCopy lets Clear write fully transparent pixels; drawing then switches back to
            // blending.
            grp.CompositingMode = CompositingMode.SourceCopy;
            grp.Clear(Color.FromArgb(0, 0, 0, 0));
            grp.CompositingMode = CompositingMode.SourceOver;

            grp.TextRenderingHint = TextRenderingHint.AntiAlias;
            grp.TextContrast = 0;
            switch (DataType)
            {
                case PopupDataType.Program:
                    DrawWindow_Popup(grp);
                    break;
                case PopupDataType.Alert:
                    DrawWindow_Alert(grp);
                    break;
            }
            grp.Dispose();
            PeldeNo.Syoboi.SetWindowAlpha(this.Handle, bmp);
            bmp.Dispose();

            this.createdLayer = true;
        }

        private Size CalcWindowSize()
        {
            this.createdLayer = false;
            // Measuring uses a Graphics of the form itself, so string widths match painting, while
            // the empty clip keeps anything from appearing.
            Graphics grp = this.CreateGraphics();
            grp.SetClip(new Rectangle(0, 0, 0, 0));

            // Widths start from zero on every show, so a list with shorter text can shrink the
            // window.
            this.titleStrMaxWidth = 0;
            this.dateStrMaxWidth = 0;
            this.leftStrMaxWidth = 0;
            Size size;

            switch (DataType)
            {
                case PopupDataType.Program:
                    size = DrawWindow_Popup(grp);
                    break;
                case PopupDataType.Alert:
                    size = DrawWindow_Alert(grp);
                    break;
                default:
                    throw new Exception("未定義のDataType");
            }
            grp.Dispose();
            return size;
        }

        /// <summary>
        /// Draws one line per AlertMessage as "MM/dd HH:mm message". Returns the widest line (at
        /// least Margin) plus Margin on each side, and, unlike the programme list, does not fill
        /// the background.
        /// </summary>
        private Size DrawWindow_Alert(Graphics g)
        {
            float X = 0, Y;

            Brush bsFore = new SolidBrush(this.ForeColor);
            Brush bsNear = new SolidBrush(this.NearColor);
            Brush bsNow = new SolidBrush(this.NowColor);

            X = Margin;
            Y = Margin;

            g.DrawRectangle(Pens.Black, 0, 0, this.Width - 1, this.Height - 1);	// 枠
            for (int i = 0; i < ProgItems.Count; i++)
            {
                AlertMessage am = (AlertMessage)ProgItems[i];
                string str = am.Time.ToString("MM/dd HH:mm") + " " + am.Message;
                // Text wraps at half the primary working-area width, so a long message grows
                // taller rather than wider.
                SizeF sz = g.MeasureString(str, this.Font, System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width / 2);
                if (sz.Width > X)
                {
                    X = sz.Width;
                }
                // Age picks the colour: up to 1 minute NowColor, up to 15 minutes NearColor,
                // anything older ForeColor. A message dated in the future has a negative age and
                // also gets NowColor.
                TimeSpan tsLapse = DateTime.Now - am.Time;

                Rectangle r = new Rectangle(4, (int)Y, (int)sz.Width + 1, (int)sz.Height + 1);

                Brush bsColor;
                if (tsLapse.TotalMinutes <= 1)
                {
                    bsColor = bsNow;
                }
                else if (tsLapse.TotalMinutes <= 15)
                {
                    bsColor = bsNear;
                }
                else
                {
                    bsColor = bsFore;
                }

                g.DrawString(str, this.Font, bsColor, r);
                Y += sz.Height + LineSpace;
            }
            // Removes the gap added after the last row; with no items, Y ends at Margin minus
            // LineSpace.
            Y -= LineSpace;

            bsFore.Dispose();
            bsNow.Dispose();
            bsNear.Dispose();

            // A widest line of 200 with Margin 6 gives a width of 212.
            return new Size((int)(X + (this.Margin * 2)), (int)Y + this.Margin);
        }

        /// <summary>
        /// Draws programme rows in three columns: the time-to-start text right-aligned, the
        /// start–end times, and the title with its channel. Rows fall into three groups (on air,
        /// starting before the next 05:00 broadcast-day boundary, later), with a line where the
        /// group changes. Returns the size all of this needs.
        /// </summary>
        private Size DrawWindow_Popup(Graphics g)
        {
            float Y = 0;
            string leftStr, dateStr, titleStr;
            SizeF sz;
            Font lineFont = null;
            DateTime dtNow = DateTime.Now;
            // Group of the previous row: -1 before the first row, 0 on air, 1 before the next
            // 05:00, 2 after that.
            int OldDayType = -1;
            bool enableNewLine;
            TimeSpan tsRemain;
            StringFormat sfRightAlign = new StringFormat();
            // Start of the next broadcast day: at 02:00 this is 05:00 the same calendar day, at
            // 10:00 it is 05:00 the next day.
            DateTime dtTomorrow5time = AlsazaCalAg.TimeToStartTime(DateTime.Now).AddDays(1);
            sfRightAlign.Alignment = StringAlignment.Far;

            Brush bsFill = new SolidBrush(Color.FromArgb((int)(255 * this.BackOpacity), this.BackColor.R, this.BackColor.G, this.BackColor.B));
            g.FillRectangle(bsFill, new Rectangle(0, 0, this.Width, this.Height));
            bsFill.Dispose();

            g.DrawRectangle(Pens.Black, 0, 0, this.Width - 1, this.Height - 1);	// 枠

            Y = Margin;
            Brush bsFore = new SolidBrush(this.ForeColor);
            Brush bsNow = new SolidBrush(this.NowColor);
            Brush bsNear = new SolidBrush(this.NearColor);
            Pen penLine = new Pen(this.ForeColor);

            foreach (ProgItem i in ProgItems)
            {
                leftStr = MakeLeftString(i);			// 左端の文字列
                dateStr = MakeDateString(i);		// 真中の文字列
                titleStr = AlsazaCalAg.MakeTitle(i)
                                + " (" + i.ChName + ")";		// 右端の文字列

                enableNewLine = false;
                Brush bsColor = null;
                // On air means started and not yet ended. An ended item goes to the else branch
                // with a negative remaining time, so it gets NearColor and group 1.
                if (i.StTime <= dtNow && i.EdTime > dtNow)
                {
                    // A line is drawn only between rows of different groups and never above the
                    // first row; ProgItems order is kept, so groups that alternate get a line at
                    // every change.
                    enableNewLine = (OldDayType != -1 && OldDayType != 0);
                    OldDayType = 0;
                    // Programmes on air use nowFont, which ShowPopup makes bold from the form
                    // font.
                    lineFont = nowFont;
                    bsColor = bsNow;
                }
                else
                {
                    tsRemain = i.StTime - DateTime.Now;
                    if (tsRemain.TotalMinutes <= 15)
                    {
                        bsColor = bsNear;
                    }
                    else
                    {
                        bsColor = bsFore;
                    }

                    // Comparing with the 05:00 boundary rather than midnight keeps late-night
                    // shows with the evening before.
                    if (i.StTime < dtTomorrow5time)
                    {
                        enableNewLine = (OldDayType != -1 && OldDayType != 1);
                        OldDayType = 1;
                        lineFont = this.Font;
                    }
                    else
                    {
                        enableNewLine = (OldDayType != -1 && OldDayType != 2);
                        OldDayType = 2;
                        lineFont = this.Font;
                    }
                }
                if (enableNewLine)	// 時間的に空白の部分があったら
                {
                    g.DrawLine(penLine, 4, Y, this.Width - 8, Y);
                    // The separator takes 6 pixels of height.
                    Y += 6;
                }
                // Each column uses a running maximum, so while measuring, earlier rows are drawn
                // at narrower offsets; at paint time the maxima from measuring are already in
                // place and every row lines up.
                sz = g.MeasureString(leftStr, lineFont);
                if (sz.Width > this.leftStrMaxWidth)
                {
                    this.leftStrMaxWidth = sz.Width;
                }

                sz = g.MeasureString(dateStr, lineFont);
                if (sz.Width > this.dateStrMaxWidth)
                {
                    this.dateStrMaxWidth = sz.Width;
                }

                sz = g.MeasureString(titleStr, lineFont);
                if (sz.Width > this.titleStrMaxWidth)
                {
                    this.titleStrMaxWidth = sz.Width;
                }

                // The left column is right-aligned to the edge at 4 + leftStrMaxWidth; the time
                // column starts 4 px after that edge, and the title 6 px after the time column.
                g.DrawString(leftStr, lineFont, bsColor, 4f + this.leftStrMaxWidth, Y, sfRightAlign);
                g.DrawString(dateStr, lineFont, bsColor, 4f + this.leftStrMaxWidth + 4f, Y);
                g.DrawString(titleStr, lineFont, bsColor, 4f + this.leftStrMaxWidth + 4f + this.dateStrMaxWidth + 6f, Y);
                // Row height comes from the title's measurement, the last one made.
                Y += sz.Height + LineSpace;
            }
            Y -= LineSpace;

            bsFore.Dispose();
            bsNow.Dispose();
            bsNear.Dispose();
            penLine.Dispose();
            sfRightAlign.Dispose();

            // Margin 6 with widths 80, 70 and 200 gives 6+80+4+70+4+200+6 = 370.
            return new Size((int)(Margin + this.leftStrMaxWidth + 4f + this.dateStrMaxWidth + 4f + this.titleStrMaxWidth + Margin), (int)Y + this.Margin);
        }
        private void timer1_Tick(object sender, System.EventArgs e)
        {
            // Stopping the timer makes it hide the popup once rather than every interval.
            timer1.Enabled = false;
            HidePopup();
        }

        private void PopupForm_MouseUp(object sender, MouseEventArgs e)
        {
            HidePopup();
        }

        public void ShowPopup()
        {
            // The previous nowFont is disposed before a new one is made from the current form
            // font, so font changes take effect.
            if (this.nowFont != null) this.nowFont.Dispose();
            // On-air rows use the bold form of the form font, or the regular form if the form font
            // is already bold, so they always differ from the other rows.
            if (this.Font.Bold == false)
            {
                this.nowFont = new Font(Font.Name, Font.Size, System.Drawing.FontStyle.Bold);
            }
            else
            {
                this.nowFont = new Font(Font.Name, Font.Size);
            }

            // The measuring pass also resets the column widths that the following Paint will use.
            Size windowSize = CalcWindowSize();

            int winposX, winposY;

            int Width = windowSize.Width, Height = windowSize.Height; const int POP_MARGIN = 4;
            // Positions are taken from the primary screen's working area, so the popup stays clear
            // of the taskbar on that screen.
            Rectangle r = Screen.PrimaryScreen.WorkingArea;
            switch (this.PopupLoc)
            {
                case PopupLocation.LeftUp:
                    winposX = POP_MARGIN; winposY = POP_MARGIN;
                    break;

                case PopupLocation.RightUp:
                    winposX = r.Right - Width - POP_MARGIN;
                    winposY = POP_MARGIN;
                    break;
                case PopupLocation.LeftDown:
                    winposX = POP_MARGIN;
                    winposY = r.Bottom - Height - POP_MARGIN;
                    break;
                case PopupLocation.Center:
                    // Centres the window: Right 1920 and width 400 give (1920+400)/2-400 = 760.
                    winposX = (r.Right + Width) / 2 - Width;
                    winposY = (r.Bottom + Height) / 2 - Height;
                    break;
                default:
                    winposX = r.Right - Width - POP_MARGIN;
                    winposY = r.Bottom - Height - POP_MARGIN;
                    break;
            }

            // Bounds are set before showing, so the window appears at its final place and size;
            // Invalidate makes Paint draw the new data.
            this.Bounds = new Rectangle(winposX, winposY, Width, Height);
            this.Invalidate();

            // Goes through SetVisibleCore, which shows the window with SWP_NOACTIVATE so the
            // current window keeps focus.
            base.Show();
        }

        public void HidePopup()
        {
            this.Hide();
        }

        protected override CreateParams CreateParams
        {
            get
            {
                // A tool window also stays out of the Alt+Tab list.
                CreateParams createParams = base.CreateParams;
                // ツールウィンドウにする
                createParams.ExStyle |= 0x00080;
                return createParams;
            }
        }

        protected bool IsEnableLayerdWindow
        {
            get
            {
                // True for OS major version 5 and above.
                return System.Environment.OSVersion.Version.Major > 4;
            }
        }

        /// <summary>
        /// Replaces the base behaviour: the base method is never called, so showing and hiding
        /// happen only through SetWindowPos and visibleState.
        /// </summary>
        protected override void SetVisibleCore(bool visible)
        {
            if (visible)
            {
                SetWindowPos(this.Handle, IntPtr.Zero, this.Left, this.Top, this.Width, this.Height, SWP_NOACTIVATE | SWP_SHOWWINDOW);
            }
            else
            {
                // Hiding keeps the current position and size; only the hide flag takes effect.
                SetWindowPos(this.Handle, IntPtr.Zero, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_HIDEWINDOW );
            }
            this.visibleState = visible;
        }

        /// <summary>
        /// Hides Form.Visible so that reads return visibleState; a write still goes through
        /// base.Visible and so reaches SetVisibleCore.
        /// </summary>
        public new bool Visible
        {
            get
            {
                return this.visibleState;
            }
            set
            {
                base.Visible = value;
            }
        }
    }
}
