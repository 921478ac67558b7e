// Stand-in for the Wlniao.i platform SDK and the hosted platform behind it (a sign-in service that commands
// tenants; not rebuilt). Each platform host's data (token, wkey, organs, accounts, parents' users, settings,
// labels) is read from the JSON file named by WLN_XCENTER_DATA (sample: stubs/xcenter.json); what the app
// posts to the platform (enroll, written settings, WeChat messages) is kept in the file named by
// WLN_XCENTER_STATE. WeChat and WeChat Pay are not rebuilt: see WxPush, QueryWxPay, NewWxQrPay, NewWxMpPay.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Wlniao.i
{
    internal class TenantData
    {
        public string token = "";
        public string wkey = "";
        public bool https;
        public List<Organ> organs = new List<Organ>();
        public List<AccountData> accounts = new List<AccountData>();
        public List<User> users = new List<User>();
        public Dictionary<string, string> settings = new Dictionary<string, string>();
        public Dictionary<string, string> labels = new Dictionary<string, string>();
    }
    internal class AccountData
    {
        public string sid = "";
        public string name = "";
        public List<string> organs = new List<string>();
        public List<string> authorities = new List<string>();
    }
    internal class TenantState
    {
        public long enrolled;
        public string apphost = "";
        public List<AppMenu> menus = new List<AppMenu>();
        public List<Enum> enums = new List<Enum>();
        public List<Authority> authorities = new List<Authority>();
        public Dictionary<string, string> settings = new Dictionary<string, string>();
        public List<Dictionary<string, object>> messages = new List<Dictionary<string, object>>();
    }
    internal static class Platform
    {
        static readonly object locker = new object();
        static string DataFile
        {
            get { var f = Config.GetEnvironment("WLN_XCENTER_DATA"); return string.IsNullOrEmpty(f) ? "../stubs/xcenter.json" : f; }
        }
        static string StateFile
        {
            get { var f = Config.GetEnvironment("WLN_XCENTER_STATE"); return string.IsNullOrEmpty(f) ? "xcenter.state.json" : f; }
        }
        // the parsed data file (read again when it changes) and the state (replaced whole on each change)
        static string dataPath, statePath;
        static DateTime dataTime;
        static Dictionary<string, TenantData> data;
        static Dictionary<string, TenantState> states;
        public static TenantData Tenant(string host)
        {
            if (string.IsNullOrEmpty(host) || !File.Exists(DataFile))
            {
                return null;
            }
            lock (locker)
            {
                var time = File.GetLastWriteTimeUtc(DataFile);
                if (data == null || dataPath != DataFile || dataTime != time)
                {
                    data = JsonConvert.DeserializeObject<Dictionary<string, TenantData>>(File.ReadAllText(DataFile));
                    dataPath = DataFile;
                    dataTime = time;
                }
                return data.ContainsKey(host) ? data[host] : null;
            }
        }
        static Dictionary<string, TenantState> LoadState()
        {
            return File.Exists(StateFile)
                ? JsonConvert.DeserializeObject<Dictionary<string, TenantState>>(File.ReadAllText(StateFile))
                : new Dictionary<string, TenantState>();
        }
        public static TenantState State(string host)
        {
            lock (locker)
            {
                if (states == null || statePath != StateFile)
                {
                    states = LoadState();
                    statePath = StateFile;
                }
                return states.ContainsKey(host) ? states[host] : new TenantState();
            }
        }
        /// <summary>changes one host's state and writes it back</summary>
        public static void Change(string host, Action<TenantState> change)
        {
            lock (locker)
            {
                var all = LoadState();
                if (!all.ContainsKey(host))
                {
                    all[host] = new TenantState();
                }
                change(all[host]);
                File.WriteAllText(StateFile, JsonConvert.SerializeObject(all, Formatting.Indented));
                states = all;
                statePath = StateFile;
            }
        }
    }

    /// <summary>client of one platform host (tenant)</summary>
    public class iCommon
    {
        public const string iApp = "school";
        static readonly ConcurrentDictionary<string, iCommon> cache = new ConcurrentDictionary<string, iCommon>();
        static readonly ConcurrentDictionary<string, double> wxPaid = new ConcurrentDictionary<string, double>();
        public string Host { get; private set; } = "";
        public string wKey { get; private set; } = "";
        public string iToken { get; private set; } = "";
        public bool Https { get; private set; }
        /// <summary>when this app was enrolled into the tenant (MinValue: not yet)</summary>
        public DateTime iRegister { get; set; } = DateTime.MinValue;
        public string iMessage { get; private set; } = "";
        internal TenantData Data { get { return Platform.Tenant(Host) ?? new TenantData(); } }

        public static iCommon Create(string ihost)
        {
            return Create(ihost, null);
        }
        /// <summary>null for a host the platform does not know; a valid token caches the client by host</summary>
        public static iCommon Create(string ihost, string token)
        {
            var tenant = Platform.Tenant(ihost);
            if (tenant == null)
            {
                return null;
            }
            if (token == null && cache.TryGetValue(ihost, out iCommon cached))
            {
                return cached;
            }
            var common = new iCommon { Host = ihost, iToken = token ?? "", Https = tenant.https };
            if (string.IsNullOrEmpty(token))
            {
                common.iMessage = "Token参数未配置，请先配置或注册";
            }
            else if (token != tenant.token)
            {
                common.iMessage = "Token参数配置错误，请重新配置或注册";
            }
            else
            {
                common.wKey = tenant.wkey;
                if (Platform.State(ihost).enrolled > 0)
                {
                    common.iRegister = DateTime.MaxValue;
                    common.iMessage = "install";
                }
                cache[ihost] = common;
            }
            return common;
        }
        public static iCommon CreateByWKey(string wkey)
        {
            return cache.Values.FirstOrDefault(a => a.wKey == wkey);
        }
        /// <summary>the tenant of a request: ihost given, else the only one installed</summary>
        internal static iCommon ForHost(string ihost)
        {
            if (!string.IsNullOrEmpty(ihost))
            {
                return cache.TryGetValue(ihost, out iCommon common) ? common : null;
            }
            return cache.Count == 1 ? cache.Values.First() : null;
        }
        /// <summary>calls the platform; app/enroll stores the posted menus, enums and authorities</summary>
        public ApiResult<T> Post<T>(string controller, string action, string json, params KeyValuePair<string, string>[] pairs)
        {
            var res = new ApiResult<T>();
            if (controller == "app" && action == "enroll")
            {
                var posted = JsonConvert.DeserializeObject<Dictionary<string, Newtonsoft.Json.Linq.JToken>>(json);
                var apphost = pairs.Where(a => a.Key == "host").Select(a => a.Value).FirstOrDefault() ?? "";
                Platform.Change(Host, state =>
                {
                    state.enrolled = DateTools.GetUnix();
                    state.apphost = "http://" + apphost;
                    state.menus = posted["AppMenu"].ToObject<List<AppMenu>>();
                    state.enums = posted["Enum"].ToObject<List<Enum>>();
                    state.authorities = posted["Authority"].ToObject<List<Authority>>();
                });
                res.success = true;
                res.message = "success";
            }
            else
            {
                res.message = "接口不存在：" + controller + "/" + action;
            }
            return res;
        }
        public string Setting(string key)
        {
            return Setting(key, "");
        }
        public string Setting(string key, string defaultValue)
        {
            var state = Platform.State(Host);
            if (state.settings.ContainsKey(key))
            {
                return state.settings[key];
            }
            var data = Data;
            return data.settings.ContainsKey(key) ? data.settings[key] : defaultValue;
        }
        /// <summary>writes a setting to the platform (kept in the state file)</summary>
        public void SetSetting(string key, string value)
        {
            Platform.Change(Host, state => state.settings[key] = value);
        }
        public string GetLabel(string key, string defaultValue)
        {
            var data = Data;
            return data.labels.ContainsKey(key) ? data.labels[key] : defaultValue;
        }
        /// <summary>the address this app was enrolled with</summary>
        public string AppHost(string app)
        {
            return Platform.State(Host).apphost;
        }
        /// <summary>WeChat is not rebuilt: the message is recorded, and sent only to a user the platform knows</summary>
        public ApiResult<string> WxPush(string sid, string templatecode, string first, string remark, string url, string[] data)
        {
            var res = new ApiResult<string>();
            res.success = Data.users.Any(a => a.sid == sid);
            res.message = res.success ? "消息已提交" : "推送失败：用户未关注公众号";
            Platform.Change(Host, state => state.messages.Add(new Dictionary<string, object>
            {
                { "sid", sid }, { "template", templatecode }, { "first", first }, { "remark", remark }, { "url", url }, { "data", data }, { "success", res.success }
            }));
            return res;
        }
        /// <summary>WeChat Pay is billing: unpaid, unless a test's own call marked the payment paid (MarkWxPaid)</summary>
        public ApiResult<Dictionary<string, object>> QueryWxPay(string payid)
        {
            var res = new ApiResult<Dictionary<string, object>> { success = true, data = new Dictionary<string, object> { { "ispay", false } } };
            if (!string.IsNullOrEmpty(payid) && wxPaid.TryGetValue(payid, out double amount))
            {
                res.data["ispay"] = true;
                res.data["paytime"] = DateTools.GetUnix();
                res.data["payamount"] = amount;
                res.data["payorder"] = "wx" + payid;
            }
            return res;
        }
        /// <summary>for tests only: WeChat Pay reports this payment paid</summary>
        public static void MarkWxPaid(string payid, double amount)
        {
            wxPaid[payid] = amount;
        }
        /// <summary>the native (QR) pay request the app hands to WeChat</summary>
        public ApiResult<string> NewWxQrPay(string payid, double amount, string body, string attach, string notify)
        {
            return new ApiResult<string>
            {
                success = true,
                data = JsonConvert.SerializeObject(new { trade_type = "NATIVE", out_trade_no = payid, total_fee = (long)Math.Round(amount * 100), body, attach, notify_url = notify })
            };
        }
        /// <summary>the JSAPI pay request the app hands to WeChat</summary>
        public string NewWxMpPay(string payid, double amount, string body, string openid, string ip, string attach, string notify)
        {
            return JsonConvert.SerializeObject(new { trade_type = "JSAPI", out_trade_no = payid, total_fee = (long)Math.Round(amount * 100), body, openid, spbill_create_ip = ip, attach, notify_url = notify });
        }
    }
    public class Organ
    {
        public string id { get; set; } = "";
        public string name { get; set; } = "";
        public string parent { get; set; } = "";
        /// <summary>the organs of an account</summary>
        public static List<Organ> GetList(iCommon icommon, string sid)
        {
            var data = icommon.Data;
            var account = data.accounts.FirstOrDefault(a => a.sid == sid);
            return account == null ? new List<Organ>() : data.organs.Where(a => account.organs.Contains(a.id)).ToList();
        }
        public static Organ Get(iCommon icommon, string id)
        {
            return icommon.Data.organs.FirstOrDefault(a => a.id == id);
        }
        public static string GetName(iCommon icommon, string id)
        {
            var organ = Get(icommon, id);
            return organ == null ? "" : organ.name;
        }
        /// <summary>the name after its parents' names</summary>
        public static string GetFullName(iCommon icommon, string id)
        {
            var organs = icommon.Data.organs;
            var names = new List<string>();
            for (var organ = organs.FirstOrDefault(a => a.id == id); organ != null && names.Count < 10; organ = organs.FirstOrDefault(a => a.id == organ.parent))
            {
                names.Insert(0, organ.name);
            }
            return string.Join("/", names);
        }
    }
    public static class Account
    {
        public static string GetName(iCommon icommon, string sid)
        {
            var account = icommon.Data.accounts.FirstOrDefault(a => a.sid == sid);
            return account == null ? "" : account.name;
        }
    }
    /// <summary>a parent's platform user</summary>
    public class User
    {
        public string sid { get; set; } = "";
        public string mobile { get; set; } = "";
        public string name { get; set; } = "";
        public static User Get(iCommon icommon, string value, string by)
        {
            return icommon.Data.users.FirstOrDefault(a => (by == "mobile" ? a.mobile : a.sid) == value);
        }
    }
    public class Enum
    {
        public string key { get; set; }
        public string label { get; set; }
        public string description { get; set; }
        /// <summary>the items of an enum that enroll posted (keys "Grade-1", ... under "Grade")</summary>
        public static List<Enum> GetList(iCommon icommon, string key)
        {
            return Platform.State(icommon.Host).enums.Where(a => a.key.StartsWith(key + "-")).ToList();
        }
        public static string GetName(iCommon icommon, string key)
        {
            return Platform.State(icommon.Host).enums.Where(a => a.key == key).Select(a => a.label).FirstOrDefault() ?? "";
        }
    }
    public class AppMenu
    {
        public int sort { get; set; }
        public string code { get; set; }
        public string name { get; set; }
        public string link { get; set; }
        public string icon { get; set; }
        public string authority { get; set; }
    }
    public class Authority
    {
        public int type { get; set; }
        public string code { get; set; }
        public string name { get; set; }
        public string description { get; set; }
    }
    /// <summary>the platform's server calls: not rebuilt</summary>
    public static class XServer
    {
        public static class Common
        {
            public static ApiResult<string> Get(string app, string controller, string action, params KeyValuePair<string, string>[] pairs)
            {
                return new ApiResult<string>("XServer未接入：" + app + "/" + controller + "/" + action);
            }
        }
    }
}
