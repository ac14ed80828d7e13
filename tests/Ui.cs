using System;
using System.IO;
using System.Reflection;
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
			return o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
		}

		public static object Call(object o, string name, params object[] args)
		{
			return o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, args);
		}

		/// <summary>設定ファイルのない状態で MainForm を作る</summary>
		public static MainForm NewMainForm()
		{
			File.Delete(DataFile);
			return new MainForm();
		}

		public static MenuItem Menu(Form f, int top, int sub)
		{
			return f.Menu.MenuItems[top].MenuItems[sub];
		}
	}
}
