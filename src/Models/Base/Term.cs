using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models
{
    /// <summary>
    /// 学期
    /// </summary>
    public class Term
    {
        /// <summary>
        /// 学期ID
        /// </summary>
        [Key, Required, StringLength(50)]
        public string id { get; set; }
        /// <summary>
        /// 账户ID
        /// </summary>
        [Required, StringLength(50)]
        public string wkey { get; set; }
        /// <summary>
        /// 学年
        /// </summary>
        public int year { get; set; }
        /// <summary>
        /// 学期
        /// </summary>
        public int term { get; set; }
        /// <summary>
        /// 状态（1:当前学期;0:未启用;-1:已删除）
        /// </summary>
        public int state { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
        [StringLength(1000)]
        public string remarks { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public long create { get; set; }
        /// <summary>
        /// 学期名称
        /// </summary>
        [NotMapped]
        public string name { get { return year + "年第" + term + "学期"; } }
    }
}
