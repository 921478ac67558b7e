using System.ComponentModel.DataAnnotations;

namespace Models
{
    /// <summary>
    /// 学员
    /// </summary>
    public class Student
    {
        /// <summary>
        /// 学员ID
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
        [Required, StringLength(20)]
        public string name { get; set; }
        /// <summary>
        /// 归属机构
        /// </summary>
        [Required, StringLength(50)]
        public string organ { get; set; }
        /// <summary>
        /// 学号
        /// </summary>
        [StringLength(50)]
        public string studentid { get; set; }
        /// <summary>
        /// 证件号码
        /// </summary>
        [StringLength(20)]
        public string idnumber { get; set; }
        /// <summary>
        /// 性别（1:男;2:女）
        /// </summary>
        public int sex { get; set; }
        /// <summary>
        /// 出生年
        /// </summary>
        public int birthdayyear { get; set; }
        /// <summary>
        /// 出生月
        /// </summary>
        public int birthdaymonth { get; set; }
        /// <summary>
        /// 出生日
        /// </summary>
        public int birthdayday { get; set; }
        /// <summary>
        /// 入学年份
        /// </summary>
        public int enrollmentyear { get; set; }
        /// <summary>
        /// 家长一关系
        /// </summary>
        [StringLength(30)]
        public string relationship1 { get; set; }
        /// <summary>
        /// 家长一姓名
        /// </summary>
        [StringLength(20)]
        public string parentname1 { get; set; }
        /// <summary>
        /// 家长一手机号码
        /// </summary>
        [StringLength(20)]
        public string telnumber1 { get; set; }
        /// <summary>
        /// 家长二关系
        /// </summary>
        [StringLength(30)]
        public string relationship2 { get; set; }
        /// <summary>
        /// 家长二姓名
        /// </summary>
        [StringLength(20)]
        public string parentname2 { get; set; }
        /// <summary>
        /// 家长二手机号码
        /// </summary>
        [StringLength(20)]
        public string telnumber2 { get; set; }
        /// <summary>
        /// 就读班级
        /// </summary>
        [StringLength(50)]
        public string classes { get; set; }
        /// <summary>
        /// 姓名拼音
        /// </summary>
        [StringLength(50)]
        public string pinying { get; set; }
        /// <summary>
        /// 头像
        /// </summary>
        [StringLength(150)]
        public string avatar { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
        [StringLength(1000)]
        public string remarks { get; set; }
        /// <summary>
        /// 状态
        /// </summary>
        public int state { get; set; }
        /// <summary>
        /// 是否上锁
        /// </summary>
        public int islock { get; set; }
        /// <summary>
        /// 是否删除
        /// </summary>
        public int del { get; set; }
    }
}
