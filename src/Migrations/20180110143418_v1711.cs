/*
 * Builds a relational schema of fifteen tables when the migration is applied forward through Up,
 * each made with one CreateTable call and given a single-column primary key. The DbContext
 * attribute binds the migration to MyContext. The Migration attribute supplies the identifier EF
 * Core records in its history table, so the migration runs once per database, in order with the
 * others sorted by that identifier. Tables refer to one another only through plain string columns,
 * and no foreign keys, indexes or check constraints are declared, so the database does not check
 * those links or any rule between column values.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models;

namespace app.Migrations
{
    [DbContext(typeof(MyContext))]
    [Migration("20180110143418_v1711")]
    public partial class v1711 : Migration
    {
        /// <summary>
        /// Runs the fifteen CreateTable calls in sequence. No table references another through a
        /// constraint, so their order does not matter to the database. If a table of the same name
        /// already exists, that call throws and the migration is not recorded as applied.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
    
            // Every column except remarks is required. sort and state are ints and so always hold
            // a number. grade, name, organ and wkey must be non-null strings of at most 50
            // characters, and remarks allows up to 1000.
            migrationBuilder.CreateTable(
                name: "Classes",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    grade = table.Column<string>(maxLength: 50, nullable: false),
                    name = table.Column<string>(maxLength: 50, nullable: false),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    remarks = table.Column<string>(maxLength: 1000, nullable: true),
                    sort = table.Column<int>(nullable: false),
                    state = table.Column<int>(nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // The key is the string id, at most 50 characters. The migration gives it no
                    // default or identity, so every insert must supply a value, and a second row
                    // with an existing id is rejected.
                    table.PrimaryKey("PK_Classes", x => x.id);
                });

            // quotiety is a double, so fractional values are stored as binary floating point and
            // not as exact decimals. create and verify are 64-bit integers with no null state, so
            // each row must carry a number for both. student is required, while studentid and
            // studentname are optional.
            migrationBuilder.CreateTable(
                name: "Discount",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    create = table.Column<long>(nullable: false),
                    createsid = table.Column<string>(maxLength: 50, nullable: true),
                    feescale = table.Column<string>(maxLength: 50, nullable: true),
                    feescalename = table.Column<string>(maxLength: 50, nullable: true),
                    mode = table.Column<int>(nullable: false),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    quotiety = table.Column<double>(nullable: false),
                    reasons = table.Column<string>(maxLength: 500, nullable: true),
                    state = table.Column<int>(nullable: false),
                    student = table.Column<string>(maxLength: 50, nullable: false),
                    studentid = table.Column<string>(maxLength: 50, nullable: true),
                    studentname = table.Column<string>(maxLength: 50, nullable: true),
                    times = table.Column<int>(nullable: false),
                    verify = table.Column<long>(nullable: false),
                    verifysid = table.Column<string>(maxLength: 50, nullable: true),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // Single-column key on id, so duplicate ids fail on insert just as in the
                    // other tables.
                    table.PrimaryKey("PK_Discount", x => x.id);
                });

            // entertime is a string of up to 50 characters, not a long like the create column
            // beside it. student and classes are optional here, while term, organ and wkey are
            // required.
            migrationBuilder.CreateTable(
                name: "Entrance",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    classes = table.Column<string>(maxLength: 50, nullable: true),
                    create = table.Column<long>(nullable: false),
                    entertime = table.Column<string>(maxLength: 50, nullable: true),
                    islock = table.Column<int>(nullable: false),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    student = table.Column<string>(maxLength: 50, nullable: true),
                    term = table.Column<string>(maxLength: 50, nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // Key on id; the remaining columns carry no uniqueness, so several rows may
                    // share the same student and term.
                    table.PrimaryKey("PK_Entrance", x => x.id);
                });

            // fullprice, discount and paid are doubles, which hold approximate binary values. For
            // example, 0.1 + 0.2 gives 0.30000000000000004, so totals built from these columns can
            // differ slightly from decimal arithmetic. classes, student and term are required,
            // payid is optional, and pushreturn allows 500 characters.
            migrationBuilder.CreateTable(
                name: "FeeOrder",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    classes = table.Column<string>(maxLength: 50, nullable: false),
                    content = table.Column<string>(maxLength: 200, nullable: true),
                    create = table.Column<long>(nullable: false),
                    discount = table.Column<double>(nullable: false),
                    fullprice = table.Column<double>(nullable: false),
                    ispay = table.Column<int>(nullable: false),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    paid = table.Column<double>(nullable: false),
                    payid = table.Column<string>(maxLength: 50, nullable: true),
                    pushreturn = table.Column<string>(maxLength: 500, nullable: true),
                    pushstate = table.Column<int>(nullable: false),
                    remarks = table.Column<string>(maxLength: 500, nullable: true),
                    student = table.Column<string>(maxLength: 50, nullable: false),
                    term = table.Column<string>(maxLength: 50, nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // id is the only unique column, so nothing at the database level prevents two
                    // orders with identical content.
                    table.PrimaryKey("PK_FeeOrder", x => x.id);
                });

            // feeorder is a required plain string with no foreign key. The database does not check
            // its value against any other table, and deleting rows elsewhere leaves these rows
            // untouched. count is a double, so fractional counts are storable, and feescale and
            // feescalename are both required.
            migrationBuilder.CreateTable(
                name: "FeeOrderDetail",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    amount = table.Column<double>(nullable: false),
                    begintime = table.Column<string>(maxLength: 50, nullable: true),
                    classes = table.Column<string>(maxLength: 50, nullable: false),
                    count = table.Column<double>(nullable: false),
                    discount = table.Column<double>(nullable: false),
                    discountid = table.Column<string>(maxLength: 50, nullable: true),
                    endtime = table.Column<string>(maxLength: 50, nullable: true),
                    feeorder = table.Column<string>(maxLength: 50, nullable: false),
                    feescale = table.Column<string>(maxLength: 50, nullable: false),
                    feescalename = table.Column<string>(maxLength: 50, nullable: false),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    price = table.Column<double>(nullable: false),
                    remark = table.Column<string>(maxLength: 100, nullable: true),
                    student = table.Column<string>(maxLength: 50, nullable: false),
                    term = table.Column<string>(maxLength: 50, nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // Keyed by id alone, independent of the feeorder value.
                    table.PrimaryKey("PK_FeeOrderDetail", x => x.id);
                });

            // name and organ are required, while feenumber and remarks are optional. price is a
            // double with no null state, so every row carries a number for it.
            migrationBuilder.CreateTable(
                name: "FeeScale",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    feenumber = table.Column<string>(maxLength: 50, nullable: true),
                    name = table.Column<string>(maxLength: 50, nullable: false),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    price = table.Column<double>(nullable: false),
                    remarks = table.Column<string>(maxLength: 500, nullable: true),
                    state = table.Column<int>(nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // Primary key on id; feenumber has no unique constraint, so two rows may hold
                    // the same value.
                    table.PrimaryKey("PK_FeeScale", x => x.id);
                });

            // organ is nullable here, whereas every other table with an organ column requires it.
            // grade and classes are optional too, which leaves create, term and wkey as the only
            // required columns besides id.
            migrationBuilder.CreateTable(
                name: "Grade",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    classes = table.Column<string>(maxLength: 50, nullable: true),
                    create = table.Column<long>(nullable: false),
                    grade = table.Column<string>(maxLength: 50, nullable: true),
                    organ = table.Column<string>(maxLength: 50, nullable: true),
                    term = table.Column<string>(maxLength: 50, nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // Key on id only; the term and grade values may repeat across rows.
                    table.PrimaryKey("PK_Grade", x => x.id);
                });

            // Every column is required: sid, student, organ and wkey are strings of up to 50
            // characters, and bindtime is a 64-bit integer.
            migrationBuilder.CreateTable(
                name: "Parent",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    bindtime = table.Column<long>(nullable: false),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    sid = table.Column<string>(maxLength: 50, nullable: false),
                    student = table.Column<string>(maxLength: 50, nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // Key on id, so the same sid and student pair can appear in more than one row.
                    table.PrimaryKey("PK_Parent", x => x.id);
                });

            // amount and payamount are separate doubles with no constraint between them. from,
            // fromid, payee, payid and payorder are optional strings, while student and organ must
            // be present, and paytime and ticket are non-null longs. from is an SQL keyword: EF
            // Core quotes it in the SQL it generates, so hand-written SQL against this table must
            // quote it as well.
            migrationBuilder.CreateTable(
                name: "Pay",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    amount = table.Column<double>(nullable: false),
                    create = table.Column<long>(nullable: false),
                    from = table.Column<string>(maxLength: 50, nullable: true),
                    fromid = table.Column<string>(maxLength: 50, nullable: true),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    payamount = table.Column<double>(nullable: false),
                    payee = table.Column<string>(maxLength: 50, nullable: true),
                    payid = table.Column<string>(maxLength: 50, nullable: true),
                    payorder = table.Column<string>(maxLength: 50, nullable: true),
                    paytime = table.Column<long>(nullable: false),
                    payway = table.Column<int>(nullable: false),
                    remarks = table.Column<string>(maxLength: 500, nullable: true),
                    student = table.Column<string>(maxLength: 50, nullable: false),
                    ticket = table.Column<long>(nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // Single-column key on id; payid and payorder carry no uniqueness.
                    table.PrimaryKey("PK_Pay", x => x.id);
                });

            // count and amount are both doubles, so a refund row can hold a fractional count.
            // create and verify are non-null longs, while createsid and verifysid are optional
            // strings. count is an SQL keyword and needs quoting in hand-written SQL.
            migrationBuilder.CreateTable(
                name: "Refund",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    amount = table.Column<double>(nullable: false),
                    count = table.Column<double>(nullable: false),
                    create = table.Column<long>(nullable: false),
                    createsid = table.Column<string>(maxLength: 50, nullable: true),
                    feescale = table.Column<string>(maxLength: 50, nullable: true),
                    feescalename = table.Column<string>(maxLength: 50, nullable: true),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    reasons = table.Column<string>(maxLength: 500, nullable: true),
                    state = table.Column<int>(nullable: false),
                    student = table.Column<string>(maxLength: 50, nullable: false),
                    verify = table.Column<long>(nullable: false),
                    verifysid = table.Column<string>(maxLength: 50, nullable: true),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // Key on id, so several refund rows may share one student.
                    table.PrimaryKey("PK_Refund", x => x.id);
                });

            // The widest table, with nineteen columns. balance sits beside amount with no check
            // constraint, so the database accepts any pair, such as a balance of 150 with an
            // amount of 100. feeorder is optional here although FeeOrderDetail requires its column
            // of the same name. type is an int, and update is an SQL keyword that needs quoting in
            // hand-written SQL.
            migrationBuilder.CreateTable(
                name: "RetainerFee",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    amount = table.Column<double>(nullable: false),
                    balance = table.Column<double>(nullable: false),
                    contract = table.Column<string>(maxLength: 50, nullable: true),
                    create = table.Column<long>(nullable: false),
                    createsid = table.Column<string>(maxLength: 50, nullable: true),
                    feeorder = table.Column<string>(maxLength: 50, nullable: true),
                    ispay = table.Column<int>(nullable: false),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    payid = table.Column<string>(maxLength: 50, nullable: true),
                    paytime = table.Column<long>(nullable: false),
                    purpose = table.Column<string>(maxLength: 50, nullable: true),
                    remarks = table.Column<string>(maxLength: 500, nullable: true),
                    sid = table.Column<string>(maxLength: 50, nullable: true),
                    state = table.Column<int>(nullable: false),
                    student = table.Column<string>(maxLength: 50, nullable: false),
                    type = table.Column<int>(nullable: false),
                    update = table.Column<long>(nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // Primary key on id; contract and payid may repeat across rows.
                    table.PrimaryKey("PK_RetainerFee", x => x.id);
                });

            // type is a nullable string of up to 50 characters here, while RetainerFee's type is a
            // required int. del and sex are ints with no null state, and avatar allows 150
            // characters.
            migrationBuilder.CreateTable(
                name: "Staff",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    avatar = table.Column<string>(maxLength: 150, nullable: true),
                    del = table.Column<int>(nullable: false),
                    name = table.Column<string>(maxLength: 50, nullable: false),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    position = table.Column<string>(maxLength: 50, nullable: true),
                    sex = table.Column<int>(nullable: false),
                    type = table.Column<string>(maxLength: 50, nullable: true),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // Key on id; no other column is unique, so two staff rows may share name and
                    // organ.
                    table.PrimaryKey("PK_Staff", x => x.id);
                });

            // Text limits are tighter than elsewhere. name, idnumber and both parentname and
            // telnumber columns are capped at 20 characters, and relationship1 and relationship2
            // at 30. The birthday is split into three int columns with no null state, so each row
            // needs a number in all three, and the database does not check that they form a valid
            // date.
            migrationBuilder.CreateTable(
                name: "Student",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    avatar = table.Column<string>(maxLength: 150, nullable: true),
                    birthdayday = table.Column<int>(nullable: false),
                    birthdaymonth = table.Column<int>(nullable: false),
                    birthdayyear = table.Column<int>(nullable: false),
                    classes = table.Column<string>(maxLength: 50, nullable: true),
                    del = table.Column<int>(nullable: false),
                    enrollmentyear = table.Column<int>(nullable: false),
                    idnumber = table.Column<string>(maxLength: 20, nullable: true),
                    islock = table.Column<int>(nullable: false),
                    name = table.Column<string>(maxLength: 20, nullable: false),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    parentname1 = table.Column<string>(maxLength: 20, nullable: true),
                    parentname2 = table.Column<string>(maxLength: 20, nullable: true),
                    pinying = table.Column<string>(maxLength: 50, nullable: true),
                    relationship1 = table.Column<string>(maxLength: 30, nullable: true),
                    relationship2 = table.Column<string>(maxLength: 30, nullable: true),
                    remarks = table.Column<string>(maxLength: 1000, nullable: true),
                    sex = table.Column<int>(nullable: false),
                    state = table.Column<int>(nullable: false),
                    studentid = table.Column<string>(maxLength: 50, nullable: true),
                    telnumber1 = table.Column<string>(maxLength: 20, nullable: true),
                    telnumber2 = table.Column<string>(maxLength: 20, nullable: true),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // Key on id; idnumber and studentid are not unique at the database level.
                    table.PrimaryKey("PK_Student", x => x.id);
                });

            // term and year are ints here, whereas the term columns in Entrance, FeeOrder,
            // FeeOrderDetail and Grade are strings of up to 50 characters. This table has no organ
            // column, and no unique constraint covers year and term together, so the same pair can
            // be inserted twice.
            migrationBuilder.CreateTable(
                name: "Term",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    create = table.Column<long>(nullable: false),
                    remarks = table.Column<string>(maxLength: 1000, nullable: true),
                    state = table.Column<int>(nullable: false),
                    term = table.Column<int>(nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false),
                    year = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    // Key on the string id, not on year or term.
                    table.PrimaryKey("PK_Term", x => x.id);
                });

            // Keyed by key rather than id, and the only table whose wkey may be null. https is an
            // int and update is a long, both required, and token allows up to 1000 characters. key
            // and update are SQL keywords that hand-written queries must quote.
            migrationBuilder.CreateTable(
                name: "Token",
                columns: table => new
                {
                    key = table.Column<string>(maxLength: 50, nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: true),
                    token = table.Column<string>(maxLength: 1000, nullable: true),
                    https = table.Column<int>(nullable: false),
                    update = table.Column<long>(nullable: false)
                },
                constraints: table =>
                {
                    // Because key is the primary key, inserting a second row with an existing key
                    // fails, so replacing the entry for a key takes an update of the existing row.
                    table.PrimaryKey("PK_Token", x => x.key);
                });
        }
    }
}
