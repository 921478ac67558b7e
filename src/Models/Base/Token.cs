/*
 * Stores one row per host in the context's Token set: Init registers every stored row through
 * iCommon.Create at startup, while Set inserts or updates the row for a given host. Init uses the
 * caller's context; Set opens and disposes its own.
 */
using System.Linq;
using System.ComponentModel.DataAnnotations;
using Wlniao;
using Wlniao.i;

namespace Models
{
    /// <summary>
    /// 已安装的Wlniao.i服务器
    /// </summary>
    public class Token
    {
        /// <summary>
        /// 服务器地址
        /// </summary>
        [Key, Required, StringLength(50)]
        public string key { get; set; }
        /// <summary>
        /// 账户ID
        /// </summary>
        [StringLength(50)]
        public string wkey { get; set; }
        /// <summary>
        /// Token参数
        /// </summary>
        [StringLength(1000)]
        public string token { get; set; }
        /// <summary>
        /// 是否使用https
        /// </summary>
        public int https { get; set; }
        /// <summary>
        /// 更新时间
        /// </summary>
        public long update { get; set; }
        /// <summary>
        /// 启动时载入已安装的服务器
        /// </summary>
        public static void Init(MyContext db)
        {
            foreach (var row in db.Token.ToList())
            {
                // Only key and token are passed on; wkey, https and update are stored but not used
                // here.
                iCommon.Create(row.key, row.token);
            }
        }
        /// <summary>
        /// 保存安装信息
        /// </summary>
        public static void Set(string host, string wkey, string token, int https)
        {
            using (var db = new MyContext())
            {
                var row = db.Token.Where(a => a.key == host).FirstOrDefault();
                // With no row for this host, a new one keyed by host is added for insert;
                // otherwise the tracked existing row is changed in place.
                if (row == null)
                {
                    row = new Token { key = host };
                    db.Add(row);
                }
                row.wkey = wkey;
                row.token = token;
                row.https = https;
                row.update = DateTools.GetUnix();
                // One SaveChanges writes either the insert or the update.
                db.SaveChanges();
            }
        }
    }
}
