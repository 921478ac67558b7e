// Stand-in for the utility part of the Wlniao library (not served by NuGet): only the members that src/ calls,
// written from those callers. Dates are Unix seconds in local time; settings come from the environment.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;

namespace Wlniao
{
    /// <summary>
    /// Gives the program the Wlniao helpers it calls, built only on .NET types. Settings come from
    /// environment variables, with local defaults when a variable is unset. Number conversions give
    /// zero rather than throw, and decryption gives an empty string rather than throw. Dates pass
    /// as Unix seconds and come back in local time. The AES key and IV are hashes of the given
    /// strings, so text of any length serves as either one. A page number below 1 becomes 1, and a
    /// page size below 1 becomes 20.
    /// </summary>
    public static class Config
    {
        /// <summary>reads a setting from the environment ("" when unset)</summary>
        public static string GetEnvironment(string key)
        {
            return Environment.GetEnvironmentVariable(key) ?? "";
        }
    }
    public static class DbConnectInfo
    {
        /// <summary>MySQL connection string, setting WLN_CONNSTR_MYSQL</summary>
        public static string WLN_CONNSTR_MYSQL
        {
            get
            {
                var conn = Config.GetEnvironment("WLN_CONNSTR_MYSQL");
                return string.IsNullOrEmpty(conn) ? "server=localhost;port=3306;database=school;uid=school;pwd=school;charset=utf8mb4" : conn;
            }
        }
    }
    public static class Convert
    {
        public static int ToInt(object value)
        {
            int.TryParse((value ?? "").ToString().Trim(), out int i);
            return i;
        }
        public static long ToLong(object value)
        {
            long.TryParse((value ?? "").ToString().Trim(), out long l);
            return l;
        }
        public static double ToDouble(object value)
        {
            double.TryParse((value ?? "").ToString().Trim(), out double d);
            return d;
        }
    }
    public static class Encoding
    {
        static Encoding()
        {
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        }
        public static System.Text.Encoding GB2312 { get { return System.Text.Encoding.GetEncoding("GB2312"); } }
    }
    public static class DateTools
    {
        public static long GetUnix() { return DateTimeOffset.Now.ToUnixTimeSeconds(); }
        public static long GetUnix(DateTime time) { return new DateTimeOffset(time).ToUnixTimeSeconds(); }
        public static DateTime Convert(long unix) { return DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime; }
        public static string FormatUnix(long unix, string format) { return Convert(unix).ToString(format); }
        public static string Format(string format) { return DateTime.Now.ToString(format); }
    }
    public static class Encryptor
    {
        static Aes Create(string key, string iv)
        {
            var aes = Aes.Create();
            aes.Key = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key ?? ""));
            aes.IV = MD5.HashData(System.Text.Encoding.UTF8.GetBytes(iv ?? ""));
            return aes;
        }
        /// <summary>AES-256-CBC, hex text (safe in a cookie)</summary>
        public static string AesEncrypt(string text, string key, string iv)
        {
            using (var aes = Create(key, iv))
            {
                var data = System.Text.Encoding.UTF8.GetBytes(text ?? "");
                return System.Convert.ToHexString(aes.EncryptCbc(data, aes.IV));
            }
        }
        /// <summary>"" when the text was not made with this key</summary>
        public static string AesDecrypt(string text, string key, string iv)
        {
            try
            {
                using (var aes = Create(key, iv))
                {
                    return System.Text.Encoding.UTF8.GetString(aes.DecryptCbc(System.Convert.FromHexString(text ?? ""), aes.IV));
                }
            }
            catch
            {
                return "";
            }
        }
    }
    public static class ExpressionExtend
    {
        /// <summary>a AND b over one parameter, so that EF can translate it</summary>
        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> a, Expression<Func<T, bool>> b)
        {
            var body = new Rebind(b.Parameters[0], a.Parameters[0]).Visit(b.Body);
            return Expression.Lambda<Func<T, bool>>(Expression.AndAlso(a.Body, body), a.Parameters[0]);
        }
        class Rebind : ExpressionVisitor
        {
            readonly ParameterExpression from, to;
            public Rebind(ParameterExpression from, ParameterExpression to) { this.from = from; this.to = to; }
            protected override Expression VisitParameter(ParameterExpression node) { return node == from ? to : node; }
        }
    }
    public static class StringExtend
    {
        public static string[] SplitBy(this string text, string[] separator)
        {
            return (text ?? "").Split(separator, StringSplitOptions.None);
        }
    }
    public class ApiResult
    {
        public bool success { get; set; }
        public string message { get; set; } = "";
        public ApiResult() { }
        public ApiResult(string message) { this.message = message; }
    }
    public class ApiResult<T> : ApiResult
    {
        public T data { get; set; }
        public ApiResult() { }
        public ApiResult(string message) : base(message) { }
    }
    public class ApiResult<T1, T2> : ApiResult
    {
        public T2 data { get; set; }
        public ApiResult(T1 success, T2 data)
        {
            this.success = success is bool ok && ok;
            this.data = data;
            this.message = data == null ? "" : data.ToString();
        }
    }
}
namespace Wlniao.Data
{
    public class Pager<T>
    {
        int _index = 1, _size = 20;
        /// <summary>page number, from 1</summary>
        public int index { get { return _index; } set { _index = value < 1 ? 1 : value; } }
        /// <summary>rows per page</summary>
        public int size { get { return _size; } set { _size = value < 1 ? 20 : value; } }
        public int total { get; set; }
        public string message { get; set; } = "";
        public List<T> rows { get; set; } = new List<T>();
        /// <summary>rows before this page</summary>
        public int skip { get { return (index - 1) * size; } }
    }
}
namespace Wlniao.Text
{
    public static class StringUtil
    {
        public static bool IsNumber(string text)
        {
            return !string.IsNullOrEmpty(text) && text.All(c => c >= '0' && c <= '9');
        }
        public static bool IsMobile(string text)
        {
            return text != null && text.Length == 11 && text[0] == '1' && IsNumber(text);
        }
        public static string Join(string separator, string[] values)
        {
            return string.Join(separator, values);
        }
        public static string UrlEncode(string text)
        {
            return Uri.EscapeDataString(text ?? "");
        }
        /// <summary>random digits</summary>
        public static string CreateRndStr(int length)
        {
            var chars = new char[length];
            for (var i = 0; i < length; i++)
            {
                chars[i] = (char)('0' + RandomNumberGenerator.GetInt32(10));
            }
            return new string(chars);
        }
        /// <summary>1234 → 壹仟贰佰叁拾肆 (lower: 一千二百三十四)</summary>
        public static string ConvertToCHNNumber(int number, bool lower)
        {
            var digits = lower ? "零一二三四五六七八九" : "零壹贰叁肆伍陆柒捌玖";
            var units = lower ? new[] { "", "十", "百", "千" } : new[] { "", "拾", "佰", "仟" };
            var groups = new[] { "", "万", "亿" };
            var s = number.ToString();
            var text = "";
            var zero = false;
            for (var i = 0; i < s.Length; i++)
            {
                var d = s[i] - '0';
                var pos = s.Length - 1 - i;
                if (d == 0)
                {
                    zero = text.Length > 0;
                }
                else
                {
                    text += (zero ? digits[0].ToString() : "") + digits[d] + units[pos % 4];
                    zero = false;
                }
                if (pos % 4 == 0 && pos > 0 && s.Substring(Math.Max(0, i - 3), Math.Min(4, i + 1)).Trim('0').Length > 0)
                {
                    text += groups[pos / 4];
                }
            }
            return text.Length == 0 ? digits[0].ToString() : text;
        }
        static readonly int[] spellCodes = { 45217, 45253, 45761, 46318, 46826, 47010, 47297, 47614, 48119, 49062, 49324, 49896, 50371, 50614, 50622, 50906, 51387, 51446, 52218, 52698, 52980, 53689, 54481, 55290 };
        const string spellLetters = "ABCDEFGHJKLMNOPQRSTWXYZ";
        /// <summary>initials of the Chinese characters by their GB2312 ranges (other characters as they are)</summary>
        public static string GetChineseSpell(string text)
        {
            return string.Concat((text ?? "").Select(Initial));
        }
        /// <summary>the initials, space-separated (a full pinyin table would outgrow its one caller)</summary>
        public static string Chs2PinyinSplit(string text)
        {
            return string.Join(" ", (text ?? "").Select(Initial));
        }
        static string Initial(char c)
        {
            var bytes = Wlniao.Encoding.GB2312.GetBytes(c.ToString());
            if (bytes.Length < 2)
            {
                return c.ToString().ToUpper();
            }
            var code = bytes[0] * 256 + bytes[1];
            for (var i = spellLetters.Length - 1; i >= 0; i--)
            {
                if (code >= spellCodes[i])
                {
                    return code < 55290 ? spellLetters[i].ToString() : c.ToString();
                }
            }
            return c.ToString();
        }
    }
}
namespace Wlniao.Log
{
    public static class Loger
    {
        public static void Error(string message)
        {
            Console.Error.WriteLine("[error] " + message);
        }
    }
}
namespace Wlniao.XCore
{
    public static class XCore
    {
        /// <summary>URLs Kestrel listens on, setting WLN_LISTEN_URLS</summary>
        public static string ListenUrls
        {
            get
            {
                var urls = Config.GetEnvironment("WLN_LISTEN_URLS");
                return string.IsNullOrEmpty(urls) ? "http://localhost:5000" : urls;
            }
        }
    }
}
namespace Wlniao.OpenApi
{
    public static class Tool
    {
        /// <summary>this machine's address, as the stand-in has no address service</summary>
        public static string GetIP() { return "127.0.0.1"; }
    }
}
// namespaces that src/ only names in using lines
namespace Wlniao.Web { internal static class Namespace { } }
namespace Wlniao.WeChat { internal static class Namespace { } }
namespace Wlniao.Serialize { internal static class Namespace { } }
namespace Wlniao.Serialization { internal static class Namespace { } }
namespace Wlniao.OAuth { internal static class Namespace { } }
namespace Wlniao.Notify { internal static class Namespace { } }
namespace Wlniao.IM { internal static class Namespace { } }
namespace Wlniao.Http { internal static class Namespace { } }
namespace Wlniao.Cache { internal static class Namespace { } }
namespace Wlniao.Authority { internal static class Namespace { } }
namespace Wlniao.Attribute { internal static class Namespace { } }
