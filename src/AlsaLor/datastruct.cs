/*
 * Plain data holders: ServerInfo groups strings with two timestamps, and ProgItem holds one
 * programme entry that ProgView lays out, with StTime and EdTime as its bounds and StOffset, which
 * ProgView reads as seconds the start moved from plan.
 */
using System;

namespace AlsaLor
{
    public class ServerInfo
    {
        public string Title;
        public string HomePage;
        public string Url;
        public string Page;
        public string NewPage;

        public string Error;
        public DateTime LastUpdate;
        public DateTime NewLastUpdate;
    }

    public class ProgItem
    {
        public int server;
        public DateTime StTime;
        public DateTime EdTime;
        public int StOffset;

        public string PID;

        public string TID;
        public string ChName;
        public string Title;
        public string SubTitle;
        public string ProgComment;
        public string Count;

        /// <summary>
        /// Copies every field one by one; because strings are immutable, reassigning a field on
        /// either copy leaves the other unchanged.
        /// </summary>
        public ProgItem Clone()
        {
            ProgItem p = new ProgItem();
            p.server = this.server;
            p.StTime = this.StTime;
            p.EdTime = this.EdTime;
            p.StOffset = this.StOffset;
            p.PID = this.PID;
            p.TID = this.TID;
            p.ChName = this.ChName;
            p.Title = this.Title;
            p.SubTitle = this.SubTitle;
            p.Count = this.Count;
            p.ProgComment = this.ProgComment;
            return p;
        }
    }
}
