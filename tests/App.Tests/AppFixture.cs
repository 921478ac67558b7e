/*
 * Builds one running app that every class in the "app" collection shares, then gives the tests
 * helpers to drive it over HTTP. The constructor prepares a private copy of the platform data and
 * points the app's environment settings at that copy, the emptied test database and a fixed port.
 * It then starts Program.Main, waits until the app answers, and installs the tenant through the
 * app's own routes. The helpers make cookie-keeping clients signed in by sid and read the answers
 * as text or as JSON.
 */
using System.Net;
using System.Text.Json;
using MySqlConnector;
using Newtonsoft.Json.Linq;

namespace App.Tests;

/// <summary>
/// Starts the program itself (Program.Main: migrate, Token.Init, listen) once, against a fresh MariaDB
/// database school_test and a copy of the sample platform data with a second host for the install test.
/// </summary>
public class AppFixture
{
    public const string Host = "xcenter.local";
    public const string Admin = "admin-000000000001";
    public const string Teacher = "teacher-00000000001";
    public const string Parent = "parent-00000000001";
    /// <summary>an account with rights on the school organ-0002 only</summary>
    public const string Campus = "campus-00000000001";
    public const string School = "organ-0002";
    public const string Url = "http://127.0.0.1:5099";
    public static readonly string Conn = "server=localhost;database=school_test;uid=school;pwd=school";

    public AppFixture()
    {
        var root = AppContext.BaseDirectory;
        // Walks up from the test output folder until it reaches the folder that holds
        // stubs/xcenter.json.
        while (!File.Exists(Path.Combine(root, "stubs", "xcenter.json")))
        {
            root = Path.GetDirectoryName(root);
        }
        var data = JObject.Parse(File.ReadAllText(Path.Combine(root, "stubs", "xcenter.json")));
        // The second host is cloned before the campus account and second parent are added, so
        // install.local does not get those two entries; it differs from Host only by its wkey.
        var second = (JObject)data[Host].DeepClone();
        second["wkey"] = "10002";
        data["install.local"] = second;
        ((JArray)data[Host]["accounts"]).Add(JObject.FromObject(new { sid = Campus, name = "东园会计", organs = new[] { School },
            authorities = new[] { "School_Control", "School_FeeOrder", "School_FeeOrder_Create", "School_Refund", "School_Refund_Editor", "School_Discount",
                "School_Discount_Editor", "School_Retainer", "School_Retainer_Editor", "School_Student", "School_Student_Editor", "School_Student_Entrance" } }));
        ((JArray)data[Host]["users"]).Add(JObject.FromObject(new { sid = "parent-00000000002", mobile = "13900000009", name = "家长二" }));
        // A fresh temporary folder holds the edited data and the state file, so the sample file
        // under stubs is never written.
        var dir = Directory.CreateTempSubdirectory("school-tests").FullName;
        File.WriteAllText(Path.Combine(dir, "xcenter.json"), data.ToString());
        // These are set in this process before Program.Main starts; for example, the stub's
        // DbConnectInfo and XCore read WLN_CONNSTR_MYSQL and WLN_LISTEN_URLS on every access.
        Environment.SetEnvironmentVariable("WLN_XCENTER_DATA", Path.Combine(dir, "xcenter.json"));
        Environment.SetEnvironmentVariable("WLN_XCENTER_STATE", Path.Combine(dir, "state.json"));
        Environment.SetEnvironmentVariable("WLN_CONNSTR_MYSQL", Conn);
        Environment.SetEnvironmentVariable("WLN_LISTEN_URLS", Url);
        // This connection names no database, because school_test is about to be dropped and
        // created again.
        using (var db = new MySqlConnection("server=localhost;uid=school;pwd=school"))
        {
            db.Open();
            new MySqlCommand("DROP DATABASE IF EXISTS school_test; CREATE DATABASE school_test;", db).ExecuteNonQuery();
        }
        // The app runs from src, so any relative paths it opens resolve there.
        Directory.SetCurrentDirectory(Path.Combine(root, "src"));
        // A background thread lets the test process exit while Main is still listening.
        new Thread(() => Program.Main(new string[0])) { IsBackground = true }.Start();
        using var probe = new HttpClient();
        // Tries up to 100 times with 200 ms between failures, about 20 seconds. Any HTTP answer,
        // even a 404, ends the loop, because only a thrown request error makes it retry.
        for (var i = 0; i < 100; i++)
        {
            try { probe.GetAsync(Url + "/verify_up.txt").Wait(); break; } catch { Thread.Sleep(200); }
        }
        // install into the sample tenant through the app's own routes
        var admin = Client("");
        // Runs the install check first and then the enroll, both with the sample token and from a
        // client that has not signed in.
        Get(admin, "/install?do=check&ihost=" + Host + "&token=sample-token-0001").Wait();
        Get(admin, "/enroll?ihost=" + Host + "&token=sample-token-0001").Wait();
    }

    /// <summary>a browser signed in as sid (none: "")</summary>
    public static HttpClient Client(string sid, string host = Host)
    {
        // Redirects are not followed, so the tests see them. The cookie container keeps the
        // session that /ajax/select sets.
        var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false }) { BaseAddress = new Uri(Url) };
        if (sid != "")
        {
            // Signing in is a plain GET; the cookie it sets stays in this client for later calls.
            client.GetAsync("/ajax/select?ihost=" + host + "&sid=" + sid).Wait();
        }
        return client;
    }
    public static async Task<string> Get(HttpClient client, string path)
    {
        // The body is HTML-decoded, so tests can match Chinese text and quotes literally.
        return WebUtility.HtmlDecode(await (await client.GetAsync(path)).Content.ReadAsStringAsync());
    }
    public static Dictionary<string, string> Form(params string[] pairs)
    {
        var form = new Dictionary<string, string>();
        // Reads the arguments as name, value pairs; an odd count throws when it reaches the last
        // name.
        for (var i = 0; i < pairs.Length; i += 2) form[pairs[i]] = pairs[i + 1];
        return form;
    }
    /// <summary>
    /// Accepts either "message" or "Message", since answers use both spellings.
    /// </summary>
    public static string Message(JsonElement res) => res.GetProperty(res.TryGetProperty("message", out _) ? "message" : "Message").GetString();
    /// <summary>
    /// An answer counts as OK when either its "success" or its "result" property is true.
    /// </summary>
    public static bool Ok(JsonElement res) => res.TryGetProperty("success", out var s) && s.GetBoolean() || res.TryGetProperty("result", out var r) && r.GetBoolean();
    /// <summary>GET, or POST as a form when data is given; the JSON answer</summary>
    public static async Task<JsonElement> Json(HttpClient client, string path, Dictionary<string, string> data = null)
    {
        var res = data == null ? await client.GetAsync(path) : await client.PostAsync(path, new FormUrlEncodedContent(data));
        return JsonDocument.Parse(await res.Content.ReadAsStringAsync()).RootElement;
    }
}

/// <summary>
/// Every class marked [Collection("app")] gets this single AppFixture, which is built once before
/// the first of them runs.
/// </summary>
[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFixture> { }
