using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models
{
    /// <summary>
    /// 储值单
    /// </summary>
    public class RetainerFee
    {
        /// <summary>
        /// 储值单ID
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
        /// 储值类型(1:人工录入;2:结束合同确认退款;3:财务收银;4:导入系统;5:员工卡)
        /// </summary>
        public int type { get; set; }
        /// <summary>
        /// 收费单ID
        /// </summary>
        [StringLength(50)]
        public string feeorder { get; set; }
        /// <summary>
        /// 合同单ID
        /// </summary>
        [StringLength(50)]
        public string contract { get; set; }
        /// <summary>
        /// 储值金额
        /// </summary>
        public double amount { get; set; }
        /// <summary>
        /// 储值后总余额
        /// </summary>
        [Column("balance")]
        public double balance { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
        [StringLength(500)]
        public string remarks { get; set; }
        /// <summary>
        /// 用途（Purpose枚举）
        /// </summary>
        [StringLength(50)]
        public string purpose { get; set; }
        /// <summary>
        /// 操作员ID
        /// </summary>
        [StringLength(50)]
        public string createsid { get; set; }
        /// <summary>
        /// 缴费人ID
        /// </summary>
        [StringLength(50)]
        public string sid { get; set; }
        /// <summary>
        /// 操作时间
        /// </summary>
        public long create { get; set; }
        /// <summary>
        /// 修改时间
        /// </summary>
        public long update { get; set; }
        /// <summary>
        /// 审核状态(-1:已驳回;0:待审核;1:已审核)
        /// </summary>
        public int state { get; set; }
        /// <summary>
        /// 是否已缴费
        /// </summary>
        public int ispay { get; set; }
        /// <summary>
        /// 缴费单ID
        /// </summary>
        [StringLength(50)]
        public string payid { get; set; }
        /// <summary>
        /// 缴费时间，用于按缴费时间统计
        /// </summary>
        public long paytime { get; set; }
    }
}
