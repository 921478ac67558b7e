/*
 * Drives the install, verify-file and sign-in endpoints through fixture HTTP clients, checking
 * JSON flags, page text and the Token table. The install test must run in order: a wrong token
 * fails the check and the right one succeeds, enroll then deploys, and a repeated check with the
 * same token reports the app as already installed.
 */
using Wlniao.i;

namespace App.Tests;

[Collection("app")]
public class PlatformTests
{
    [Fact]
    public async Task J1_install_checks_the_token_then_enroll_installs()
    {
        var client = AppFixture.Client("");
        var wrong = await AppFixture.Json(client, "/install?do=check&ihost=install.local&token=wrong");
        Assert.False(wrong.GetProperty("success").GetBoolean());
        var right = await AppFixture.Json(client, "/install?do=check&ihost=install.local&token=sample-token-0001");
        Assert.True(right.GetProperty("success").GetBoolean());
        using (var db = new Models.MyContext())
        {
            // The successful check stores a Token row keyed by the host, expected here to carry
            // wkey 10002.
            Assert.Equal("10002", db.Token.Single(a => a.key == "install.local").wkey);
        }
        Assert.Contains("应用部署成功", await AppFixture.Get(client, "/enroll?ihost=install.local&token=sample-token-0001"));
        var again = await AppFixture.Json(client, "/install?do=check&ihost=install.local&token=sample-token-0001");
        Assert.Contains("应用已安装", again.GetProperty("message").GetString());
        // Enroll also seeds the new host's Grade list, expected in exactly this order.
        Assert.Equal(new[] { "小班", "中班", "大班", "托班" }, Wlniao.i.Enum.GetList(iCommon.Create("install.local"), "Grade").Select(a => a.label));
    }

    [Fact]
    public async Task J2_verify_file_answers_its_text()
    {
        Assert.Equal("abc", await AppFixture.Get(AppFixture.Client(""), "/verify_abc.txt"));
    }

    [Fact]
    public async Task Sign_in_and_authorities_are_checked()
    {
        Assert.Contains("请先登录", await AppFixture.Get(AppFixture.Client(""), "/control?ihost=" + AppFixture.Host));
        Assert.Contains("控制面板", await AppFixture.Get(AppFixture.Client(AppFixture.Admin), "/control"));
        // A teacher client is refused setting the term and gets the generic no-authority message.
        var refused = await AppFixture.Json(AppFixture.Client(AppFixture.Teacher), "/term?do=set&year=2026&term=1");
        Assert.Equal("您暂无进行当前操作的权限", refused.GetProperty("message").GetString());
    }
}
