using System.ComponentModel.DataAnnotations;

namespace Models
{
    /// <summary>
    /// 优惠券
    /// </summary>
    public class Discount
    {
        /// <summary>
        /// 优惠券ID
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
        /// 享受学员
        /// </summary>
        [Required, StringLength(50)]
        public string student { get; set; }
        /// <summary>
        /// 关联学员ID（一条优惠券可以关联多个学员ID使用）
        /// </summary>
        [StringLength(50)]
        public string studentid { get; set; }
        /// <summary>
        /// 关联学员姓名（一条优惠券可以关联多个学员使用）
        /// </summary>
        [StringLength(50)]
        public string studentname { get; set; }
        /// <summary>
        /// 建档人员
        /// </summary>
        [StringLength(50)]
        public string createsid { get; set; }
        /// <summary>
        /// 审核人员
        /// </summary>
        [StringLength(50)]
        public string verifysid { get; set; }
        /// <summary>
        /// 收费项目(为空表示所有收费项目)
        /// </summary>
        [StringLength(50)]
        public string feescale { get; set; }
        /// <summary>
        /// 收费项目(为空表示所有收费项目)
        /// </summary>
        [StringLength(50)]
        public string feescalename { get; set; }
        /// <summary>
        /// 优惠计算方式（1：原价打B折（intbills）;2：直接减免（decfree））
        /// </summary>
        public int mode { get; set; }
        /// <summary>
        /// 优惠额度
        /// </summary>
        public double quotiety { get; set; }
        /// <summary>
        /// 剩余次数
        /// </summary>
        public int times { get; set; }
        /// <summary>
        /// 优惠理由
        /// </summary>
        [StringLength(500)]
        public string reasons { get; set; }
        /// <summary>
        /// 优惠状态(-1:已驳回;0:待审核;1:已审核)
        /// </summary>
        public int state { get; set; }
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
