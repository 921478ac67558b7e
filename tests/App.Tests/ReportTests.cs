/*
 * Builds one student's payment records once, then checks the chart report pages for the current
 * month against last year. Records serializes callers on a static semaphore and caches the student
 * id in a static field, so every test in the class shares the same data and only the first
 * successful caller creates it. Pay turns an order into a payment with /topay and confirms it with
 * /pay. Report fetches a chart page for the organ with a date range appended.
 */
using Models;
using static App.Tests.AppFixture;

namespace App.Tests;

[Collection("app")]
public class ReportTests
{
    readonly HttpClient admin = Client(Admin);
    const string Organ = "organ-0001";
    /// <summary>
    /// Runs from the 1st to the last day of the current month: on 15 March, AddMonths(1) gives 15
    /// April, and subtracting 15 days gives 31 March.
    /// </summary>
    static readonly string Month = "&start=" + DateTime.Now.ToString("yyyy-MM-01") + "&end=" + DateTime.Now.AddMonths(1).AddDays(-DateTime.Now.Day).ToString("yyyy-MM-dd");
    /// <summary>
    /// Covers the whole previous calendar year, a range that records made by this run fall outside.
    /// </summary>
    static readonly string LastYear = "&start=" + (DateTime.Now.Year - 1) + "-01-01&end=" + (DateTime.Now.Year - 1) + "-12-31";
    static readonly SemaphoreSlim once = new SemaphoreSlim(1);
    static string student;

    async Task Pay(string from, string id, double amount, string payway = "1")
    {
        // The id in the /topay response is the payment to confirm; payway defaults to 1, which
        // skmxb shows as cash.
        var pay = (await Json(admin, "/topay?from=" + from + "&fromid=" + id)).GetProperty("id").GetString();
        await Json(admin, "/pay?id=" + pay + "&do=confirm", Form("payway", payway, "payamount", amount.ToString()));
    }
    /// <summary>a paid (cash) and an unpaid order, an order paid by transfer (way 5), a paid deposit and a verified refund of one student, made once</summary>
    async Task<string> Records()
    {
        // The lock plus the null check make the records only once even when tests run
        // concurrently; if a step throws, student stays null and the next caller starts again.
        await once.WaitAsync();
        try
        {
            if (student != null) return student;
            await SchoolTests.CurrentTerm(admin, 2050);
            var id = await SchoolTests.NewStudent(admin, "报表生", Organ);
            var fee = await ChargeTests.NewFee(admin, "报表费", 100, Organ);
            await Pay("feeorder", (await OrderTests.Bill(admin, id, (fee, 1))).GetProperty("id").GetString(), 100);
            // This bill for two units is left unpaid, and qfmxb expects its 200.00 as arrears.
            await OrderTests.Bill(admin, id, (fee, 2));
            await Pay("feeorder", (await OrderTests.Bill(admin, id, (await ChargeTests.NewFee(admin, "代扣费", 80, Organ), 1))).GetProperty("id").GetString(), 80, "5");
            await Pay("retainer", (await Json(admin, "/retainer?do=set", Form("student", id, "type", "2", "amount", "60", "purpose", "Purpose-Other"))).GetProperty("id").GetString(), 60);
            // The refund of 30 is sent and then verified, in that order, before tfmxb is expected
            // to list it.
            await Json(admin, "/refund?do=set", Form("student", id, "feescale", fee, "count", "1", "amount", "30", "reasons", "退学"));
            using (var db = new MyContext())
            {
                var refund = db.Refund.Single(a => a.student == id).id;
                await Json(admin, "/refund?do=sendto", Form("id", refund));
                await Json(admin, "/refund?do=verify", Form("id", refund));
            }
            // The id is cached only after every step has succeeded.
            return student = id;
        }
        finally
        {
            once.Release();
        }
    }
    async Task<string> Report(string name, string range) => await Get(admin, "/chart/" + name + "?organ=" + Organ + range);

    [Theory]
    [InlineData("yjfbb", "60.00", true)]
    [InlineData("skmxb", "现金", true)]
    [InlineData("qfmxb", "200.00", false)]
    [InlineData("tfmxb", "30.00", true)]
    public async Task J21_reports_list_the_student_in_range(string report, string value, bool ranged)
    {
        await Records();
        var month = await Report(report, Month);
        Assert.Contains("报表生", month);
        Assert.Contains(value, month);
        // arrears (qfmxb) stand whatever the range
        Assert.Equal(!ranged, (await Report(report, LastYear)).Contains("报表生"));
    }

    [Fact]
    public async Task J21_collection_summary_by_fee_item()
    {
        await Records();
        var month = await Report("skhzb", Month);
        Assert.Matches("报表费</td>.*>100.00</td>", month);
        // cash, card, online, prepaid, other (transfer), total
        Assert.Matches("代扣费</td><td[^>]*>80.00</td><td[^>]*>1</td>(<td[^>]*></td>){4}<td[^>]*>80.00</td><td[^>]*>80.00</td>", month);
        // Under last year's range the fee item is absent; a missing start date or a teacher client
        // yields error text instead of the table.
        Assert.DoesNotContain("报表费", await Report("skhzb", LastYear));
        Assert.Contains("报表开始时间未选择", await Get(admin, "/chart/skhzb?organ=" + Organ));
        Assert.Contains("您暂无进行当前操作的权限", await Get(Client(Teacher), "/chart/skhzb?organ=" + Organ + Month));
    }

    [Fact]
    public async Task J20_J21_pickers_and_export()
    {
        Assert.Contains("/chart/", await Get(admin, "/feechart"));
        Assert.Contains("qfmxb", await Get(admin, "/chart/index?organ=" + Organ + Month));
        // Both posts succeed, and the admin's later GET with a name returns the admin's own table
        // as report.xls, not the teacher's.
        Assert.True(Ok(await Json(admin, "/chart/export2xls", Form("table", "<tr><td>导出</td></tr>"))));
        Assert.True(Ok(await Json(Client(Teacher), "/chart/export2xls", Form("table", "<tr><td>别人的</td></tr>"))));
        var xls = await admin.GetAsync("/chart/export2xls?name=report");
        Assert.Equal(("attachment", "report.xls"), (xls.Content.Headers.ContentDisposition.DispositionType, xls.Content.Headers.ContentDisposition.FileName));
        Assert.Contains("<tr><td>导出</td></tr>", await xls.Content.ReadAsStringAsync());
    }
}
