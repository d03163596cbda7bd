/*
 * Holds the version records of several games and provides lookup by game id and deep copies. The
 * indexer scans Vers in list order, logging each record it passes, and returns the first record
 * whose id matches, or null when none does. Clone on the container calls Clone on each record, so
 * the copy shares no list with the original.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ConfigSever
{
    /// <summary>
    /// 服务器中的个个游戏的版本信息
    /// </summary>
    public class GameVerInfo
    {
        /// <summary>
        /// List order matters for lookup: when ids are duplicated, only the earliest entry is
        /// returned.
        /// </summary>
        public List<GameVersionInfo> Vers = new List<GameVersionInfo>();
        /// <summary>
        /// 获取版本信息
        /// </summary>
        /// <param name="id">游戏ID</param>
        /// <returns></returns>
        public GameVersionInfo this[int id]
        {
            get
            {
                int cnt = Vers.Count;
                for (int i = 0; i < cnt; i++)
                {
                    Debug.Log("错误信息:" + Vers[i].id+","+ Vers[i].name);
                    if (Vers[i].id == id)
                    {
                        return Vers[i];
                    }
                }
                return null;
            }
        }
        public GameVerInfo Clone()
        {
            var dest = new GameVerInfo();
            var cnt = Vers.Count;
            for (int i = 0; i < cnt; i++)
            {
                dest.Vers.Add(Vers[i].Clone());
            }
            return dest;
        }
    }
    /// <summary>
    /// 游戏中的一个本版本信息
    /// </summary>
    public class GameVersionInfo
    {
        /// <summary>
        /// 游戏ID
        /// </summary>
        public int id;
        /// <summary>
        /// 游戏姓名
        /// </summary>
        public string name;
        /// <summary>
        /// 版本号
        /// </summary>
        public string ver;
        /// <summary>
        /// 游戏的下载地址
        /// </summary>
        public List<string> downLoadPath = new List<string>();

        /// <summary>
        /// The copy gets a new downLoadPath list, so adding or removing paths on one copy leaves
        /// the other unchanged; the strings themselves are shared.
        /// </summary>
        public GameVersionInfo Clone()
        {
            var dest = new GameVersionInfo();
            dest.id = this.id;
            dest.name = this.name;
            dest.ver = this.ver;
            var cnt = downLoadPath.Count;
            for (int i = 0; i < cnt; i++)
            {
                dest.downLoadPath.Add(downLoadPath[i]);
            }
            return dest;
        }
        /// <summary>
        /// Example: id 3, name "A", ver "1.0" and one path p give "id:3,name:A,ver:1.0,path:p".
        /// </summary>
        public override string ToString()
        {
            string str = "id:" + id + ",name:" + name + ",ver:" + ver ;
            foreach (var item in downLoadPath)
            {
                str += ",path:" + item;
            }
            return str;
        }
    }
}
