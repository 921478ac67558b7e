/*
 * Starts the web application: it first migrates the database schema and initializes Token data,
 * then runs Kestrel with Startup, which registers the database context and MVC and maps URL
 * patterns to controllers. Setup failures are only printed, so the host starts even when the
 * database is unreachable.
 */
using Wlniao;
using Wlniao.XCore;
using System;
using System.IO;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http;

public class Program
{
    /// <summary>
    /// 微信头像
    /// </summary>
    internal const string avatar = "/img/avatar.svg";
    /// <summary>
    /// 公众号链接
    /// </summary>
    internal static string iAppUrl = Config.GetEnvironment("iAppUrl");
    /// <summary>
    /// 程序主入口
    /// </summary>
    public static void Main(string[] args)
    {
        try
        {
            using (Models.MyContext db = new Models.MyContext())
            {
                try
                {
                    // A failed migration is reported, but Token.Init still runs; a failure outside
                    // this block prints "Init Faild" instead.
                    db.Database.Migrate();
                }
                catch
                {
                    System.Console.WriteLine("Migrate Faild");
                }
                Models.Token.Init(db);
            }
        }
        catch
        {
            System.Console.WriteLine("Init Faild");
        }
        new WebHostBuilder().UseKestrel().UseContentRoot(Directory.GetCurrentDirectory()).UseStartup<Startup>().UseUrls(XCore.ListenUrls).Build().Run();
    }
}
public class Startup
{
    public Startup(IHostingEnvironment env)
    {
    }
    public void ConfigureServices(IServiceCollection services)
    {
        // A null options action leaves MyContext to configure itself in OnConfiguring, with one
        // scoped instance per request.
        services.AddEntityFrameworkMySql().AddDbContext<Models.MyContext>((Action<DbContextOptionsBuilder>)null, ServiceLifetime.Scoped, ServiceLifetime.Scoped);
        _ = services.AddMvc(o => o.EnableEndpointRouting = false);
    }
    public void Configure(IApplicationBuilder app)
    {
        _ = app.UseStaticFiles();
        _ = app.UseMvc(routes =>
        {
            // Routes are tried in order, so the wx, app, ajax and chart prefixes match before the
            // catch-all {action}/{op} and {action} patterns send other paths to the app
            // controller.
            routes.MapRoute("Docs", "{filename}.txt", new { controller = "xcenter", action = "verify" });
            routes.MapRoute("Wxin", "wx/{action}", new { controller = "wx", action = "index" });
            routes.MapRoute("App0", "app/{action}/{op}", new { controller = "app", action = "index" });
            routes.MapRoute("App1", "app/{action}", new { controller = "app", action = "index" });
            routes.MapRoute("App2", "ajax/{action}", new { controller = "ajax", action = "index" });
            routes.MapRoute("App3", "chart/{action}", new { controller = "chart", action = "index" });
            routes.MapRoute("App4", "{action}/{op}", new { controller = "app" });
            routes.MapRoute("App5", "{action}", new { controller = "app" });
            routes.MapRoute("Root", "", new { controller = "app", action = "index" });
        });
    }
}
