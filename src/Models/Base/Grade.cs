using System.ComponentModel.DataAnnotations;

namespace Models
{
    /// <summary>
    /// 年级
    /// </summary>
    public class Grade
    {
        /// <summary>
        /// 年级ID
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
        /// 父年级ID
        /// </summary>
        [StringLength(50)]
        public string grade { get; set; }
        /// <summary>
        /// 归属机构（总部机构缺省为教务处ID）
        /// </summary>
        [StringLength(50)]
        public string organ { get; set; }
        /// <summary>
        /// 关联班级
        /// </summary>
        [StringLength(50)]
        public string classes { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public long create { get; set; }
    }
}
