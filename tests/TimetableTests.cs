/*
 * Builds a ProgView inside a shown form on the UI thread, feeds it programmes timed from the
 * broadcast day's start, and draws it once to a bitmap. It then inspects the resulting
 * ProgViewItem list. The test checks that a programme ending before the day is dropped and that
 * overlapping programmes split one row's width in half. It also checks that the tooltip strips a
 * leading caret and that a view taller than its content never scrolls.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AlsaLor.Tests
{
	public class TimetableTests
	{
		[Fact]
		public void OverlappingProgrammesShareTheirHourRowSideBySideAndTooltipDropsCaret()
		{
			Ui.Run(delegate
			{
				Form host = new Form();
				host.ClientSize = new Size(600, 400);
				ProgView pv = new ProgView();
				pv.Dock = DockStyle.Fill;
				pv.Colors = new ColorSettings();
				host.Controls.Add(pv);
				host.Show();
				try
				{
					DateTime day = AlsazaCalAg.TimeToStartTime(DateTime.Now);	// 放送日の 05:00
					// This ends an hour before the day starts, so it must be absent from the
					// laid-out list.
					ProgItem old = Ui.Prog(day.AddHours(-3), day.AddHours(-1));
					ProgItem morning = Ui.Prog(day.AddHours(2), day.AddHours(2.5));
					ProgItem shifted = Ui.Prog(day.AddHours(3).AddMinutes(10), day.AddHours(3).AddMinutes(40));
					shifted.StOffset = 600;
					// a runs 10:00–10:30 and b runs 10:15–10:45, so they overlap and share the
					// 10:00 row.
					ProgItem a = Ui.Prog(day.AddHours(5), day.AddHours(5.5));
					ProgItem b = Ui.Prog(day.AddHours(5.25), day.AddHours(5.75));
					b.SubTitle = "^劇場版 特別編";
					pv.Progs = new ArrayList(new ProgItem[] { old, morning, shifted, a, b });
					pv.ResetLayout();
					using (Bitmap bmp = new Bitmap(pv.ClientSize.Width, pv.ClientSize.Height))
					using (Graphics g = Graphics.FromImage(bmp))
						pv.Draw(g, bmp.Width, bmp.Height);

					ProgViewItem[] items = pv.List.Cast<ProgViewItem>().ToArray();
					Assert.Equal(new ProgItem[] { morning, shifted, a, b }, items.Select(i => i.Item));
					// Row 3 is the hour starting three hours after the day start, and Min 10 is
					// the start minute, unchanged by StOffset.
					Assert.Equal(3, items[1].Y);
					Assert.Equal(10, items[1].Min);

					RectangleF full = items[0].Rect, left = items[2].Rect, right = items[3].Rect;
					// Each half keeps a full item's height, the right half gets half its width,
					// and the halves meet edge to edge.
					Assert.Equal(full.Height, left.Height, 2);
					Assert.Equal(full.Height, right.Height, 2);
					Assert.Equal(full.Width / 2, right.Width, 2);
					Assert.Equal(left.Right, right.Left, 2);
					Assert.True(right.Right <= pv.ClientSize.Width);

					// The cursor is put over the centre of b's rectangle, since the event passed
					// to OnMouseMove carries zero coordinates.
					Cursor.Position = pv.PointToScreen(Point.Round(new PointF(right.X + right.Width / 2, right.Y + right.Height / 2)));
					Ui.Call(pv, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 0, 0, 0));
					string tip = ((ToolTip)Ui.Get(pv, "tip")).GetToolTip(pv);
					// The subtitle appears on its own line with its leading caret removed.
					Assert.Contains("\r\n劇場版 特別編", tip);

					// 内容より高い表示では、キーでもホイールでもスクロールしない
					pv.Dock = DockStyle.None;
					// At 3000 pixels the view is taller than all rows, so the scroll value must
					// stay 0.
					pv.Size = new Size(600, 3000);
					pv.ResetLayout();
					Ui.Call(pv, "OnKeyDown", new KeyEventArgs(Keys.Down));
					Ui.Call(pv, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, -120));
					pv.AutoScroll();
					Assert.Equal(0, ((ScrollBar)Ui.Get(pv, "vscrollbar")).Value);
				}
				finally
				{
					host.Close();
				}
			});
		}
	}
}
