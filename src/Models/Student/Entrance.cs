using System.ComponentModel.DataAnnotations;
using Wlniao;
using Wlniao.i;

namespace Models
{
    /// <summary>
    /// 报名信息
    /// </summary>
    public class Entrance
    {
        /// <summary>
        /// 报名ID
        /// </summary>
        [Key, Required, StringLength(50)]
        public string id { get; set; }
        /// <summary>
        /// 账户ID
        /// </summary>
        [Required, StringLength(50)]
        public string wkey { get; set; }
        /// <summary>
        /// 学员ID
        /// </summary>
        [StringLength(50)]
        public string student { get; set; }
        /// <summary>
        /// 学期ID
        /// </summary>
        [Required, StringLength(50)]
        public string term { get; set; }
        /// <summary>
        /// 机构ID
        /// </summary>
        [Required, StringLength(50)]
        public string organ { get; set; }
        /// <summary>
        /// 班级ID
        /// </summary>
        [StringLength(50)]
        public string classes { get; set; }
        /// <summary>
        /// 报名时间
        /// </summary>
        [StringLength(50)]
        public string entertime { get; set; }
        /// <summary>
        /// 是否锁定
        /// </summary>
        public int islock { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public long create { get; set; }
    }
}
