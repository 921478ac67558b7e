/*
 * Maps a class record keyed by id within an account (wkey) and offers a static lookup that turns a
 * class id into its display name. The lookup uses the supplied context or builds its own, and
 * returns an empty string rather than null when nothing is found.
 */
using System.Linq;
using System.ComponentModel.DataAnnotations;

namespace Models
{
    /// <summary>
    /// 班级
    /// </summary>
    public class Classes
    {
        /// <summary>
        /// 班级ID
        /// </summary>
        [Key, Required, StringLength(50)]
        public string id { get; set; }
        /// <summary>
        /// 账户ID
        /// </summary>
        [Required, StringLength(50)]
        public string wkey { get; set; }
        /// <summary>
        /// 机构ID
        /// </summary>
        [Required, StringLength(50)]
        public string organ { get; set; }
        /// <summary>
        /// 年级ID
        /// </summary>
        [Required, StringLength(50)]
        public string grade { get; set; }
        /// <summary>
        /// 班级名称
        /// </summary>
        [Required, StringLength(50)]
        public string name { get; set; }
        /// <summary>
        /// 排序
        /// </summary>
        public int sort { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
        [StringLength(1000)]
        public string remarks { get; set; }
        /// <summary>
        /// 状态
        /// </summary>
        public int state { get; set; }

        /// <summary>
        /// 取得班级名称
        /// </summary>
        public static string GetName(string wkey, string id, MyContext db = null)
        {
            // Both keys are needed to scope the query, so a missing one returns "" without
            // touching the database.
            if (string.IsNullOrEmpty(wkey) || string.IsNullOrEmpty(id))
            {
                return "";
            }
            // Callers that already hold a context can pass it in to reuse it; otherwise a new
            // MyContext serves this one query.
            if (db == null)
            {
                db = new MyContext();
            }
            // Matches on both wkey and id, so an id from another account finds no row and yields
            // "".
            var info = db.Classes.Where(a => a.wkey == wkey && a.id == id).FirstOrDefault();
            if (info != null)
            {
                return info.name;
            }
            return "";
        }
    }
}
