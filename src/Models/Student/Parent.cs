using System.ComponentModel.DataAnnotations;
using Wlniao.Text;
using Wlniao;

namespace Models
{
    /// <summary>
    /// 家校通
    /// </summary>
    public class Parent
    {
        /// <summary>
        /// 关系ID
        /// </summary>
        [Key, Required, StringLength(50)]
        public string id { get; set; }
        /// <summary>
        /// 账户ID
        /// </summary>
        [Required, StringLength(50)]
        public string wkey { get; set; }
        /// <summary>
        /// 归属机构（总部机构缺省为教务处ID）
        /// </summary>
        [Required, StringLength(50)]
        public string organ { get; set; }
        /// <summary>
        /// 学员ID
        /// </summary>
        [Required, StringLength(50)]
        public string student { get; set; }
        /// <summary>
        /// 公众平台用户ID
        /// </summary>
        [Required, StringLength(50)]
        public string sid { get; set; }
        /// <summary>
        /// 绑定时间
        /// </summary>
        public long bindtime { get; set; }
    }
}
