/*
 * Helpers for WinForms tests: each form runs on its own STA thread, and its exceptions are
 * rethrown to the test. Private members are reached by reflection, and modal dialogs are driven
 * from a timer. Standard error is redirected to a file to collect native-call log lines.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlsaLor.Tests
{
	/// <summary>
	/// フォームを操作するテスト用の補助
	/// </summary>
	static class Ui
	{
		public static string DataFile
		{
			get { return Path.Combine(Application.StartupPath, "syobocalPop.dat"); }
		}

		/// <summary>メッセージを処理しながら条件が成り立つまで待つ</summary>
		public static bool Pump(Func<bool> until, int ms)
		{
			DateTime end = DateTime.Now.AddMilliseconds(ms);
			// Returns true as soon as until holds and false once ms milliseconds pass; each round
			// handles pending messages and sleeps 10 ms.
			while (!until())
			{
				if (DateTime.Now > end)
					return false;
				Application.DoEvents();
				Thread.Sleep(10);
			}
			return true;
		}

		public static object Get(object o, string name)
		{
			// Finds instance fields only, public or not; an unknown name gives a null field and a
			// NullReferenceException.
			return o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
		}

		public static object Call(object o, string name, params object[] args)
		{
			// Finds only non-public instance methods; exceptions from the method come wrapped in
			// TargetInvocationException.
			return o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, args);
		}

		/// <summary>
		/// MainForm はスレッドに名前を付けるので、フォームごとに新しい STA スレッドで動かす
		/// </summary>
		public static void Run(Action body)
		{
			ExceptionDispatchInfo error = null;
			Thread t = new Thread(delegate()
			{
				try
				{
					body();
				}
				catch (Exception e)
				{
					// Captured so that Throw on the test thread keeps the original stack trace.
					error = ExceptionDispatchInfo.Capture(e);
				}
			});
			t.SetApartmentState(ApartmentState.STA);
			t.Start();
			t.Join();
			if (error != null)
				error.Throw();
		}

		/// <summary>設定ファイルのない状態で MainForm を作って表示し、body の後で閉じる</summary>
		public static void WithMainForm(Action<MainForm> body)
		{
			Run(delegate
			{
				MainForm f = NewMainForm();
				f.Show();
				try
				{
					body(f);
				}
				finally
				{
					f.Close();
				}
			});
		}

		/// <summary>設定ファイルのない状態で MainForm を作る</summary>
		public static MainForm NewMainForm()
		{
			// Deleting a missing file does nothing, so this also works when no data file exists
			// yet.
			File.Delete(DataFile);
			return new MainForm();
		}

		public static MenuItem Menu(Form f, int top, int sub)
		{
			return f.Menu.MenuItems[top].MenuItems[sub];
		}

		/// <summary>
		/// モーダルで開くダイアログを、表示されてから操作する。act の例外は閉じた後に Check で投げる。
		/// </summary>
		public static DialogDriver OnDialog<T>(Action<T> act) where T : Form
		{
			DialogDriver driver = new DialogDriver();
			System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
			t.Interval = 200;
			// The tick runs on the UI thread, also inside the modal dialog's message loop; it
			// waits until a T form is open and visible.
			t.Tick += delegate
			{
				T d = Application.OpenForms.OfType<T>().FirstOrDefault();
				if (d == null || !d.Visible)
					return;
				// Stopped before act so that a slow act is not entered again on the next tick.
				t.Stop();
				try
				{
					act(d);
				}
				catch (Exception e)
				{
					driver.Error = ExceptionDispatchInfo.Capture(e);
					// Closing the dialog lets the blocked menu click return so that Check can
					// report the failure.
					d.Close();
				}
			};
			t.Start();
			return driver;
		}

		public class DialogDriver
		{
			public ExceptionDispatchInfo Error;

			public void Check()
			{
				if (Error != null)
					Error.Throw();
			}
		}

		public static ProgItem Prog(DateTime start, DateTime end)
		{
			ProgItem p = new ProgItem();
			p.StTime = start;
			p.EdTime = end;
			p.Title = "番組";
			p.ChName = "ch";
			p.SubTitle = p.Count = p.ProgComment = "";
			return p;
		}

		public static AlertMessage Alert(string type, string message)
		{
			AlertMessage am = new AlertMessage();
			am.Type = type;
			am.Message = message;
			am.Time = DateTime.Now;
			return am;
		}

		[DllImport("libc")]
		static extern int dup(int fd);
		[DllImport("libc")]
		static extern int dup2(int fd, int fd2);
		[DllImport("libc")]
		static extern int open(string path, int flags, int mode);
		[DllImport("libc")]
		static extern int close(int fd);

		/// <summary>stubs/ の代役が標準エラーに書く行を集める</summary>
		public static string CaptureStderr(Action action)
		{
			string path = Path.GetTempFileName();
			// Keeps a copy of descriptor 2 so standard error can be restored afterwards.
			int saved = dup(2);
			int fd = open(path, 0x241, 420);	// O_WRONLY | O_CREAT | O_TRUNC, 0644
			dup2(fd, 2);
			// Descriptor 2 now refers to the file, so the extra descriptor is no longer needed.
			close(fd);
			try
			{
				action();
			}
			finally
			{
				// Restored in finally so a failing action does not leave standard error
				// redirected.
				dup2(saved, 2);
				close(saved);
			}
			return File.ReadAllText(path);
		}
	}
}
