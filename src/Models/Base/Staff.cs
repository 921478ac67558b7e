using System.ComponentModel.DataAnnotations;

namespace Models
{
    /// <summary>
    /// 教职员工
    /// </summary>
    public class Staff
    {
        /// <summary>
        /// 员工ID
        /// </summary>
        [Key, Required, StringLength(50)]
        public string id { get; set; }
        /// <summary>
        /// 账户ID
        /// </summary>
        [Required, StringLength(50)]
        public string wkey { get; set; }
        /// <summary>
        /// 姓名
        /// </summary>
        [Required, StringLength(50)]
        public string name { get; set; }
        /// <summary>
        /// 归属机构
        /// </summary>
        [Required, StringLength(50)]
        public string organ { get; set; }
        /// <summary>
        /// 职位
        /// </summary>
        [StringLength(50)]
        public string position { get; set; }
        /// <summary>
        /// 头像
        /// </summary>
        [StringLength(150)]
        public string avatar { get; set; }
        /// <summary>
        /// 性别（1:男;2:女）
        /// </summary>
        public int sex { get; set; }
        /// <summary>
        /// 人员类型（StaffType枚举）
        /// </summary>
        [StringLength(50)]
        public string type { get; set; }
        /// <summary>
        /// 是否删除
        /// </summary>
        public int del { get; set; }
    }
}
