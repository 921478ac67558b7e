/*
 * Tests fee items, prepayments, discounts and refunds by posting forms as the admin, then checking
 * both the JSON answers and the database rows read through MyContext. NewFee and ApprovedDiscount
 * are shared with OrderTests. OtherSchool makes records in organ-0003 together with the campus
 * client, whose rights cover organ-0002 only, so each test can check that this account is refused.
 * All tests share one app and one database, so they find rows by unique names or student ids.
 */
using System.Text.Json;
using Models;
using static App.Tests.AppFixture;

namespace App.Tests;

[Collection("app")]
public class ChargeTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test signs in its own admin client.
    /// </summary>
    readonly HttpClient admin = Client(Admin);
    /// <summary>
    /// The pairs are field name followed by value, posted as a form.
    /// </summary>
    async Task<JsonElement> Do(string path, params string[] pairs) => await Json(admin, path, Form(pairs));
    /// <summary>a student and a fee item of organ-0003, and an account with rights on organ-0002 only</summary>
    async Task<(string, string, HttpClient)> OtherSchool(string name) => (await SchoolTests.NewStudent(admin, name, "organ-0003"), await NewFee(admin, name + "费", 10, "organ-0003"), Client(Campus));

    public static async Task<string> NewFee(HttpClient client, string name, double price, string organ = School)
    {
        Assert.True(Ok(await Json(client, "/feescale?do=set", Form("name", name, "price", price.ToString(), "feenumber", "F", "organ", organ))));
        using var db = new MyContext();
        // Single throws unless exactly one item with this name and organ has state above zero, so
        // callers give each new fee a name that is not already in use.
        return db.FeeScale.Single(a => a.name == name && a.organ == organ && a.state > 0).id;
    }
    /// <summary>a discount approved through sendto and verify</summary>
    public static async Task<string> ApprovedDiscount(HttpClient client, string student, string fee, int mode, double quotiety)
    {
        Assert.True(Ok(await Json(client, "/discount?do=set", Form("student", student, "feescale", fee, "mode", mode.ToString(), "quotiety", quotiety.ToString(), "reasons", "测试"))));
        using var db = new MyContext();
        // ToList comes before Last, so the newest row by create is picked in memory.
        var id = db.Discount.Where(a => a.student == student && a.feescale == fee).OrderBy(a => a.create).ToList().Last().id;
        // The answers to sendto and verify are not checked here; J13 checks that the discount
        // reaches state 3.
        await Json(client, "/discount?do=sendto", Form("id", id));
        await Json(client, "/discount?do=verify", Form("id", id));
        return id;
    }

    [Fact]
    public async Task J11_fee_items()
    {
        // A price that is not a number is refused before any item exists.
        Assert.Equal("单价金额格式不对", Message(await Do("/feescale?do=set", "name", "书本费", "price", "十元", "organ", School)));
        var fee = await NewFee(admin, "书本费", 80);
        await NewFee(admin, "校服费", 150);
        var tree = await Json(admin, "/feescale?do=tree&organ=" + School);
        // The tree gives the price as text with two decimals: 80 becomes "80.00".
        Assert.Contains(tree.EnumerateArray(), a => a.GetProperty("id").GetString() == fee && a.GetProperty("price").GetString() == "80.00");
        await Do("/feescale?do=del", "id", fee);
        Assert.DoesNotContain((await Json(admin, "/feescale?do=tree&organ=" + School)).EnumerateArray(), a => a.GetProperty("id").GetString() == fee);
        Assert.Equal("您暂无进行当前操作的权限", Message(await Json(Client(Teacher), "/feescale?do=set", Form("name", "x", "price", "1", "organ", School))));
    }

    [Fact]
    public async Task J12_prepayments_verify_total_delete()
    {
        var student = await SchoolTests.NewStudent(admin, "预缴生", "organ-0003");
        Assert.Equal("缴费金额不能小于零", Message(await Do("/retainer?do=set", "student", student, "type", "1", "amount", "-5", "purpose", "Purpose-BJF")));
        // A type 1 record is refused verify below, while the type 3 record passes it.
        var paid = (await Do("/retainer?do=set", "student", student, "type", "1", "amount", "300", "purpose", "Purpose-BJF")).GetProperty("id").GetString();
        Assert.Equal("此记录无须审核", Message(await Do("/retainer?do=verify", "id", paid)));
        // topay turns the prepayment into a Pay, which is then confirmed in cash for the full 300.
        var pay = (await Json(admin, "/topay?from=retainer&fromid=" + paid)).GetProperty("id").GetString();
        Assert.True(Ok(await Do("/pay?id=" + pay + "&do=confirm", "payway", "1", "payamount", "300")));
        var back = (await Do("/retainer?do=set", "student", student, "type", "3", "amount", "50", "purpose", "Purpose-Other")).GetProperty("id").GetString();
        Assert.True(Ok(await Do("/retainer?do=verify", "id", back)));
        using (var db = new MyContext())
        {
            // 350 is the 300 already paid plus this 50.
            Assert.Equal(350, db.RetainerFee.Single(a => a.id == back).balance);
        }
        Assert.Equal("禁止删除已缴费的记录", Message(await Do("/retainer?do=del", "id", paid)));
        // This exact text holds only while this is the one paid prepayment in organ-0003.
        Assert.Equal("定金￥0.00，预缴费用￥300.00，已抵扣￥0.00，总余额￥300.00", Message(await Json(admin, "/retainer?do=total&school=organ-0003")));
        // newest first among the paid: the records are made in one second, so their times are set apart here, against the order of their ids
        using (var db = new MyContext())
        {
            var rows = db.RetainerFee.Where(a => a.student == student).OrderBy(a => a.id).ToList();
            // Each create is set to 1000 plus its place in id order, and paytime is 2000 for all
            // of them. With equal pay times, the pager must order by create, newest first, which
            // gives the ids reversed.
            for (var i = 0; i < rows.Count; i++) (rows[i].create, rows[i].paytime) = (1000 + i, 2000);
            db.SaveChanges();
            var newest = rows.Select(a => a.id).Reverse().ToArray();
            Assert.Equal(newest, (await Json(admin, "/retainer?do=pager&student=" + student)).GetProperty("rows").EnumerateArray().Select(a => a.GetProperty("id").GetString()).ToArray());
        }
        // An unknown student gives the invalid-record message rather than a permission error.
        Assert.Equal("提交失败，要编辑的记录无效", Message(await Do("/retainer?do=set", "student", "no-such-student", "type", "1", "amount", "5", "purpose", "Purpose-BJF")));
        var (west, _, campus) = await OtherSchool("西园预缴生");
        // The form claims organ-0002, where the campus account has rights, yet the student is in
        // organ-0003; the refusal shows the claimed organ does not let the request through.
        Assert.Equal("您暂无进行当前操作的权限", Message(await Json(campus, "/retainer?do=set", Form("organ", School, "student", west, "type", "1", "amount", "5", "purpose", "Purpose-BJF"))));
        // This student is in organ-0003 too, so listing their records is refused as well.
        Assert.Equal("您暂无进行当前操作的权限", Message(await Json(campus, "/retainer?do=pager&student=" + student)));
    }

    [Fact]
    public async Task J13_discounts_follow_the_verify_setting()
    {
        var student = await SchoolTests.NewStudent(admin, "优惠生");
        var fee = await NewFee(admin, "兴趣班", 200);
        // Mode 0 takes a rate: 1 leaves the price unchanged and is refused, while 0.8 is accepted
        // below. Mode 1 takes a price: 200 equals the fee's price and is refused.
        Assert.Equal("您填写的折扣无效", Message(await Do("/discount?do=set", "student", student, "feescale", fee, "mode", "0", "quotiety", "1", "reasons", "r")));
        Assert.Equal("您填写的优惠价格无效", Message(await Do("/discount?do=set", "student", student, "feescale", fee, "mode", "1", "quotiety", "200", "reasons", "r")));
        var id = await ApprovedDiscount(admin, student, fee, 0, 0.8);
        using (var db = new MyContext())
        {
            // State 3 is the approved state reached after sendto and verify.
            Assert.Equal(3, db.Discount.Single(a => a.id == id).state);
        }
        Assert.Equal("您暂无进行当前操作的权限", Message(await Json(Client(Teacher), "/discountall?do=stop")));
        var (west, westFee, campus) = await OtherSchool("西园优惠生");
        Assert.Equal("您暂无进行当前操作的权限", Message(await Json(campus, "/discount?do=set", Form("organ", School, "student", west, "feescale", westFee, "mode", "2", "quotiety", "5", "reasons", "r"))));
        Assert.Equal("您暂无进行当前操作的权限", Message(await Json(campus, "/discountall?do=pager")));
        // Turning the verify step off changes a setting every test shares, so the finally block
        // turns it back on even if an assert fails.
        Assert.True(Ok(await Do("/discountall?do=stop")));
        try
        {
            await Do("/discount?do=set", "student", student, "feescale", fee, "mode", "2", "quotiety", "20", "reasons", "r");
            using var db = new MyContext();
            // With verify off, a new discount is approved at once, at state 3.
            Assert.Equal(3, db.Discount.Single(a => a.student == student && a.mode == 2).state);
            var used = db.Discount.Single(a => a.id == id);
            // times counts the uses left (OrderTests sees it fall by one on payment), so 0 marks
            // this discount as used, which the delete below refuses.
            used.times = 0;
            db.SaveChanges();
        }
        finally
        {
            Assert.True(Ok(await Do("/discountall?do=open")));
        }
        Assert.Equal("禁止删除已使用的优惠", Message(await Do("/discountall?do=delete", "id", id)));
        await Do("/discount?do=set", "student", student, "feescale", fee, "mode", "2", "quotiety", "10", "reasons", "r");
        using (var db = new MyContext())
        {
            // With verify on again, a new discount starts at state 0 and waits for sendto.
            Assert.Equal(0, db.Discount.Single(a => a.student == student && a.quotiety == 10).state);
        }
    }

    [Fact]
    public async Task J14_refund_from_request_to_verified()
    {
        var student = await SchoolTests.NewStudent(admin, "退费生");
        var fee = await NewFee(admin, "托管费", 500);
        Assert.True(Ok(await Do("/refund?do=set", "student", student, "feescale", fee, "count", "1", "amount", "100", "reasons", "请假")));
        string id;
        using (var db = new MyContext())
        {
            id = db.Refund.Single(a => a.student == student).id;
        }
        Assert.True(Ok(await Do("/refund?do=sendto", "id", id)));
        // A refund that has been sent cannot be deleted; reback returns it, and it is then sent
        // again.
        Assert.Equal("禁止删除已送审的记录", Message(await Do("/refund?do=delete", "id", id)));
        Assert.True(Ok(await Do("/refundall?do=reback", "id", id)));
        Assert.True(Ok(await Do("/refund?do=sendto", "id", id)));
        Assert.True(Ok(await Do("/refundall?do=verify", "id", id)));
        var row = (await Json(admin, "/refund?do=pager&student=" + student)).GetProperty("rows")[0];
        // State 3 is the verified state, the same value as for discounts.
        Assert.Equal(3, row.GetProperty("state").GetInt32());
        var (west, westFee, campus) = await OtherSchool("西园退费生");
        Assert.Equal("您暂无进行当前操作的权限", Message(await Json(campus, "/refund?do=set", Form("organ", School, "student", west, "feescale", westFee, "count", "1", "amount", "5", "reasons", "r"))));
        // The campus account may not list organ-0003's refunds or the list of all refunds.
        foreach (var list in new[] { "/refund?do=pager&school=organ-0003", "/refundall?do=pager" })
        {
            Assert.Equal("您暂无进行当前操作的权限", Message(await Json(campus, list)));
        }
    }
}
