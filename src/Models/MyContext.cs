using System;
using Microsoft.EntityFrameworkCore;
using Wlniao;

namespace Models
{
    /// <summary>
    /// Every new MyContext configures itself, which is why callers can use the parameterless
    /// constructor.
    /// </summary>
    public class MyContext : DbContext
    {
        /// <summary>
        /// A GUID string is 36 characters, which fits the StringLength(50) keys.
        /// </summary>
        public static string NewId() { return Guid.NewGuid().ToString(); }
        /// <summary>
        /// The server version is fixed to MariaDB 10.11 rather than detected, so generated SQL
        /// follows that version.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) => optionsBuilder.UseMySql(DbConnectInfo.WLN_CONNSTR_MYSQL, new MariaDbServerVersion(new Version(10, 11, 0)));
        /// <summary>
        /// 学期
        /// </summary>
        public DbSet<Term> Term { get; set; }
        /// <summary>
        /// 年级
        /// </summary>
        public DbSet<Grade> Grade { get; set; }
        /// <summary>
        /// 教职员工
        /// </summary>
        public DbSet<Staff> Staff { get; set; }
        /// <summary>
        /// 班级
        /// </summary>
        public DbSet<Classes> Classes { get; set; }
        /// <summary>
        /// 学员
        /// </summary>
        public DbSet<Student> Student { get; set; }
        /// <summary>
        /// 学员报名
        /// </summary>
        public DbSet<Entrance> Entrance { get; set; }
        /// <summary>
        /// 家校通
        /// </summary>
        public DbSet<Parent> Parent { get; set; }
        /// <summary>
        /// 缴费
        /// </summary>
        public DbSet<Pay> Pay { get; set; }
        /// <summary>
        /// 退费
        /// </summary>
        public DbSet<Refund> Refund { get; set; }
        /// <summary>
        /// 收费项目
        /// </summary>
        public DbSet<FeeScale> FeeScale { get; set; }
        /// <summary>
        /// 优惠券
        /// </summary>
        public DbSet<Discount> Discount { get; set; }
        /// <summary>
        /// 收费单
        /// </summary>
        public DbSet<FeeOrder> FeeOrder { get; set; }
        /// <summary>
        /// 收费单明细
        /// </summary>
        public DbSet<FeeOrderDetail> FeeOrderDetail { get; set; }
        /// <summary>
        /// 储值单
        /// </summary>
        public DbSet<RetainerFee> RetainerFee { get; set; }
        public DbSet<Token> Token { get; set; }
    }
}
