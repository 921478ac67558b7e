using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models
{
    /// <summary>
    /// 收费项目
    /// </summary>
    public class FeeScale
    {
        /// <summary>
        /// 费目ID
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
        /// 费目名称
        /// </summary>
        [Required, StringLength(50)]
        public string name { get; set; }
        /// <summary>
        /// 费目编号
        /// </summary>
        [StringLength(50)]
        public string feenumber { get; set; }
        /// <summary>
        /// 缴费标准
        /// </summary>
        public double price { get; set; }
        /// <summary>
        /// 费目备注
        /// </summary>
        [StringLength(500)]
        public string remarks { get; set; }
        /// <summary>
        /// 权限状态
        /// </summary>
        public int state { get; set; }
        /// <summary>
        /// 优惠数量
        /// </summary>
        [NotMapped]
        public double count { get; set; }
        /// <summary>
        /// 生效日期
        /// </summary>
        [NotMapped]
        public string date { get; set; }
    }
}
