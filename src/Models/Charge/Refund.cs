using System.ComponentModel.DataAnnotations;

namespace Models
{
    /// <summary>
    /// 退费申请
    /// </summary>
    public class Refund
    {
        /// <summary>
        /// 退费ID
        /// </summary>
        [Key, Required, StringLength(50)]
        public string id { get; set; }
        /// <summary>
        /// 账户ID
        /// </summary>
        [Required, StringLength(50)]
        public string wkey { get; set; }
        /// <summary>
        /// 归属机构
        /// </summary>
        [Required, StringLength(50)]
        public string organ { get; set; }
        /// <summary>
        /// 学员ID
        /// </summary>
        [Required, StringLength(50)]
        public string student { get; set; }
        /// <summary>
        /// 收费项目ID
        /// </summary>
        [StringLength(50)]
        public string feescale { get; set; }
        /// <summary>
        /// 收费项目名称
        /// </summary>
        [StringLength(50)]
        public string feescalename { get; set; }
        /// <summary>
        /// 退费数量
        /// </summary>
        public double count { get; set; }
        /// <summary>
        /// 退费金额
        /// </summary>
        public double amount { get; set; }
        /// <summary>
        /// 申请原因
        /// </summary>
        [StringLength(500)]
        public string reasons { get; set; }
        /// <summary>
        /// 状态（0:草稿;1:已送审;3:已审核）
        /// </summary>
        public int state { get; set; }
        /// <summary>
        /// 申请人
        /// </summary>
        [StringLength(50)]
        public string createsid { get; set; }
        /// <summary>
        /// 审核人
        /// </summary>
        [StringLength(50)]
        public string verifysid { get; set; }
        /// <summary>
        /// 审核时间
        /// </summary>
        public long verify { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public long create { get; set; }
    }
}
