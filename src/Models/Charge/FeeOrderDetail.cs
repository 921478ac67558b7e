using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Wlniao;
using Wlniao.Text;

namespace Models
{
    /// <summary>
    /// 收费单明细
    /// </summary>
    public class FeeOrderDetail
    {
        /// <summary>
        /// 收费单明细ID
        /// </summary>
        [Key, Required, StringLength(50)]
        public string id { get; set; }
        /// <summary>
        /// 账户ID
        /// </summary>
        [Required, StringLength(50)]
        public string wkey { get; set; }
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
        [Required, StringLength(50)]
        public string classes { get; set; }
        /// <summary>
        /// 学员ID
        /// </summary>
        [Required, StringLength(50)]
        public string student { get; set; }
        /// <summary>
        /// 收费单
        /// </summary>
        [Required, StringLength(50)]
        public string feeorder { get; set; }
        /// <summary>
        /// 收费项目
        /// </summary>
        [Required, StringLength(50)]
        public string feescale { get; set; }
        /// <summary>
        /// 收费项目名称
        /// </summary>
        [Required, StringLength(50)]
        public string feescalename { get; set; }
        /// <summary>
        /// 标准价
        /// </summary>
        [Required]
        public double price { get; set; }
        /// <summary>
        /// 购买数量
        /// </summary>
        [Required]
        public double count { get; set; }
        /// <summary>
        /// 生效开始时间
        /// </summary>
        [StringLength(50)]
        public string begintime { get; set; }
        /// <summary>
        /// 生效结束时间
        /// </summary>
        [StringLength(50)]
        public string endtime { get; set; }
        /// <summary>
        /// 优惠券ID
        /// </summary>
        [StringLength(50)]
        public string discountid { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
        [StringLength(100)]
        public string remark { get; set; }
        /// <summary>
        /// 优惠
        /// </summary>
        public double discount { get; set; }
        /// <summary>
        /// 实收金额
        /// </summary>
        public double amount { get; set; }
    }
}
