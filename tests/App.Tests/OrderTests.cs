/*
 * Tests fee orders and their payment against the running app. Bill posts the items as JSON, all
 * with one start date. PayOf sets a term, makes a fee item with a unique name, bills it and asks
 * topay for the Pay. The tests then confirm payments by payway and check the FeeOrder, Pay,
 * Discount and RetainerFee rows through MyContext.
 */
using System.Text.Json;
using Models;
using static App.Tests.AppFixture;

namespace App.Tests;

[Collection("app")]
public class OrderTests
{
    readonly HttpClient admin = Client(Admin);
    async Task<JsonElement> Do(string path, params string[] pairs) => await Json(admin, path, Form(pairs));

    /// <summary>a fee order for the student over (fee, count) items, through /feeorder?do=set</summary>
    public static async Task<JsonElement> Bill(HttpClient client, string student, params (string fee, double count)[] items)
    {
        // Each item is sent as id, count and a fixed start date.
        var json = JsonSerializer.Serialize(items.Select(a => new { id = a.fee, count = a.count, date = "2026-09-01" }));
        return await Json(client, "/feeorder?do=set", Form("student", student, "items", json));
    }
    /// <summary>the Pay of a new order of one item at this price</summary>
    async Task<string> PayOf(string student, double price)
    {
        await SchoolTests.CurrentTerm(admin, 2040);
        // Six hex characters from a new Guid keep each fee name unique, so the Single lookup in
        // NewFee finds exactly one row.
        var order = await Bill(admin, student, (await ChargeTests.NewFee(admin, "费" + Guid.NewGuid().ToString("N")[..6], price), 1));
        return (await Json(admin, "/topay?from=feeorder&fromid=" + order.GetProperty("id").GetString())).GetProperty("id").GetString();
    }

    [Fact]
    public async Task J15_J16_J17_order_totals_payment_and_discount_use()
    {
        await SchoolTests.CurrentTerm(admin, 2041);
        var student = await SchoolTests.NewStudent(admin, "清单生");
        var a = await ChargeTests.NewFee(admin, "美术课", 100);
        var b = await ChargeTests.NewFee(admin, "舞蹈课", 300);
        var c = await ChargeTests.NewFee(admin, "午托费", 50);
        await ChargeTests.ApprovedDiscount(admin, student, a, 0, 0.8);
        await ChargeTests.ApprovedDiscount(admin, student, b, 1, 250);
        var twice = await ChargeTests.ApprovedDiscount(admin, student, c, 2, 20);
        // Worked totals: full price 2×100 + 300 + 50 = 550. Discounts: 200 × (1 − 0.8) = 40, 300 −
        // 250 = 50, and 20 off, 110 in all. The amount due is 440.
        var res = await Bill(admin, student, (a, 2), (b, 1), (c, 1));
        // The student has no parent, so pushing the order fails, yet the order is still saved with
        // pushstate 1.
        Assert.Contains("推送失败：学员未绑定家长账号", Message(res));
        var id = res.GetProperty("id").GetString();
        using (var db = new MyContext())
        {
            var order = db.FeeOrder.Single(x => x.id == id);
            Assert.Equal((550d, 110d, 1), (order.fullprice, order.discount, order.pushstate));
            Assert.Equal(new[] { "2026-09-01", "2026-10-31" }, db.FeeOrderDetail.Where(x => x.feeorder == id && x.feescale == a).Select(x => new[] { x.begintime, x.endtime }).Single());
        }
        var pager = await Json(admin, "/feeorder?do=pager&student=" + student);
        Assert.Equal("440.00", pager.GetProperty("rows")[0].GetProperty("amount").GetString());
        var campus = Client(Campus);
        // The order is in organ-0002, so the campus account sees exactly one order for this
        // student.
        Assert.Equal(1, (await Json(campus, "/feeorder?do=pager&student=" + student)).GetProperty("total").GetInt32());
        var west = await SchoolTests.NewStudent(admin, "西园清单生", "organ-0003");
        await Bill(admin, west, (await ChargeTests.NewFee(admin, "西园费", 10, "organ-0003"), 1));
        // Asking by a student or by the school of organ-0003 is refused for the campus account.
        foreach (var query in new[] { "student=" + west, "school=organ-0003" })
        {
            Assert.Equal("您暂无进行当前操作的权限", Message(await Json(campus, "/feeorder?do=pager&" + query)));
        }
        using (var db = new MyContext())
        {
            // Giving the mode 2 discount two uses shows below that paying uses exactly one of
            // them.
            db.Discount.Single(x => x.id == twice).times = 2;
            db.SaveChanges();
        }
        var pay = await Json(admin, "/topay?from=feeorder&fromid=" + id);
        var payId = pay.GetProperty("id").GetString();
        Assert.Contains("￥440.00", await Get(admin, "/pay?id=" + payId));
        Assert.True(Ok(await Do("/pay?id=" + payId + "&do=confirm", "payway", "1", "payamount", "440")));
        using (var db = new MyContext())
        {
            var order = db.FeeOrder.Single(x => x.id == id);
            Assert.Equal((1, 440d, payId), (order.ispay, order.paid, order.payid));
            // Ordered by mode, the mode 2 discount goes from the 2 set above down to 1.
            Assert.Equal(new[] { 0, 0, 1 }, db.Discount.Where(x => x.student == student).OrderBy(x => x.mode).Select(x => x.times).ToArray());
        }
        // paying is counted once: asking to pay again, or opening the paid bill, uses no discount
        await Json(admin, "/topay?from=feeorder&fromid=" + id);
        await admin.GetAsync("/pay?id=" + payId);
        using (var db = new MyContext()) Assert.Equal(1, db.Discount.Single(x => x.id == twice).times);
    }

    [Fact]
    public async Task J17_card_dates_and_prepaid_deduction()
    {
        var student = await SchoolTests.NewStudent(admin, "抵扣生");
        var payId = await PayOf(student, 200);
        // A date 40 days back is outside the one-month window, and a date 2 days ahead is in the
        // future; both are refused before any payment.
        Assert.Equal("您选择的日期无效，只能补录一月内的记录", Message(await Do("/pay?id=" + payId + "&do=confirm", "payway", "2", "payamount", "200", "paytime", DateTime.Now.AddDays(-40).ToString("yyyy-MM-dd"))));
        Assert.Equal("您选择的日期无效，不能大于当前日期", Message(await Do("/pay?id=" + payId + "&do=confirm", "payway", "2", "payamount", "200", "paytime", DateTime.Now.AddDays(2).ToString("yyyy-MM-dd"))));
        // Payway 6 pays from prepayments, and this student has none yet.
        Assert.Equal("预缴费用不足，请先充值或使用其它支付方式", Message(await Do("/pay?id=" + payId + "&do=confirm", "payway", "6")));
        var retainer = (await Do("/retainer?do=set", "student", student, "type", "1", "amount", "500", "purpose", "Purpose-BJF")).GetProperty("id").GetString();
        var topup = (await Json(admin, "/topay?from=retainer&fromid=" + retainer)).GetProperty("id").GetString();
        await Do("/pay?id=" + topup + "&do=confirm", "payway", "1", "payamount", "500");
        Assert.True(Ok(await Do("/pay?id=" + payId + "&do=confirm", "payway", "6")));
        using var db = new MyContext();
        var deduction = db.RetainerFee.Single(x => x.student == student && x.type == 0);
        // The deduction is a type 0 row: −200 against the 500 topped up leaves a balance of 300.
        Assert.Equal((-200d, 300d, payId), (deduction.amount, deduction.balance, deduction.payid));
    }

    [Fact]
    public async Task J18_receipt_writes_the_total_in_chinese_capitals()
    {
        var student = await SchoolTests.NewStudent(admin, "小票生");
        // 1234.05 has no jiao, so 零 is written before the 伍分. 100 has no fractional part and ends
        // in 整.
        foreach (var (price, capitals) in new[] { (1234.05, "壹仟贰佰叁拾肆元零伍分"), (100d, "壹佰元整") })
        {
            var payId = await PayOf(student, price);
            await Do("/pay?id=" + payId + "&do=confirm", "payway", "5", "payamount", price.ToString());
            var ticket = await Get(admin, "/ticket?id=" + payId);
            Assert.Contains("<span id=\"chn\">" + capitals + "</span>", ticket);
            // The total is shown with two decimals, for example 100 becomes "100.00".
            Assert.Contains("<span id=\"total\">" + price.ToString("F2") + "</span>", ticket);
        }
    }

    [Fact]
    public async Task J17_wechat_payment_is_taken_by_check()
    {
        var student = await SchoolTests.NewStudent(admin, "微信生");
        var payId = await PayOf(student, 88);
        // check fails while no WeChat payment has been made.
        Assert.False(Ok(await Do("/pay?id=" + payId + "&do=check")));
        string payid;
        using (var db = new MyContext()) payid = db.Pay.Single(x => x.id == payId).payid;
        // The QR-pay answer's data carries "NATIVE".
        Assert.Contains("NATIVE", (await Json(admin, "/pay?id=" + payId + "&do=wx_qrpay")).GetProperty("data").GetString());
        Wlniao.i.iCommon.MarkWxPaid(payid, 88);
        // After the call above, check takes the payment and stores payway 3 with the amount 88.
        Assert.True(Ok(await Do("/pay?id=" + payId + "&do=check")));
        using (var db = new MyContext()) Assert.Equal((3, 88d), db.Pay.Where(x => x.id == payId).Select(x => new ValueTuple<int, double>(x.payway, x.payamount)).Single());
    }

    [Fact]
    public async Task J19_client_cashier_page()
    {
        // The cashier page posts orders to /feeorder?do=set.
        var page = await Get(admin, "/charge");
        Assert.Contains("/feeorder?do=set", page);
        Assert.Contains("学号", page);
    }
}
