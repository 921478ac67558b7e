/*
 * Plays a parent on the WeChat-facing pages: ParentClient opens /wx/student with a sid on a fresh
 * client, and later calls on that client act for that parent. The tests check which students a
 * parent may select, that orders of other students stay hidden, and that payment through the
 * notice endpoint or the admin's confirm updates the order and the balance.
 */
using Models;
using static App.Tests.AppFixture;

namespace App.Tests;

[Collection("app")]
public class WxTests
{
    readonly HttpClient admin = Client(Admin);

    static async Task<HttpClient> ParentClient(string sid)
    {
        var client = Client("");
        // This first visit with sid ties the parent to the client; the page body is ignored.
        await Get(client, "/wx/student?ihost=" + Host + "&sid=" + sid);
        return client;
    }

    [Fact]
    public async Task J22_J23_parent_sees_and_pays_the_order()
    {
        await SchoolTests.CurrentTerm(admin, 2060);
        // The mobile 13800000001 lets AppFixture.Parent select this student, while the student
        // made without it is refused.
        var student = await SchoolTests.NewStudent(admin, "家长娃", School, "13800000001");
        var fee = await ChargeTests.NewFee(admin, "家长费", 120);
        var order = (await OrderTests.Bill(admin, student, (fee, 1))).GetProperty("id").GetString();
        var otherStudent = await SchoolTests.NewStudent(admin, "别家娃");
        var other = (await OrderTests.Bill(admin, otherStudent, (fee, 1))).GetProperty("id").GetString();

        var parent = await ParentClient(AppFixture.Parent);
        Assert.False(Ok(await Json(parent, "/wx/student?do=select", Form("student", otherStudent))));
        Assert.True(Ok(await Json(parent, "/wx/student?do=select", Form("student", student))));
        Assert.Contains("家长娃", await Get(parent, "/wx/student"));
        Assert.Equal(order, (await Json(parent, "/wx/orderlist?do=list&state=0")).GetProperty("rows")[0].GetProperty("id").GetString());
        var view = await Get(parent, "/wx/orderview?id=" + order);
        Assert.Contains("120.00", view);
        // The pay id is taken from the /wx/pay/ link on the order page.
        var pay = System.Text.RegularExpressions.Regex.Match(view, "/wx/pay/([0-9a-f-]+)").Groups[1].Value;
        Assert.Contains("缴费清单无效", await Get(parent, "/wx/orderview?id=" + other));

        // The notice answers FAIL until the payment is marked paid, then SUCCESS, and the order's
        // ispay becomes 1.
        Assert.Contains("FAIL", await Get(Client(""), "/wx_notice/" + pay));
        using (var db = new MyContext()) Wlniao.i.iCommon.MarkWxPaid(db.Pay.Single(a => a.id == pay).payid, 120);
        Assert.Contains("SUCCESS", await Get(Client(""), "/wx_notice/" + pay));
        using (var db = new MyContext()) Assert.Equal(1, db.FeeOrder.Single(a => a.id == order).ispay);
        Assert.Contains("已支付", await Get(parent, "/wx/orderview?id=" + order));
    }

    [Fact]
    public async Task J22_recharge_makes_a_payable_prepayment()
    {
        var student = await SchoolTests.NewStudent(admin, "充值娃", School, "13800000001");
        var parent = await ParentClient(AppFixture.Parent);
        await Json(parent, "/wx/student?do=select", Form("student", student));
        // Zero and non-numeric amounts are refused with distinct messages.
        Assert.Equal("充值金额必须大于零", Message(await Json(parent, "/wx/recharge?do=recharge", Form("amount", "0"))));
        Assert.Equal("充值金额格式错误，请修改", Message(await Json(parent, "/wx/recharge?do=recharge", Form("amount", "十元"))));
        var link = (await Json(parent, "/wx/recharge?do=recharge", Form("amount", "100"))).GetProperty("data").GetString();
        var pay = link.Replace("/wx/pay/", "");
        // 100 yuan appears as total_fee 10000, the WeChat Pay amount in fen; the check reports
        // unpaid until the admin confirms the payment.
        Assert.Contains("\"total_fee\":10000", await Get(parent, link + "?toolkitId=openid-1"));
        Assert.False(Ok(await Json(parent, link + "?do=check")));
        await Json(admin, "/pay?id=" + pay + "&do=confirm", Form("payway", "1", "payamount", "100"));
        Assert.Contains("100.00", await Get(parent, "/wx/student"));
    }

    [Fact]
    public async Task J22_parent_without_a_matching_mobile_has_no_student()
    {
        // A parent sid whose mobile matches no student sees the no-bound-student text and cannot
        // view an unrelated order.
        var parent = await ParentClient("parent-00000000002");
        Assert.Contains("暂无绑定的学员信息", await Get(parent, "/wx/student"));
        await SchoolTests.CurrentTerm(admin, 2061);
        var order = (await OrderTests.Bill(admin, await SchoolTests.NewStudent(admin, "无关娃"), (await ChargeTests.NewFee(admin, "无关费", 5), 1))).GetProperty("id").GetString();
        Assert.Contains("缴费清单无效", await Get(parent, "/wx/orderview?id=" + order));
        Assert.True(Ok(await Json(parent, "/wx/ajax?do=logout")));
    }
}
