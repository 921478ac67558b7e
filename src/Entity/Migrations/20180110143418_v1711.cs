using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using app.Models;

namespace app.Migrations
{
    [DbContext(typeof(MyContext))]
    [Migration("20180110143418_v1711")]
    public partial class v1711 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
    
            migrationBuilder.CreateTable(
                name: "Classes",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50),
                    ClassName = table.Column<string>(maxLength: 50),
                    COrgId = table.Column<string>(maxLength: 50),
                    COrgName = table.Column<string>(maxLength: 50),
                    Description = table.Column<string>(maxLength: 1000, nullable: true),
                    Grade = table.Column<int>(),
                    Order = table.Column<int>(),
                    SchoolId = table.Column<string>(maxLength: 50)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Classes", x => x.id);
                });
    
            migrationBuilder.CreateTable(
                name: "Discount",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50),
                    BookId = table.Column<long>(),
                    CourseId = table.Column<string>(maxLength: 50, nullable: true),
                    CourseName = table.Column<string>(maxLength: 50, nullable: true),
                    CourseOrgId = table.Column<string>(maxLength: 50, nullable: true),
                    CourseOrgName = table.Column<int>(),
                    Discount = table.Column<string>(maxLength: 50),
                    DiscountReason = table.Column<double>(),
                    EndDate = table.Column<string>(maxLength: 500, nullable: true),
                    Money = table.Column<int>(),
                    OrgId = table.Column<string>(maxLength: 50),
                    OrgName = table.Column<string>(maxLength: 50, nullable: true),
                    StartDate = table.Column<string>(maxLength: 50, nullable: true),
                    StudentId = table.Column<int>(),
                    StudentName = table.Column<long>(),
                    SubjectId = table.Column<string>(maxLength: 50, nullable: true),
                    SubjectName = table.Column<string>(maxLength: 50)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Discount", x => x.id);
                });
    
            migrationBuilder.CreateTable(
                name: "Entrance",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50),
                    AppendDate = table.Column<string>(maxLength: 50, nullable: true),
                    CArea = table.Column<long>(),
                    CHandler = table.Column<string>(maxLength: 50, nullable: true),
                    CHandlerId = table.Column<int>(),
                    CHandlerTel = table.Column<string>(maxLength: 50),
                    CRegion = table.Column<string>(maxLength: 50, nullable: true),
                    COrgId = table.Column<string>(maxLength: 50),
                    COrgName = table.Column<string>(maxLength: 50)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Entrance", x => x.id);
                });
    
            migrationBuilder.CreateTable(
                name: "FeeOrder",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50),
                    AppendDate = table.Column<string>(maxLength: 50),
                    Card = table.Column<string>(maxLength: 200, nullable: true),
                    CArea = table.Column<long>(),
                    Cash = table.Column<double>(),
                    Change = table.Column<double>(),
                    ChannelId = table.Column<int>(),
                    ChannelName = table.Column<string>(maxLength: 50),
                    Debt = table.Column<double>(),
                    DebtReason = table.Column<string>(maxLength: 50, nullable: true),
                    ExtraMoneyExplain = table.Column<string>(maxLength: 500, nullable: true),
                    FeeStatus = table.Column<int>(),
                    Location = table.Column<string>(maxLength: 500, nullable: true),
                    OperatorId = table.Column<string>(maxLength: 50),
                    OperatorName = table.Column<string>(maxLength: 50),
                    OrderDate = table.Column<string>(maxLength: 50)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FeeOrder", x => x.id);
                });
    
            migrationBuilder.CreateTable(
                name: "FeeOrderDetail",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50),
                    ActuallyMoney = table.Column<double>(),
                    OrderId = table.Column<string>(maxLength: 50, nullable: true),
                    Channel = table.Column<string>(maxLength: 50),
                    CourseName = table.Column<double>(),
                    CourseId = table.Column<double>(),
                    ClassName = table.Column<string>(maxLength: 50, nullable: true),
                    ClassId = table.Column<string>(maxLength: 50, nullable: true),
                    DeltaReportHas = table.Column<string>(maxLength: 50),
                    Description = table.Column<string>(maxLength: 50),
                    IfuseMath = table.Column<string>(maxLength: 50),
                    IfuseEng = table.Column<string>(maxLength: 50),
                    IfuseChn = table.Column<double>(),
                    IfWatsonScore = table.Column<string>(maxLength: 100, nullable: true),
                    Price = table.Column<string>(maxLength: 50),
                    TeacherId = table.Column<string>(maxLength: 50),
                    TeacherName = table.Column<string>(maxLength: 50)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FeeOrderDetail", x => x.id);
                });
    
            migrationBuilder.CreateTable(
                name: "FeeScale",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50),
                    CourseName = table.Column<string>(maxLength: 50, nullable: true),
                    CourseId = table.Column<string>(maxLength: 50),
                    CourseOrgId = table.Column<string>(maxLength: 50),
                    Money = table.Column<double>(),
                    Remark = table.Column<string>(maxLength: 500, nullable: true),
                    OrgId = table.Column<int>(),
                    SubjectName = table.Column<string>(maxLength: 50)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FeeScale", x => x.id);
                });
    
            migrationBuilder.CreateTable(
                name: "Grade",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50),
                    Description = table.Column<string>(maxLength: 50, nullable: true),
                    COrgId = table.Column<long>(),
                    COrgName = table.Column<string>(maxLength: 50, nullable: true),
                    GradeName = table.Column<string>(maxLength: 50, nullable: true),
                    OrgId = table.Column<string>(maxLength: 50),
                    Lock = table.Column<string>(maxLength: 50)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Grade", x => x.id);
                });
    
            migrationBuilder.CreateTable(
                name: "Parent",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50),
                    Tel = table.Column<long>(),
                    Description = table.Column<string>(maxLength: 50),
                    Email = table.Column<string>(maxLength: 50),
                    Gender = table.Column<string>(maxLength: 50),
                    Relation = table.Column<string>(maxLength: 50)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Parent", x => x.id);
                });
    
            migrationBuilder.CreateTable(
                name: "Pay",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50),
                    Appendix = table.Column<double>(),
                    AppendDate = table.Column<long>(),
                    CArea = table.Column<string>(maxLength: 50, nullable: true),
                    CArea2 = table.Column<string>(maxLength: 50, nullable: true),
                    ClassId = table.Column<string>(maxLength: 50),
                    ReportHas = table.Column<double>(),
                    ClassName = table.Column<string>(maxLength: 50, nullable: true),
                    COrg = table.Column<string>(maxLength: 50, nullable: true),
                    FeeOrderId = table.Column<string>(maxLength: 50, nullable: true),
                    OrderDate = table.Column<long>(),
                    Status = table.Column<int>(),
                    Remark = table.Column<string>(maxLength: 500, nullable: true),
                    SStaffName = table.Column<string>(maxLength: 50),
                    SStaffId = table.Column<long>(),
                    StoreName = table.Column<string>(maxLength: 50)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Pay", x => x.id);
                });
    
            migrationBuilder.CreateTable(
                name: "Refund",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50),
                    Adjust = table.Column<double>(),
                    AppendDate = table.Column<double>(),
                    CArea = table.Column<long>(),
                    CArea2 = table.Column<string>(maxLength: 50, nullable: true),
                    CArea3 = table.Column<string>(maxLength: 50, nullable: true),
                    OrderId = table.Column<string>(maxLength: 50, nullable: true),
                    OrgId = table.Column<string>(maxLength: 50),
                    Receipt = table.Column<string>(maxLength: 500, nullable: true),
                    Reason = table.Column<int>(),
                    RefundNumber = table.Column<string>(maxLength: 50),
                    RefundTime = table.Column<long>(),
                    Status = table.Column<string>(maxLength: 50, nullable: true),
                    Status2 = table.Column<string>(maxLength: 50)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Refund", x => x.id);
                });
    
            migrationBuilder.CreateTable(
                name: "RetainerFee",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50),
                    Cash = table.Column<double>(),
                    Change = table.Column<double>(),
                    CID = table.Column<long>(),
                    Channel = table.Column<int>(),
                    ChannelName = table.Column<string>(maxLength: 50),
                    COrg = table.Column<string>(maxLength: 50, nullable: true),
                    ParentId = table.Column<long>(),
                    ParentName = table.Column<string>(maxLength: 50, nullable: true),
                    SID = table.Column<string>(maxLength: 500, nullable: true),
                    SName = table.Column<string>(maxLength: 50),
                    StoreId = table.Column<int>(),
                    StoreName = table.Column<string>(maxLength: 50)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RetainerFee", x => x.id);
                });
    
            migrationBuilder.CreateTable(
                name: "Staff",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50),
                    Birthday = table.Column<string>(maxLength: 150, nullable: true),
                    Gender = table.Column<int>(),
                    Name = table.Column<string>(maxLength: 50),
                    OrgId = table.Column<string>(maxLength: 50),
                    PayPwd = table.Column<string>(maxLength: 50, nullable: true),
                    Tel = table.Column<int>(),
                    User = table.Column<string>(maxLength: 50, nullable: true),
                    UserName = table.Column<string>(maxLength: 50)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Staff", x => x.id);
                });
    
            migrationBuilder.CreateTable(
                name: "Student",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50),
                    Address = table.Column<string>(maxLength: 150, nullable: true),
                    Balance = table.Column<int>(),
                    BirthDay = table.Column<int>(),
                    BirthMonth = table.Column<int>(),
                    BirthYear = table.Column<string>(maxLength: 50, nullable: true),
                    ContactName = table.Column<int>(),
                    Description = table.Column<int>(),
                    Email = table.Column<string>(maxLength: 20, nullable: true),
                    Gender = table.Column<int>(),
                    HomePhone = table.Column<string>(maxLength: 20),
                    IdCard = table.Column<string>(maxLength: 50),
                    LoginTime = table.Column<string>(maxLength: 20, nullable: true),
                    Mobile = table.Column<string>(maxLength: 20, nullable: true),
                    Nickname = table.Column<string>(maxLength: 50, nullable: true),
                    OtherContactPhone = table.Column<string>(maxLength: 30, nullable: true),
                    OtherRelation = table.Column<string>(maxLength: 30, nullable: true),
                    OtherRelation2 = table.Column<string>(maxLength: 1000, nullable: true),
                    PromoterCode = table.Column<int>(),
                    TalkingCoin = table.Column<int>(),
                    YaYaMathBalanceTime = table.Column<string>(maxLength: 50, nullable: true),
                    YaYaMathLoginTime = table.Column<string>(maxLength: 20, nullable: true),
                    ZfbNo = table.Column<string>(maxLength: 20, nullable: true),
                    Remark = table.Column<string>(maxLength: 50)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Student", x => x.id);
                });
    
            migrationBuilder.CreateTable(
                name: "Term",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50),
                    EndDate = table.Column<long>(),
                    Name = table.Column<string>(maxLength: 1000, nullable: true),
                    StartDate = table.Column<int>(),
                    State = table.Column<int>(),
                    YearId = table.Column<string>(maxLength: 50),
                    YearOrder = table.Column<int>()
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Term", x => x.id);
                });
    
            migrationBuilder.CreateTable(
                name: "Token",
                columns: table => new
                {
                    key = table.Column<string>(maxLength: 50),
                    opt = table.Column<string>(maxLength: 50),
                    data = table.Column<string>(maxLength: 1000, nullable: true),
                    expire = table.Column<int>(),
                    timestamp = table.Column<long>()
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Token", x => x.key);
                });
        }
    }
}
