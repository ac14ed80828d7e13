/*
 * Fetches schedule pages from a list of servers on a background thread and turns them into one
 * list of programme items. CheckStart copies Servers into runQueue and starts CheckThread.
 * CheckThread requests each URL and stores any changed page in NewPage and NewLastUpdate; if
 * anything changed, it calls UpdateProgs on that same thread. UpdateProgs rebuilds Progs from
 * every server's page while holding locks on Progs and then Servers, and falls back to the stored
 * page when a new one fails to parse. It then raises NotifyUpdateProgsEvent, while status text
 * goes out through NotifyMessageEvent.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using PeldeNo;

//=============================================================================
namespace AlsaLor
{
    /// <summary>
    /// しょぼいカレンダークラス
    /// </summary>
    public class AlsazaCalAg
    {
        /// <summary>
        /// ServerInfo entries, assigned from outside the class; CheckStart, UpdatePage and
        /// UpdateProgs each lock this list before using it.
        /// </summary>
        public ArrayList Servers;

        /// <summary>
        /// Copy of Servers taken when a check starts, so CheckThread can walk it without holding
        /// the Servers lock.
        /// </summary>
        private ArrayList runQueue;

        /// <summary>
        /// ProgItem list that UpdateProgs clears and refills while holding its lock; a reader that
        /// also locks it sees either the old list or the complete new one.
        /// </summary>
        public ArrayList Progs;

        // バックグラウンドスレッド。
        private Thread checkThread;

        private string userID;
        /// <summary>
        /// Invoked directly by CheckThread and UpdateProgs, so a handler has to be attached before
        /// CheckStart is called.
        /// </summary>
        private NotifyMessageCallback notifyMessage;
        /// <summary>
        /// The Synchronized accessors lock this instance while a handler is combined or removed.
        /// </summary>
        public event NotifyMessageCallback NotifyMessageEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add{notifyMessage += value;}
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove{notifyMessage -= value;}
        }
        /// <summary>
        /// Raised at the end of UpdateProgs only when a handler is attached; it runs on the thread
        /// that called UpdateProgs, which after a check is the check thread.
        /// </summary>
        private NotifyUpdateProgsCallback notifyUpdateProgs;
        public event NotifyUpdateProgsCallback NotifyUpdateProgsEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add{notifyUpdateProgs += value;}
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove{notifyUpdateProgs -= value;}
        }



        //--------------------------------------------------
        /// <summary>
        /// デフォルトコンストラクタ
        /// </summary>
        public AlsazaCalAg()
        {
            runQueue = new ArrayList();
            Progs = new ArrayList();

            // This thread is never started; it only gives CheckStart and Stop a thread whose
            // IsAlive is false before the first check.
            checkThread = new Thread(new ThreadStart(this.CheckThread));
        }

        //--------------------------------------------------
        /// <summary>
        /// デストラクタ。
        /// </summary>
        ~AlsazaCalAg()
        {
        }

        //--------------------------------------------------------------------------
        /// <summary>
        /// リストのクリア
        /// </summary>
        public void ClearList()
        {
        }

        //--------------------------------------------------------------------------
        /// <summary>
        /// しょぼいカレンダー／AlsazaCal.jpの新着情報を取得／スケジュールの取得
        /// </summary>
        /// <param name="userID">ユーザーID</param>
        /// <returns>0 正常</returns>
        public int CheckStart(String userID)
        {
            // CheckThread reads the ID when it builds each URL, so it is stored before the thread
            // starts.
            this.userID = userID;

            // Each call toggles the check: it starts one if none is running and stops the running
            // one otherwise.
            if (checkThread.IsAlive==false)
            {
                // チェックスレッドが停止していたら、開始する
                runQueue.Clear();
                // Servers must be assigned before the first call; the lock keeps the other locked
                // users out during the copy.
                lock(Servers)
                {
                    foreach(ServerInfo si in Servers)
                    {
                        runQueue.Add(si);
                    }
                }
                // A finished Thread cannot be restarted, so every check gets a new one.
                checkThread = new Thread(new ThreadStart(this.CheckThread));
                checkThread.Name="CheckThread";
                checkThread.Start();
            }
            else
            {
                // チェックスレッド動作中は、停止させる。
                checkThread.Abort();	// チェックスレッドの停止
                // Join blocks until the aborted thread has ended, so the next call sees IsAlive
                // false and can start a new check.
                checkThread.Join();		// 停止完了まで待つ
            }
            // Returns 0 in both branches.
            return 0;
        }

        //--------------------------------------------------------------------------
        /// <summary>
        /// チェックスレッド
        /// </summary>
        public void CheckThread()
        {
            bool needUpdateProgs = false;

            // Sent with each request as "name ver.version", built from the application's assembly
            // information.
            string UserAgent = Application.ProductName+" ver."+Application.ProductVersion;

            try
            {
                foreach(ServerInfo svr in runQueue)
                {
                    string tmpPage = "";
                    string url = svr.Url;
                    // A null or blank ID leaves the URL unchanged; ID "abc" appends "?usr=abc".
                    if(userID!=null && userID.Trim().Length>0)
                    {
                        url += "?usr="+userID;
                    }
                    notifyMessage(String.Format("チェック中: {0}", url));
                    // Passed by ref: GetWebPage receives the stored time, and whatever it leaves
                    // there becomes the new last-update time.
                    DateTime lastDate = svr.LastUpdate;
                    HttpStatusCode code = Syoboi.GetWebPage(url, ref tmpPage, UserAgent, ref lastDate);

                    // OK is handled as a changed page and NotModified as no change; any other code
                    // is reported with tmpPage as the message text.
                    if(code == HttpStatusCode.OK)
                    {
                        //成功 
                        notifyMessage(String.Format("更新あり: {0}", url));
                        System.Threading.Thread.Sleep(1500);         // 1.5秒待つ
                        // The result goes to NewPage rather than Page, so UpdateProgs can keep the
                        // old page if the new one fails to parse.
                        svr.NewLastUpdate = lastDate;
                        svr.NewPage = tmpPage;
                        needUpdateProgs = true;
                    }
                    else
                    {
                        //失敗
                        switch(code)
                        {
                            case HttpStatusCode.NotModified:	// 未更新
                                notifyMessage(String.Format("更新なし: {0}", url));
                                System.Threading.Thread.Sleep(1500);         // 1.5秒待つ
                                break;

                            default:

                                notifyMessage(String.Format("{0}: {1}", tmpPage, url));

                                System.Threading.Thread.Sleep(3000);         // 3秒待つ
                                break;
                        }
                    }
                }
            }
            catch(ThreadAbortException)
            {
                // An abort from CheckStart or Stop ends the loop early; servers already checked
                // keep the NewPage they received.
                System.Diagnostics.Trace.WriteLine("Abort:CheckThread");
            }
            DateTime d = DateTime.Now;
            notifyMessage("チェック終了("+ d.ToString("yyyy/MM/dd HH:mm:ss") +")");
            // UpdateProgs runs only if at least one server answered OK during this pass.
            if (needUpdateProgs)
            {
                UpdateProgs();
            }
        }

        /// <summary>
        /// Replaces the stored page of the first server whose Url matches exactly; NewPage and
        /// LastUpdate are left alone, and an unknown URL changes nothing. The page is parsed at the
        /// next UpdateProgs.
        /// </summary>
        public void UpdatePage(string url, string page)
        {
            lock (Servers)
            {
                foreach (ServerInfo svr in Servers)
                {
                    if (svr.Url == url)
                    {
                        svr.Page = page;
                        break;
                    }
                }
            }
        }

        #region プログラム情報の更新
        //--------------------------------------------------------------------------
        /// <summary>
        /// プログラム情報の更新
        /// </summary>
        public void UpdateProgs()
        {
            Trace.WriteLine(Thread.CurrentThread.Name + ">UpdateProgs");
            string title;
            string homePage;

            // Lock order is Progs, then Servers; other code that takes both must keep the same
            // order or the two threads can block each other.
            lock (Progs)
            {
                lock (Servers)
                {
                    // Progs is rebuilt from scratch, so the pages of all servers, changed or not,
                    // are parsed again in Servers order.
                    Progs.Clear();
                    foreach (ServerInfo si in Servers)
                    {
                        bool ret;
                        // A non-null NewPage is a change fetched by CheckThread and not yet
                        // adopted; if it fails to parse, it stays set and is tried again on the
                        // next UpdateProgs.
                        if (si.NewPage != null)
                        {
                            ret = UpdateProgs_sub(si.NewPage, out title, out homePage);
                            if (ret)	// 成功
                            {
                                // Only a page that parsed completely is adopted: it replaces Page,
                                // its time becomes LastUpdate, and NewPage is cleared.
                                si.Page = si.NewPage;
                                si.LastUpdate = si.NewLastUpdate;
                                si.NewPage = null;
                            }
                            else        // 失敗
                            {
                                // 古いページを使用して再試行
                                ret = UpdateProgs_sub(si.Page, out title, out homePage);
                            }
                        }
                        else
                        {
                            // With no pending change, the stored page is parsed; a null Page makes
                            // UpdateProgs_sub return false.
                            ret = UpdateProgs_sub(si.Page, out title, out homePage);
                        }

                        // Reached when no page of this server parsed. UpdateProgs_sub has already
                        // removed any items it added, and the stored page and time are reset here.
                        if (ret == false)
                        {
                            notifyMessage("エラー: " + si.Url + "は正常に読み込めませんでした");
                            System.Threading.Thread.Sleep(2000);         // 2秒待つ
                            si.Page = null;
                            si.LastUpdate = new DateTime();
                        }
                        // Title and HomePage come from the last parse attempt; it can fill them
                        // from the syobocal element before failing, and leaves them empty when
                        // that element is absent.
                        si.Title = title;
                        si.HomePage = homePage;
                    }
                }
            }
            if(notifyUpdateProgs!=null)
            {
                notifyUpdateProgs();
            }
        }

        /// <summary>
        /// Items are added to Progs as they are read; a parse that fails partway takes the items
        /// read so far out again and returns false.
        /// </summary>
        private bool UpdateProgs_sub(string page, out string title, out string homePage)
        {
            title="";
            homePage="";
            // A null page adds nothing and reports failure, which UpdateProgs handles like a parse
            // error.
            if (page == null) return false;
            // Items from earlier servers are already in Progs; firstItem marks where this page's
            // items begin.
            int firstItem = Progs.Count;
            StringReader sr = new StringReader(page);
            XmlTextReader reader = new XmlTextReader(sr);
            // With no resolver, external DTDs or entities referenced by the page are not fetched.
            reader.XmlResolver = null;
            try
            {
                while (reader.Read())
                {
                    // SPNAME and url on the opening syobocal element become the site title and
                    // home page.
                    if (reader.Name == "syobocal" && reader.IsStartElement())
                    {
                        try
                        {
                            title = reader.GetAttribute("SPNAME");
                            homePage = reader.GetAttribute("url");
                        }
                        catch
                        {
                        }
                    }
                    // Each element named ProgItem becomes one item; a missing attribute gives a
                    // null string.
                    if (reader.Name == "ProgItem")
                    {
                        ProgItem pi = new ProgItem();
                        pi.PID = reader.GetAttribute("PID");
                        pi.TID = reader.GetAttribute("TID");
                        // A missing StOffset converts to 0, because Convert.ToInt32 returns 0 for
                        // null; a non-numeric value throws and fails the whole page.
                        pi.StOffset = Convert.ToInt32(reader.GetAttribute("StOffset"));
                        // Start and end are both shifted by StOffset seconds: StOffset 600 moves a
                        // 23:30–24:00 slot to 23:40–24:10.
                        pi.StTime = TimeStrToDateTime(reader.GetAttribute("StTime")).AddSeconds(pi.StOffset);
                        pi.EdTime = TimeStrToDateTime(reader.GetAttribute("EdTime")).AddSeconds(pi.StOffset);
                        pi.ChName = reader.GetAttribute("ChName");
                        pi.Title = reader.GetAttribute("Title");
                        pi.SubTitle = reader.GetAttribute("SubTitle");
                        pi.Count = reader.GetAttribute("Count");
                        pi.ProgComment = reader.GetAttribute("ProgComment");
                        Progs.Add(pi);
                    }
                }
                return true;
            }
            catch
            {
                // Any exception ends up here, including one from a bad time string; only the items
                // this call added are removed.
                Progs.RemoveRange(firstItem, Progs.Count - firstItem);
                return false;
            }
        }
        //--------------------------------------------------------------------------
        /// <summary>
        /// "yyyyMMddHHmmss"形式のstrをDateTimeに変換
        /// </summary>
        /// <param name="str">"yyyyMMddHHmmss"形式の文字列</param>
        /// <returns>DateTime</returns>
        // "yyyyMMddHHmmss"形式のstrをDateTimeに変換
        private DateTime TimeStrToDateTime(string str)
        {
            // Fixed positions: year 0–3, month 4–5, day 6–7, hour 8–9, minute 10–11, second 12–13.
            // A shorter string throws, and so does an out-of-range field.
            return new DateTime(Convert.ToInt32(str.Substring(0, 4)), Convert.ToInt32(str.Substring(4, 2)), Convert.ToInt32(str.Substring(6, 2)), Convert.ToInt32(str.Substring(8, 2)), Convert.ToInt32(str.Substring(10, 2)), Convert.ToInt32(str.Substring(12, 2)));
        }
        #endregion

        //--------------------------------------------------
        public static string MakeTitle(ProgItem item)
        {
            // Expects non-null SubTitle, Count and ProgComment, since they are read with Length or
            // compared with "".
            string t = item.Title;
            // Needs at least two characters, so a bare "^" is kept as an ordinary subtitle; "^X"
            // returns just "X", without count, offset or comment.
            if (item.SubTitle.Length > 1 && item.SubTitle[0] == '^') // ^で初まるサブタイトルは全てタイトル名として扱う
            {
                t = item.SubTitle.Substring(1);
                return t;
            }
            if (item.Count != "")
            {
                t += " #" + item.Count;
            }
            if (item.SubTitle != "")
            {
                t += " " + item.SubTitle;
            }
            // The offset is in seconds and shown in whole minutes, truncated: 600 gives 10 and 90
            // gives 1, while -300 gives (-(-300))/60 = 5 minutes moved earlier. Title "T", Count
            // "3", SubTitle "S" and StOffset 600 give "▼10分遅れ▼T #3 S".
            if (item.StOffset != 0)
            {
                if (item.StOffset > 0)
                {
                    t = string.Format("▼{0}分遅れ▼", item.StOffset/60)+ t;
                }
                else
                {
                    t = string.Format("▲{0}分繰り上げ▲", -item.StOffset/60)+ t;
                }
            }
            if (item.ProgComment != "")
            {
                t += " " + item.ProgComment;
            }
            return t;
        }


        //--------------------------------------------------
        /// <summary>
        /// 放送日(&日)を返す
        /// </summary>
        public static DateTime TimeToStartTime(DateTime d)
        {
            // Broadcast days begin at 05:00: 03:30 maps to 05:00 of the previous day, and 05:00 or
            // later maps to 05:00 of the same day.
            if (d.Hour < 5)
            {
                return new DateTime(d.Year, d.Month, d.Day, 5, 0, 0).AddDays(-1);
            }
            else
            {
                return new DateTime(d.Year, d.Month, d.Day, 5, 0, 0);
            }
        }

        //--------------------------------------------------------------------------
        /// <summary>
        /// スレッドの停止。 CheckThread() を停止する
        /// </summary>
        public void Stop()
        {
            // Unlike CheckStart, this does not wait for the thread to end.
            if (checkThread.IsAlive)
            {
                checkThread.Abort();
            }
        }
    }
}
