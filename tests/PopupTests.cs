/*
 * Drives MainForm's programme popup and alert window through the menu, the timer handler,
 * AddAlertMessage and the hotkey message. Results are read from the windows' item lists and from
 * the native-call lines that Ui.CaptureStderr collects. Covers which programmes are listed and
 * where, how alerts are delayed and cut to PopupLineMax, when sounds play, and hotkey registration
 * at start.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AlsaLor.Tests
{
	public class PopupTests
	{
		static ArrayList Progs(MainForm f)
		{
			return ((AlsazaCalAg)Ui.Get(f, "cal")).Progs;
		}

		/// <summary>番組の開始時刻に来たときの timer1 の一回</summary>
		static void ReachStartTime(MainForm f)
		{
			// Moving the private nextCheckTime a second into the past makes the following
			// timer1_Tick treat the check time as reached.
			f.GetType().GetField("nextCheckTime", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(f, DateTime.Now.AddSeconds(-1));
			Ui.Call(f, "timer1_Tick", null, EventArgs.Empty);
		}

		[Fact]
		public void ProgrammePopupShowsProgrammesNotEndedWithinADayAtChosenCorner()
		{
			Ui.WithMainForm(delegate(MainForm f)
			{
				Ui.Menu(f, 2, 0).PerformClick();	// ヘルプ → ポップアップのテスト
				// With no programmes, the popup test leaves the window hidden.
				Assert.False(f.popupWindow.Visible);

				DateTime now = DateTime.Now;
				ProgItem onAir = Ui.Prog(now.AddMinutes(-10), now.AddMinutes(20));
				ProgItem soon = Ui.Prog(now.AddMinutes(10), now.AddMinutes(40));
				// Ended, on air, starting in 10 minutes, zero-length in 15 minutes, and starting
				// in 25 hours.
				Progs(f).AddRange(new ProgItem[] {
					Ui.Prog(now.AddMinutes(-60), now.AddMinutes(-10)), onAir, soon,
					Ui.Prog(now.AddMinutes(15), now.AddMinutes(15)), Ui.Prog(now.AddHours(25), now.AddHours(26)) });
				// onAir has already started, so the next check is soon's start minus
				// PreNotifyMinutes; with the default of 5, that is 5 minutes from now.
				Assert.Equal(soon.StTime.AddMinutes(-f.Settings.PreNotifyMinutes), f.GetNextCheckTime());

				f.Settings.PopupLoc = PopupLocation.LeftUp;
				Ui.Menu(f, 2, 0).PerformClick();
				Assert.True(f.popupWindow.Visible);
				// Only the on-air and upcoming programmes are listed; the ended, zero-length and
				// 25-hour ones are left out.
				Assert.Equal(new object[] { onAir, soon }, f.popupWindow.ProgItems.ToArray());
				Assert.Equal(new Point(4, 4), f.popupWindow.Location);
			});
		}

		static string[] Messages(MainForm f)
		{
			return f.alertWindow.ProgItems.Cast<AlertMessage>().Select(m => m.Message).ToArray();
		}

		[Fact]
		public void AlertsMergeAfterDelayKeepNewestSysmsgAtOnceUpdateRestartsCheck()
		{
			Ui.WithMainForm(delegate(MainForm f)
			{
				f.Settings.PopupLineMax = 2;
				string log = Ui.CaptureStderr(delegate
				{
					for (int i = 1; i <= 3; i++)
						Ui.Call(f, "AddAlertMessage", Ui.Alert("msg", "m" + i));
				});
				// Ordinary messages are not shown at once: there is no window yet, and it appears
				// within the 3-second wait holding only the last PopupLineMax (2) messages.
				Assert.DoesNotContain("SetWindowPos", log);
				Assert.Null(f.alertWindow);
				Assert.True(Ui.Pump(() => f.alertWindow != null && f.alertWindow.Visible, 3000));
				Assert.Equal(new string[] { "m2", "m3" }, Messages(f));

				log = Ui.CaptureStderr(delegate { Ui.Call(f, "AddAlertMessage", Ui.Alert("sysmsg", "接続")); });
				// A sysmsg alert shows the window at once and pushes out the oldest line, m2.
				Assert.Contains("user32 SetWindowPos", log);
				Assert.Equal(new string[] { "m3", "接続" }, Messages(f));

				Timer check = (Timer)Ui.Get(f, "autoCheckTimer");
				// An update alert is neither listed nor shown; instead autoCheckTimer is enabled
				// with a 30-second interval.
				log = Ui.CaptureStderr(delegate { Ui.Call(f, "AddAlertMessage", Ui.Alert("update", "更新")); });
				Assert.DoesNotContain("SetWindowPos", log);
				Assert.Equal(30000, check.Interval);
				Assert.True(check.Enabled);
				Assert.Equal(new string[] { "m3", "接続" }, Messages(f));
			});
		}

		[Fact]
		public void SoundsPlayOnlyWhenPlaySoundIsOn()
		{
			Ui.WithMainForm(delegate(MainForm f)
			{
				DateTime now = DateTime.Now;
				Progs(f).Add(Ui.Prog(now.AddMinutes(-1), now.AddMinutes(30)));
				// The temporary files exist, so the logged lines report exists=yes.
				f.Settings.SoundNotify = Path.GetTempFileName();
				f.Settings.SoundAlert = Path.GetTempFileName();
				string log = Ui.CaptureStderr(delegate
				{
					// With PlaySound off, neither reaching a start time nor a sysmsg alert makes a
					// sound.
					f.Settings.PlaySound = false;
					ReachStartTime(f);
					Ui.Call(f, "AddAlertMessage", Ui.Alert("sysmsg", "a"));
					f.Settings.PlaySound = true;
					Ui.Menu(f, 2, 0).PerformClick();	// ポップアップのテストは音を出さない
					ReachStartTime(f);
					Ui.Call(f, "AddAlertMessage", Ui.Alert("sysmsg", "b"));
				});
				Assert.True(f.popupWindow.Visible);
				string[] sounds = log.Split('\n').Where(l => l.StartsWith("winmm sndPlaySoundA")).ToArray();
				// Exactly two sound lines: the notify sound from reaching the start time, then the
				// alert sound from the sysmsg.
				Assert.Equal(2, sounds.Length);
				Assert.StartsWith("winmm sndPlaySoundA file=" + f.Settings.SoundNotify + " exists=yes", sounds[0]);
				Assert.StartsWith("winmm sndPlaySoundA file=" + f.Settings.SoundAlert + " exists=yes", sounds[1]);
			});
		}

		[Fact]
		public void HotkeyIsRegisteredAtStartAndShowsBothPopups()
		{
			Ui.Run(delegate
			{
				// The first form saves Ctrl+Shift+A on close; the second form loads it and
				// registers the hotkey while being created and shown.
				MainForm first = Ui.NewMainForm();
				first.Settings.PopupHotKey = 'A';
				first.Settings.PopupHotKeyMod = 6;	// Ctrl + Shift
				first.Show();
				first.Close();
			});
			Ui.Run(delegate
			{
				MainForm f = null;
				string log = Ui.CaptureStderr(delegate
				{
					f = new MainForm();
					f.Show();
				});
				try
				{
					Assert.Contains("user32 RegisterHotKey hwnd=", log);
					// 0x41 is the character code of 'A'.
					Assert.Contains("modifiers=0x6 key=0x41", log);

					Progs(f).Add(Ui.Prog(DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(30)));
					((ArrayList)Ui.Get(f, "alertList")).Add(Ui.Alert("msg", "x"));
					Message m = Message.Create(f.Handle, 0x0312, IntPtr.Zero, IntPtr.Zero);	// WM_HOTKEY
					f.PreFilterMessage(ref m);
					// The first hotkey message shows both the programme popup and the alert
					// window.
					Assert.True(f.popupWindow.Visible && f.alertWindow.Visible);
					// 表示中なら隠す側に回り、何も表示し直さない
					log = Ui.CaptureStderr(delegate { f.PreFilterMessage(ref m); });
					Assert.DoesNotContain("SetWindowPos", log);
				}
				finally
				{
					f.Close();
				}
			});
		}
	}
}
