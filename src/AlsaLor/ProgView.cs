/*
 * Draws a scrollable timetable of programme boxes laid out in hour rows, with a column of hour
 * labels, a bar at the current time and a clock in the top corner. ResetLayout must run after
 * Progs is set. It turns each ProgItem into a ProgViewItem with a column, hour row, start minute
 * and length, counts the columns each hour row needs, and builds the cumulative row positions that
 * drawing and the scroll range use. OnPaint renders Draw into an off-screen bitmap. DrawBox stores
 * each box's rectangle on its ProgViewItem, and HitTest reads those rectangles for the tooltip and
 * for double-click selection.
 */
namespace AlsaLor
{
    using PeldeNo;
    using System;
    using System.Collections;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Text;
    using System.Windows.Forms;

    /// <summary>
    /// One box made by ResetLayout: Column is its slot within the hour row, Y the hour row counted
    /// from the window start, Min its start minute within that row and TotalMin its length in
    /// minutes; Rect is written by DrawBox on each paint.
    /// </summary>
    public class ProgViewItem
    {
        public int Column;
        public int Y;
        public int Min;
        public int TotalMin;
        public string Text;
        public ProgItem Item;
        public System.Drawing.Color BackColor;
        public System.Drawing.RectangleF Rect;

        public ProgViewItem(int column, int y, int min, int totalMin, string text, System.Drawing.Color backColor, ProgItem i)
        {
            this.Column = column;
            this.Y = y;
            this.Min = min;
            this.Text = text;
            this.TotalMin = totalMin;
            this.BackColor = backColor;
            this.Item = i;
        }
    }

    public class ProgView : Panel
    {
        public Font ListFont;
        public Font DateFont;
        public ArrayList Progs;
        public ArrayList List = new ArrayList();
        public int Margin = 5;
        public int Night;
        public int Start;
        public int StartHour = 5;
        /// <summary>
        /// Number of list-font text lines an occupied hour row is sized to hold; ResetLayout
        /// multiplies the measured line height by it.
        /// </summary>
        private int hourHeightLines = 4;
        private DateTime startTime;
        private float hourHeight;
        private float hourNullHeight;
        private float timeColumnWidth;
        private VScrollBar vscrollbar;
        /// <summary>
        /// Top edge of each of 48 hour rows in content coordinates, plus one closing entry holding
        /// the full content height, which becomes the scroll maximum.
        /// </summary>
        private float[] hourPos = new float[49];
        /// <summary>
        /// Columns needed per hour row; 0 marks a row outside every group of overlapping
        /// programmes, which is drawn at the compact hourNullHeight.
        /// </summary>
        private int[] hourColumns = new int[49];
        /// <summary>
        /// Read on every paint without a null check, so it must be assigned before the control is
        /// first drawn.
        /// </summary>
        public ColorSettings Colors;
        public bool FontSmooth;
        /// <summary>
        /// Set on double-click to the box under the pointer, or null if none; base.OnDoubleClick
        /// runs afterwards so handlers can read it.
        /// </summary>
        public ProgViewItem SelectedItem;
        protected ToolTip tip;
        /// <summary>
        /// Box last found under the pointer; the tooltip text is rebuilt only when this changes.
        /// </summary>
        public ProgViewItem hoverItem = null;
        /// <summary>
        /// Alpha from 0 to 255 for the time column backing and the box fill; values outside that
        /// range make Color.FromArgb throw.
        /// </summary>
        public int BackBlend;
        //表示されているバックグランドの画像ファイル名
        protected string backImageFileName = "";

        public ProgView()
        {
            this.ResizeRedraw = true;
            this.DateFont = new Font("ＭＳ Ｐゴシック", 10f, FontStyle.Bold);
            this.ListFont = new Font("ＭＳ Ｐゴシック", 9f);
            // A 1×1 placeholder; OnPaint replaces it with a bitmap matching the client size.
            this.offScreenBuf = new Bitmap(1, 1);

            this.vscrollbar = new VScrollBar();
            this.vscrollbar.Dock = DockStyle.Right;
            this.vscrollbar.ValueChanged += new EventHandler(this.vscrollbar_Changed);
            // Docked right, so every width calculation below subtracts the scroll bar's width.
            this.Controls.Add(this.vscrollbar);

            this.tip = new ToolTip();
            this.tip.ShowAlways = true;
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x200;
                return cp;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            ProgViewItem pvi = HitTest();

            if (pvi != hoverItem)
            {
                hoverItem = pvi;

                if (pvi != null)
                {
                    string title, exinfo;
                    string st = "";
                    ProgItem p = pvi.Item;
                    TimeSpan len = p.EdTime - p.StTime;

                    title = p.Title;
                    if (p.Count != "")
                    {
                        title += " #" + p.Count;
                    }
                    if (p.SubTitle != "")
                    {
                        // A subtitle starting with "^" replaces the whole title, without the
                        // caret. Substring(0, 1) is only reached once the subtitle is known to be
                        // non-empty.
                        if (p.SubTitle.Substring(0, 1) == "^")
                        {
                            title = p.SubTitle.Substring(1);
                        }
                        else
                        {
                            title = title + " " + p.SubTitle;
                        }
                    }

                    exinfo = "";
                    if (p.ProgComment != "")
                    {
                        exinfo = "\r\n" + p.ProgComment;
                    }

                    // Countdown example: a start 1 h 30 min away gives TotalHours 1.5, cast to 1,
                    // and Minutes 30, so "あと 1 時間 30 分"; under an hour only the minutes are added.
                    if (p.StTime > DateTime.Now)
                    {
                        TimeSpan t = p.StTime - DateTime.Now;

                        st = "あと";
                        if ((int)t.TotalHours != 0)
                        {
                            st += " " + ((int)t.TotalHours).ToString() + " 時間";
                        }
                        st += " " + t.Minutes.ToString() + " 分\r\n";
                    }
                    // Placeholder {6} puts the countdown first, then date, start, end, length in
                    // minutes and channel, and on the next line title and comment; since this runs
                    // only when the hovered box changes, the countdown stays fixed while the
                    // pointer rests on one box.
                    string s = String.Format("{6}{0} - {1} ({2}分) {4}\r\n{3}{5}", p.StTime.ToString("MM/dd HH:mm"),p.EdTime.ToString("HH:mm"),len.TotalMinutes, title,p.ChName, exinfo, st);
                    tip.SetToolTip(this, s);
                }
                else
                {
                    tip.SetToolTip(this, "");
                }
            }
            base.OnMouseMove(e);
        }

        private void vscrollbar_Changed(object sender, EventArgs e)
        {
            this.Invalidate();
        }

        /// <summary>
        /// Paints in layer order: background colour and image, time column backing, current-time
        /// bar, hour labels, boxes, clock; later layers cover earlier ones.
        /// </summary>
        public void Draw(Graphics g, int clientWidth, int clientHeight)
        {
            if (FontSmooth)
            {
                g.TextRenderingHint = TextRenderingHint.AntiAlias;
                g.TextContrast = 0;
            }
            else
            {
                g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
            }

            int i;
            float top = 0,
                  top0 = hourPos[0];

            // top0 is the screen y of row 0 after subtracting the scroll offset; every row
            // position is added to it.
            top0 -= vscrollbar.Value;
            g.Clear(Color.FromArgb(255, this.Colors.GraphBackColor.Value));

            if (this.BackgroundImage != null)
            {
                // The image is anchored to the bottom-right of the drawing area, which excludes
                // the scroll bar.
                g.DrawImage(this.BackgroundImage, clientWidth - this.BackgroundImage.Width, clientHeight - this.BackgroundImage.Height);
            }

            // times
            SolidBrush timeBrush = new SolidBrush(this.Colors.GraphTimeTextColor.Value);
            SolidBrush timeFrameBrush = new SolidBrush(Color.FromArgb(BackBlend, this.Colors.GraphTimeBackColor.Value));

            g.FillRectangle(timeFrameBrush, 0, 0, timeColumnWidth, clientHeight);
			
			
            // pos
            DrawPosBar(g, top0);

            // times
            Pen timeFramePen = new Pen(this.Colors.GraphTimeFrameColor.Value);
            RectangleF timeRect;
            StringFormat timeFormat = new StringFormat();

            timeFormat.Alignment = StringAlignment.Center;
            timeFormat.LineAlignment = StringAlignment.Center;
            // One label cell per row, spanning consecutive hourPos entries, so compact rows get
            // compact cells.
            for (i = 0; i < hourPos.Length - 1; i++)
            {
                timeRect = new RectangleF(top, top0 + hourPos[i], timeColumnWidth, hourPos[i + 1] - hourPos[i]);
                g.DrawRectangle(timeFramePen, timeRect.Left, timeRect.Top, timeRect.Width, timeRect.Height);
                // Hours past midnight keep counting up to 27 and wrap from 28: with StartHour 5,
                // row 19 is labelled 24 and row 23 is labelled 4.
                int h = i + StartHour;
                if (h >= 28)
                    h = h % 24;
                g.DrawString(string.Format("{0}", h), DateFont, timeBrush, timeRect, timeFormat);
            }
            timeBrush.Dispose();
            timeFrameBrush.Dispose();
            timeFramePen.Dispose();
            timeFormat.Dispose();

            // items
            DrawBox(g, top0);

            // now time
            DrawCurrentTime(g);
        }

        // items
        private void DrawBox(Graphics g, float top)
        {
            // The alpha-90 brushes and pen draw the faded box at the planned time of a shifted
            // programme.
            SolidBrush progTextBrush = new SolidBrush(this.Colors.GraphBoxTextColor.Value);
            SolidBrush progBackBrush = new SolidBrush(Color.FromArgb(BackBlend, this.Colors.GraphBoxColor.Value));
            SolidBrush advTextBrush = new SolidBrush(Color.FromArgb(90, this.Colors.GraphBoxTextColor.Value));
            SolidBrush advBackBrush = new SolidBrush(Color.FromArgb(90, this.Colors.GraphBoxColor.Value));
            Pen prgFramePen = new Pen(this.Colors.GraphBoxFrameColor.Value);
            Pen nowPen = new Pen(this.Colors.GraphPlayFrameColor.Value, 2);
            Pen advPen = new Pen(Color.FromArgb(90, this.Colors.GraphBoxFrameColor.Value));
            RectangleF rect;
            string text;
            ProgItem p;
            float _width, _height, _hourHeight;
            RectangleF plannedRect;

            _width = this.ClientSize.Width - timeColumnWidth - vscrollbar.Width - 1;

            StringFormat boxFormat = new StringFormat();
            boxFormat.Alignment = StringAlignment.Near;
            boxFormat.FormatFlags = StringFormatFlags.FitBlackBox;
            boxFormat.Trimming = StringTrimming.EllipsisCharacter;
            boxFormat.LineAlignment = StringAlignment.Near;
            foreach (ProgViewItem pvi in List)
            {
                p = pvi.Item;
                // Rows beyond the 49 table entries have no position, so those items are skipped
                // and their Rect stays empty.
                if (pvi.Y >= this.hourColumns.Length)
                    continue;

                // Height, minute offset and width all follow the start row. Example: drawing width
                // 600, 3 columns, Column 1, Min 30, row height 60: x = timeColumnWidth + 200, y =
                // hourPos[Y] + 30 + top, and a 45-minute item is 45 px tall.
                _hourHeight = hourColumns[pvi.Y] > 0 ? hourHeight : hourNullHeight;
                _height = pvi.TotalMin * _hourHeight / 60;
                if ( this.hourColumns[pvi.Y] == 0)
                    _width = this.ClientSize.Width - this.timeColumnWidth - this.vscrollbar.Width - 1;
                else
                   _width = (this.ClientSize.Width - this.timeColumnWidth - this.vscrollbar.Width - 1) / this.hourColumns[pvi.Y];
                rect = new RectangleF(pvi.Column * _width + timeColumnWidth, hourPos[pvi.Y] + pvi.Min * _hourHeight / 60 + top, _width, _height);
                // Stored before the visibility checks, so boxes scrolled out of view still carry
                // their current position for HitTest and InvalidateItem.
                pvi.Rect = rect;
                if (rect.Bottom < 0)
                continue;

                if (rect.Top > this.ClientSize.Height)
                    continue;

                // StOffset is in seconds, positive when the start moved later. Within ±4 h, the
                // range ResetLayout also reserves room for, a faded box is drawn at the planned
                // time: StOffset 600 on a 60 px row moves it up 10 px and labels it with StTime
                // minus 600 s.
                if (p.StOffset != 0)
                {
                    if ((p.StOffset <= 4 * 3600) && (p.StOffset >= -4 * 3600))
                    {
                        plannedRect = rect;
                        // StOffset / 60 is integer division, so the shift uses whole minutes.
                        plannedRect.Offset(0, -p.StOffset / 60 * _hourHeight / 60);

                    g.FillRectangle(advBackBrush, plannedRect);
                    g.DrawRectangle(advPen, plannedRect.Left, plannedRect.Top, plannedRect.Width, plannedRect.Height);

                    plannedRect.Inflate(-1, -1);
                    g.DrawString(p.StTime.AddSeconds(-p.StOffset).ToString("HH:mm ") + pvi.Text, this.ListFont, advTextBrush,
                        plannedRect, boxFormat);
                   }
               }
               // Drawn after the faded box, so the real box covers any overlap.
               g.FillRectangle(progBackBrush, rect);

                // The thicker frame marks a programme whose interval [StTime, EdTime) contains the
                // current time.
                if (pvi.Item.StTime <= DateTime.Now && DateTime.Now < pvi.Item.EdTime)
                {
                    g.DrawRectangle(nowPen, rect.Left, rect.Top, rect.Width, rect.Height);
                }
                else
                {
                    g.DrawRectangle(prgFramePen, rect.Left, rect.Top, rect.Width, rect.Height);
                }

                // A box starting above the view has its text rectangle cut to the visible part, so
                // its label stays readable at the top edge.
                if (rect.Top < 0)
                {
                    rect = new RectangleF(rect.Left, 0, rect.Width, rect.Height + rect.Top);
                }
                rect.Inflate(-1, -1);

                if (p.StOffset != 0)
                {
                    // Example: StOffset 600 gives "21:10 (+10) title"; for -300 the minus comes
                    // from the number, giving "(-5)".
                    text = p.StTime.ToString("HH:mm ") + string.Format("({0}{1}) ", p.StOffset > 0 ? "+" : "", p.StOffset / 60) + pvi.Text;
                }
                else
                {
                    text = p.StTime.ToString("HH:mm ") + pvi.Text;
                }
                g.DrawString(text, this.ListFont, progTextBrush, rect, boxFormat);
            }

            progTextBrush.Dispose();
            progBackBrush.Dispose();
            advTextBrush.Dispose();
            advBackBrush.Dispose();
            prgFramePen.Dispose();
            nowPen.Dispose();
            advPen.Dispose();
            boxFormat.Dispose();
        }

        /// <summary>
        /// Returns the first box in List order whose last-painted Rect contains the pointer pixel,
        /// using the current MousePosition rather than event coordinates.
        /// </summary>
        protected ProgViewItem HitTest()
        {
            Point pos = this.PointToClient(MousePosition);
            RectangleF rect = new RectangleF(pos.X, pos.Y, 1, 1);

            foreach (ProgViewItem pvi in List)
            {
                if (pvi.Rect.IntersectsWith(rect))
                {
                    return pvi;
                }
            }
            return null;
        }

        protected override void OnDoubleClick(EventArgs e)
        {
            this.SelectedItem = HitTest();

            base.OnDoubleClick(e);
        }

        private void InvalidateItem(ProgViewItem pvi)
        {
            if (pvi != null)
            {
                RectangleF rect = pvi.Rect;
                // One pixel is added because DrawRectangle's frame reaches one pixel past the
                // width and height.
                this.Invalidate(new Rectangle((int)rect.Left, (int)rect.Top,
                    (int)rect.Width + 1, (int)rect.Height + 1));
            }
        }

        private void DrawPosBar(Graphics g, float top)
        {
            int width = this.ClientSize.Width - vscrollbar.Width;
            SolidBrush posBrush;
            int posY;
            DateTime dt = DateTime.Now;
            int hourScale;
            float height;

            // The row comes from the hour alone, wrapped into 0–23, so it always falls in the
            // first 24 rows. Example: StartHour 5 at 02:30 gives row 21, and the bar sits half a
            // row below hourPos[21].
            hourScale = dt.Hour - StartHour;
            if (hourScale < 0)
                hourScale += 24;

            posBrush = new SolidBrush(Colors.GraphPlayFrameColor.Value);
            height = hourColumns[hourScale] > 0 ? hourHeight : hourNullHeight;
            posY = (int)(top + hourPos[hourScale] + dt.Minute * height / 60);
            // The bar spans the time column and the boxes.
            g.FillRectangle(posBrush, 0, posY - 1, width, 2);

            posBrush.Dispose();
        }

        private void DrawCurrentTime(Graphics g)
        {
            SolidBrush stringBrush = new SolidBrush(Color.Black);
            SolidBrush outlineBrush = new SolidBrush(Color.White);
            string currentTime = DateTime.Now.ToString("M/d  H:mm");
            SizeF strSize;
            int x, y;
            int posX, posY;

            strSize = g.MeasureString(currentTime, this.DateFont);
            x = (int)(ClientSize.Width - vscrollbar.Width - strSize.Width - 4);
            y = 4;
            // Only the four diagonal offsets, where both posX and posY are non-zero, get the white
            // copy, forming an outline under the black text drawn last.
            for (posY = -1; posY <= 1; posY++)
            {
                for (posX = -1; posX <= 1; posX++)
                {
                    if (posY != 0 && posX != 0)
                    {
                        g.DrawString(currentTime, this.DateFont, outlineBrush, x + posX, y+posY);
                    }
                }
            }
            g.DrawString(currentTime, this.DateFont, stringBrush, x, y);
            stringBrush.Dispose();
            outlineBrush.Dispose();
        }

        /// <summary>
        /// Rebuilds List and the row geometry from Progs; the window and current-hour marks are
        /// anchored to DateTime.Now at the time of the call.
        /// </summary>
        public void ResetLayout()
        {
            int i;
            Graphics g;
            DateTime dt;

            List.Clear();

            if (Progs == null || Progs.Count == 0)
            {
                vscrollbar.Minimum = 0;
                vscrollbar.Maximum = 0;
                vscrollbar.LargeChange = 0;
                return;

            }
            
            // Row sizes come from the fonts measured here, so font changes take effect on the next
            // ResetLayout.
            g = this.CreateGraphics();
            timeColumnWidth = g.MeasureString("0000", DateFont).Width;
            hourHeight = g.MeasureString("0", ListFont).Height * hourHeightLines + 4;
            hourNullHeight = g.MeasureString("0", DateFont).Height + 1;
            g.Dispose();

            int column;
            DateTime now = DateTime.Now;

            // The window starts at StartHour today, or yesterday when it is still before
            // StartHour: with StartHour 5, at 03:00 on day D it starts at D-1 05:00, and at 10:00
            // it starts at D 05:00.
            startTime = new DateTime(now.Year, now.Month, now.Day, StartHour, 0, 0);
            if (now.Hour < StartHour)
                startTime = startTime.AddDays(-1);
            // At 10:00 on D this yields D+2 05:00, 48 h after the start; the earlier-hour branch
            // adds three days to today's midnight. Programmes starting later are skipped.
            DateTime endTime = new DateTime(now.Year, now.Month, now.Day);
            if (now.Hour < StartHour)
            {
                endTime = endTime.Add(new TimeSpan(3, StartHour, 0, 0));
            }
            else
            {
                endTime = endTime.Add(new TimeSpan(2, StartHour, 0, 0));
            }
            DateTime maxEndTime = new DateTime(0);
            // Each slot holds the end time of the last programme placed in that column; the year-1
            // value marks it free.
            DateTime[] columnEndTime = new DateTime[99];
            DateTime resetDateTime = new DateTime(1, 1, 1);

            for (i = 0; i < columnEndTime.Length; i++)
            {
                columnEndTime[i] = resetDateTime;
            }

            for (i = 0; i < hourColumns.Length; i++)
            {
                hourColumns[i] = 0;
            }

            // maxColumn is the highest column used in the current group of overlapping programmes;
            // lastStarthour is that group's first hour row, -1 before any programme.
            int maxColumn = 0;
            
            int lastStarthour = -1;
                
            int hourRow, hour;
            foreach (ProgItem p in Progs)
            {
                if (p.EdTime < startTime)
                    continue; // 古すぎ
                if (p.StTime > endTime)
                    continue; // 新しすぎ
                if (p.StTime == p.EdTime)
                    continue;

                column = -1;

                // カラム割り当て
                DateTime itemStart = p.StTime;
                if (p.StTime < startTime)
                {
                    // A programme that began before the window is placed from the window start;
                    // the shared ProgItem keeps its own start time.
                    itemStart = startTime;
                }

                dt = p.StTime;
                DateTime edt = p.EdTime;
                // Within ±4 h the column is reserved for the faded box as well: a late start
                // reserves from the planned start, and an early start (StOffset -600) keeps the
                // column busy 10 minutes past EdTime.
                if ((p.StOffset != 0) && (p.StOffset <= 4 * 3600) && (p.StOffset >= -4 * 3600))
                {
                    if (p.StOffset > 0)
                    {
                        dt = p.StTime.AddSeconds(-p.StOffset);
                    }
                    else
                    {
                        edt = p.EdTime.AddSeconds(-p.StOffset);
                    }
                }
                if (dt < startTime)
                    dt = startTime;
                // First fit: the lowest column whose last programme ended by dt. Example: A
                // 20:00–21:00 takes column 0, B 20:30–21:30 takes 1, C 21:00–22:00 takes 0 again;
                // results depend on the order of Progs.
                for (i = 0; i < columnEndTime.Length; i++)
                {
                    if (columnEndTime[i] <= dt)
                    {
                        columnEndTime[i] = edt;
                        column = i;
                        break;
                    }
                }

                // With all 99 columns busy, the programme is dropped.
                if (column == -1)
                    continue;

                if (column > maxColumn)
                	maxColumn = column;
                // Column 0 together with every other column having ended by dt means nothing
                // running overlaps this programme, so the previous group is closed: its rows up to
                // the hour holding its last end get at least maxColumn + 1 columns. The 1 ms keeps
                // an end exactly on the hour, such as 22:00 with StartHour 5, in row 16.
                if ( column == 0 )
                {
                	for (i = 1; i < columnEndTime.Length; i++)
                	{
                		if (columnEndTime[i] > dt)
                			break;
                	}
                	if ( i == columnEndTime.Length)
                	{
                        if (lastStarthour != -1)
                        {
                            //前か今のどちらか一方でしか番組がない時間帯
                            hourRow = (int)(maxEndTime.AddMilliseconds(-1) - this.startTime).TotalHours;
                            for (hour = lastStarthour; hour <= hourRow && hour < hourColumns.Length; hour++)
                            {
                                if (hour >= 0 && hourColumns[hour] < maxColumn + 1)
                                {
                                    hourColumns[hour] = maxColumn + 1;
                                }
                            }
                            maxColumn = column;
                        }
                        lastStarthour = (int)(dt - this.startTime).TotalHours;
                	}
                }
                
                // Keeps the group start at the earliest row any member reaches, including a
                // planned start moved earlier by StOffset.
                hourRow = (int)(dt - this.startTime).TotalHours;
                if (hourRow < lastStarthour)
                    lastStarthour = hourRow;

                // Row and minute use itemStart, the real start clamped to the window, not the
                // reserved dt.
                hourRow = (int)((itemStart - this.startTime).TotalHours);
                // Example: Title "News", Count "3", SubTitle "Ep", ChName "X" give "News #3
                // Ep(X)"; a leading '!' in the comment is dropped.
                string s = p.Title;
                if (p.SubTitle != "")
                {
                    if (p.SubTitle.Substring(0, 1) == "^")
                    {
                        s = p.SubTitle.Substring(1);
                    }
                    else
                    {
                        if (p.Count != "")
                        {
                            s = s + " #" + p.Count;
                        }
                        s = s + " " + p.SubTitle;
                    }
                }
                else if (p.Count != "")
                {
                    s = s + " #" + p.Count;
                }
                if (p.ChName != "")
                {
                    s = s + "(" + p.ChName + ")";
                }
                if (p.ProgComment != "")
                {
                    if (p.ProgComment[0] == '!')
                    {
                        s = s + " " + p.ProgComment.Substring(1);
                    }
                    else
                    {
                        s = s + " " + p.ProgComment;
                    }
                }
                // A 30-minute programme that began 10 minutes before the window gets row 0, Min 0
                // and TotalMin 20.
                TimeSpan dlen = p.EdTime - itemStart;
                ProgViewItem pvi = new ProgViewItem(column, hourRow, itemStart.Minute, Convert.ToInt32(dlen.TotalMinutes), s, Color.Empty,p);
                // Uses EdTime without the StOffset extension.
                if (p.EdTime > maxEndTime)
                    maxEndTime = p.EdTime;
                List.Add(pvi);
				
            }
            // The last group is never closed inside the loop, so once any programme was placed
            // its hour rows get their column count here.
            if (List.Count != 0)
            {
                //最後の時間
                hourRow = (int)(maxEndTime.AddMilliseconds(-1) - this.startTime).TotalHours;
                for (hour = lastStarthour; hour <= hourRow && hour < hourColumns.Length; hour++)
                {
                    if (hourColumns[hour] < maxColumn + 1)
                    {
                        hourColumns[hour] = maxColumn + 1;
                    }
                }
            }
            // Occupied rows take hourHeight and others hourNullHeight; the loop leaves hourPos[48]
            // equal to the total content height.
            float rowTop = 0;
            for (i = 0; i < hourPos.Length; i++)
            {
                hourPos[i] = rowTop;
                if (hourColumns[i] > 0)
                {
                    rowTop += this.hourHeight;
                }
                else
                {
                    rowTop += this.hourNullHeight;
                }
            }
            
            vscrollbar.Minimum = 0;
            vscrollbar.Maximum = Convert.ToInt32(hourPos[hourPos.Length - 1]);
            vscrollbar.LargeChange = this.ClientSize.Height;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            // A zero client height, such as when minimised, is not stored as the page size.
            if (this.ClientSize.Height > 0)
            {
                vscrollbar.LargeChange = this.ClientSize.Height;
            }
            this.Invalidate();
        }

        /// <summary>
        /// Left empty because OnPaint covers the whole client area from the buffer, so no separate
        /// erase pass is needed.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        private Bitmap offScreenBuf;
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g;

            // The buffer is reallocated only when the client size changes; the finished frame is
            // copied to the screen in one DrawImage.
            if( this.offScreenBuf == null)
                this.offScreenBuf = new Bitmap(this.ClientSize.Width, this.ClientSize.Height);
            else
            {
                if ( this.offScreenBuf.Width != this.ClientSize.Width || this.offScreenBuf.Height != this.ClientSize.Height )
                {
                    this.offScreenBuf.Dispose();
                    this.offScreenBuf = new Bitmap(this.ClientSize.Width, this.ClientSize.Height);
                }
            }

            g = Graphics.FromImage(this.offScreenBuf);
            Draw(g, this.ClientSize.Width - vscrollbar.Width, this.ClientSize.Height);

            g.Dispose();
            
            e.Graphics.DrawImage(this.offScreenBuf, 0,0);
        }

        public void AutoScroll()
        {
            int hourScale = DateTime.Now.Hour - StartHour;
            if (hourScale < 0)
                hourScale += 24;

            // Scrolls so the current-hour row (chosen as in DrawPosBar) sits a fifth of the view
            // below the top, or 100 px when the page size is under 10. Example: page 500 px, row
            // at 1200 gives 1100.
            if (vscrollbar.LargeChange < 10)
            {
                hourScale = Convert.ToInt32(hourPos[hourScale] - 100);
            }
            else
            {
                hourScale = Convert.ToInt32(hourPos[hourScale] - vscrollbar.LargeChange / 5);
            }
            Scroll(hourScale);
        }

        /// <summary>
        /// Returning true for every key routes arrow keys to OnKeyDown instead of focus navigation.
        /// </summary>
        protected override bool IsInputKey(Keys KeyData)
        {
            return true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
            case Keys.Down:
                // Each press moves by two compact-row heights.
                Scroll(vscrollbar.Value + (int)hourNullHeight * 2);
                break;
            case Keys.Up:
                Scroll(vscrollbar.Value - (int)hourNullHeight * 2);
                break;
            }
        }

        protected void Scroll(int newPos)
        {

            if (newPos < vscrollbar.Minimum)
            {
                newPos = vscrollbar.Minimum;
            }
            // The upper clamp keeps the last page full; a scroll bar cannot reach Maximum -
            // LargeChange + 1 from user input anyway. Content shorter than the view stays at
            // Minimum.
            if (newPos > vscrollbar.Maximum - vscrollbar.LargeChange)
            {
                newPos = Math.Max(vscrollbar.Minimum, vscrollbar.Maximum - vscrollbar.LargeChange);
            }
            if (newPos != vscrollbar.Value)
                vscrollbar.Value = newPos;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // One wheel notch of Delta 120 moves 60 px; rolling away from the user (positive
            // Delta) scrolls up.
            this.Scroll(vscrollbar.Value - e.Delta / 2);
        }

        public void SetBackImage(string filename)
        {
            if (filename != null && System.IO.File.Exists(filename))
            {
                // The same name already shown is not reloaded.
                if (backImageFileName != filename)
                {
                    try
                    {
                    Image oldImage = this.BackgroundImage;
                    // The new image is assigned before the old one is disposed, so BackgroundImage
                    // never refers to a disposed image.
                    this.BackgroundImage = new Bitmap(filename);
                    if (oldImage != null)
                        oldImage.Dispose();
                
                    }
                    catch
                    {
                        // On a load failure the old image stays, and the name is cleared so a
                        // later call with the same file retries.
                        filename = "";
                    }
                }
                backImageFileName = filename;
            }
            else
            {
                // A null or missing file removes and disposes the current image.
                if (this.BackgroundImage != null)
                {
                    this.BackgroundImage.Dispose();
                    this.BackgroundImage = null;
                }
                backImageFileName = "";
            }
        }
    }
}
