using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace app.Migrations
{
    public partial class v1711 : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "Classes");

            migrationBuilder.DropTable(
                name: "Discount");

            migrationBuilder.DropTable(
                name: "Entrance");

            migrationBuilder.DropTable(
                name: "FeeOrder");

            migrationBuilder.DropTable(
                name: "FeeOrderDetail");

            migrationBuilder.DropTable(
                name: "FeeScale");

            migrationBuilder.DropTable(
                name: "Grade");

            migrationBuilder.DropTable(
                name: "Parent");

            migrationBuilder.DropTable(
                name: "Pay");

            migrationBuilder.DropTable(
                name: "Refund");

            migrationBuilder.DropTable(
                name: "RetainerFee");

            migrationBuilder.DropTable(
                name: "Staff");

            migrationBuilder.DropTable(
                name: "Student");

            migrationBuilder.DropTable(
                name: "Term");

            migrationBuilder.DropTable(
                name: "Token");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                 .HasAnnotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn)
                .HasAnnotation("ProductVersion", "2.0.1-rtm-125");

            modelBuilder.Entity("Models.Classes", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("grade")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("name")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("organ")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("remarks")
                        .HasMaxLength(1000);

                    b.Property<int>("sort");

                    b.Property<int>("state");

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("Classes");
                });

            modelBuilder.Entity("Models.Discount", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<long>("create");

                    b.Property<string>("createsid")
                        .HasMaxLength(50);

                    b.Property<string>("feescale")
                        .HasMaxLength(50);

                    b.Property<string>("feescalename")
                        .HasMaxLength(50);

                    b.Property<int>("mode");

                    b.Property<string>("organ")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<double>("quotiety");

                    b.Property<string>("reasons")
                        .HasMaxLength(500);

                    b.Property<int>("state");

                    b.Property<string>("student")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("studentid")
                        .HasMaxLength(50);

                    b.Property<string>("studentname")
                        .HasMaxLength(50);

                    b.Property<int>("times");

                    b.Property<long>("verify");

                    b.Property<string>("verifysid")
                        .HasMaxLength(50);

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("Discount");
                });

            modelBuilder.Entity("Models.Entrance", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("classes")
                        .HasMaxLength(50);

                    b.Property<long>("create");

                    b.Property<string>("entertime")
                        .HasMaxLength(50);

                    b.Property<int>("islock");

                    b.Property<string>("organ")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("student")
                        .HasMaxLength(50);

                    b.Property<string>("term")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("Entrance");
                });

            modelBuilder.Entity("Models.FeeOrder", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("classes")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("content")
                        .HasMaxLength(200);

                    b.Property<long>("create");

                    b.Property<double>("discount");

                    b.Property<double>("fullprice");

                    b.Property<int>("ispay");

                    b.Property<string>("organ")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<double>("paid");

                    b.Property<string>("payid")
                        .HasMaxLength(50);

                    b.Property<string>("pushreturn")
                        .HasMaxLength(500);

                    b.Property<int>("pushstate");

                    b.Property<string>("remarks")
                        .HasMaxLength(500);

                    b.Property<string>("student")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("term")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("FeeOrder");
                });

            modelBuilder.Entity("Models.FeeOrderDetail", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<double>("amount");

                    b.Property<string>("begintime")
                        .HasMaxLength(50);

                    b.Property<string>("classes")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<double>("count");

                    b.Property<double>("discount");

                    b.Property<string>("discountid")
                        .HasMaxLength(50);

                    b.Property<string>("endtime")
                        .HasMaxLength(50);

                    b.Property<string>("feeorder")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("feescale")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("feescalename")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("organ")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<double>("price");

                    b.Property<string>("remark")
                        .HasMaxLength(100);

                    b.Property<string>("student")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("term")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("FeeOrderDetail");
                });

            modelBuilder.Entity("Models.FeeScale", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("feenumber")
                        .HasMaxLength(50);

                    b.Property<string>("name")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("organ")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<double>("price");

                    b.Property<string>("remarks")
                        .HasMaxLength(500);

                    b.Property<int>("state");

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("FeeScale");
                });

            modelBuilder.Entity("Models.Grade", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("classes")
                        .HasMaxLength(50);

                    b.Property<long>("create");

                    b.Property<string>("grade")
                        .HasMaxLength(50);

                    b.Property<string>("organ")
                        .HasMaxLength(50);

                    b.Property<string>("term")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("Grade");
                });

            modelBuilder.Entity("Models.Parent", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<long>("bindtime");

                    b.Property<string>("organ")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("sid")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("student")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("Parent");
                });

            modelBuilder.Entity("Models.Pay", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<double>("amount");

                    b.Property<long>("create");

                    b.Property<string>("from")
                        .HasMaxLength(50);

                    b.Property<string>("fromid")
                        .HasMaxLength(50);

                    b.Property<string>("organ")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<double>("payamount");

                    b.Property<string>("payee")
                        .HasMaxLength(50);

                    b.Property<string>("payid")
                        .HasMaxLength(50);

                    b.Property<string>("payorder")
                        .HasMaxLength(50);

                    b.Property<long>("paytime");

                    b.Property<int>("payway");

                    b.Property<string>("remarks")
                        .HasMaxLength(500);

                    b.Property<string>("student")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<long>("ticket");

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("Pay");
                });

            modelBuilder.Entity("Models.Refund", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<double>("amount");

                    b.Property<double>("count");

                    b.Property<long>("create");

                    b.Property<string>("createsid")
                        .HasMaxLength(50);

                    b.Property<string>("feescale")
                        .HasMaxLength(50);

                    b.Property<string>("feescalename")
                        .HasMaxLength(50);

                    b.Property<string>("organ")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("reasons")
                        .HasMaxLength(500);

                    b.Property<int>("state");

                    b.Property<string>("student")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<long>("verify");

                    b.Property<string>("verifysid")
                        .HasMaxLength(50);

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("Refund");
                });

            modelBuilder.Entity("Models.RetainerFee", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<double>("amount");

                    b.Property<double>("balance");

                    b.Property<string>("contract")
                        .HasMaxLength(50);

                    b.Property<long>("create");

                    b.Property<string>("createsid")
                        .HasMaxLength(50);

                    b.Property<string>("feeorder")
                        .HasMaxLength(50);

                    b.Property<int>("ispay");

                    b.Property<string>("organ")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("payid")
                        .HasMaxLength(50);

                    b.Property<long>("paytime");

                    b.Property<string>("purpose")
                        .HasMaxLength(50);

                    b.Property<string>("remarks")
                        .HasMaxLength(500);

                    b.Property<string>("sid")
                        .HasMaxLength(50);

                    b.Property<int>("state");

                    b.Property<string>("student")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<int>("type");

                    b.Property<long>("update");

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("RetainerFee");
                });

            modelBuilder.Entity("Models.Staff", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("avatar")
                        .HasMaxLength(150);

                    b.Property<int>("del");

                    b.Property<string>("name")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("organ")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("position")
                        .HasMaxLength(50);

                    b.Property<int>("sex");

                    b.Property<string>("type")
                        .HasMaxLength(50);

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("Staff");
                });

            modelBuilder.Entity("Models.Student", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("avatar")
                        .HasMaxLength(150);

                    b.Property<int>("birthdayday");

                    b.Property<int>("birthdaymonth");

                    b.Property<int>("birthdayyear");

                    b.Property<string>("classes")
                        .HasMaxLength(50);

                    b.Property<int>("del");

                    b.Property<int>("enrollmentyear");

                    b.Property<string>("idnumber")
                        .HasMaxLength(20);

                    b.Property<int>("islock");

                    b.Property<string>("name")
                        .IsRequired()
                        .HasMaxLength(20);

                    b.Property<string>("organ")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("parentname1")
                        .HasMaxLength(20);

                    b.Property<string>("parentname2")
                        .HasMaxLength(20);

                    b.Property<string>("pinying")
                        .HasMaxLength(50);

                    b.Property<string>("relationship1")
                        .HasMaxLength(30);

                    b.Property<string>("relationship2")
                        .HasMaxLength(30);

                    b.Property<string>("remarks")
                        .HasMaxLength(1000);

                    b.Property<int>("sex");

                    b.Property<int>("state");

                    b.Property<string>("studentid")
                        .HasMaxLength(50);

                    b.Property<string>("telnumber1")
                        .HasMaxLength(20);

                    b.Property<string>("telnumber2")
                        .HasMaxLength(20);

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("Student");
                });

            modelBuilder.Entity("Models.Term", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<long>("create");

                    b.Property<string>("remarks")
                        .HasMaxLength(1000);

                    b.Property<int>("state");

                    b.Property<int>("term");

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<int>("year");

                    b.HasKey("id");

                    b.ToTable("Term");
                });

            modelBuilder.Entity("Models.Token", b =>
                {
                    b.Property<string>("key")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("wkey")
                        .HasMaxLength(50);

                    b.Property<string>("token")
                        .HasMaxLength(1000);

                    b.Property<int>("https");

                    b.Property<long>("update");

                    b.HasKey("key");

                    b.ToTable("Token");
                });
        }
    }
}
