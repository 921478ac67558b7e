// Stand-in for the Wlniao.i base controllers and the platform's sign-in (not rebuilt): a request picks its
// tenant by ihost (query, then cookie; with one installed tenant, that one) and its account by a sid that the
// platform data knows (?sid=..., then kept in an encrypted cookie).
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Wlniao.Mvc;

namespace Wlniao.i
{
    /// <summary>admin pages: signed in with a platform account</summary>
    public class iController : XCoreController
    {
        protected iCommon icommon;
        protected string _wkey = "";
        protected string _sid = "";
        /// <summary>where the platform signs a user in</summary>
        protected string _ucenter = "";
        protected string UserAgent { get { return Request.Headers["User-Agent"].ToString(); } }
        /// <summary>the cookie that keeps the signed-in sid</summary>
        protected virtual string SidCookie { get { return "session"; } }
        /// <summary>whether a sid names someone this controller serves</summary>
        protected virtual bool Known(string sid)
        {
            return !string.IsNullOrEmpty(sid) && icommon.Data.accounts.Any(a => a.sid == sid);
        }
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            base.OnActionExecuting(filterContext);
            var ihost = GetRequestNoSecurity("ihost", GetCookies("ihost"));
            icommon = iCommon.ForHost(ihost);
            if (icommon == null)
            {
                filterContext.Result = string.IsNullOrEmpty(method) ? Redirect("/install") : Refuse("应用未安装，请先安装");
                return;
            }
            if (!string.IsNullOrEmpty(GetRequestNoSecurity("ihost")))
            {
                Response.Cookies.Append("ihost", icommon.Host);
            }
            _wkey = icommon.wKey;
            _ucenter = "/wx/student";
            var sid = GetRequestNoSecurity("sid");
            if (Known(sid))
            {
                Response.Cookies.Append(SidCookie, Encryptor.AesEncrypt(sid, icommon.iToken, SidCookie));
            }
            else
            {
                sid = Encryptor.AesDecrypt(GetCookies(SidCookie), icommon.iToken, SidCookie);
            }
            if (Known(sid))
            {
                _sid = sid;
                if (string.IsNullOrEmpty(method))
                {
                    ViewBag.Organs = Organ.GetList(icommon, _sid);
                }
            }
            else
            {
                var action = (filterContext.ActionDescriptor as ControllerActionDescriptor)?.MethodInfo;
                if (action == null || (!action.IsDefined(typeof(NoLoginAttribute)) && !action.IsDefined(typeof(LogoutAttribute))))
                {
                    filterContext.Result = Refuse("请先登录");
                }
            }
        }
        /// <summary>{ message } for a do= call, else the error page</summary>
        IActionResult Refuse(string message)
        {
            if (!string.IsNullOrEmpty(method))
            {
                return Json(new { message });
            }
            errorMsg = message;
            return ErrorPage();
        }
        /// <summary>the signed-in account has the authority (for the organ, when one is named)</summary>
        protected bool Permission(string code, string organ = "")
        {
            return PermissionOrgan(organ, code, _sid);
        }
        /// <summary>the account has the authority, and the organ is one of its organs ("organs" or empty: any)</summary>
        protected bool PermissionOrgan(string organ, string code, string sid = "")
        {
            sid = string.IsNullOrEmpty(sid) ? _sid : sid;
            var account = icommon == null ? null : icommon.Data.accounts.FirstOrDefault(a => a.sid == sid);
            return account != null && account.authorities.Contains(code)
                && (string.IsNullOrEmpty(organ) || organ == "organs" || account.organs.Contains(organ));
        }
        protected IActionResult NoPermission(bool json = true)
        {
            return Refuse("您暂无进行当前操作的权限");
        }
    }
    /// <summary>parent portal: signed in with a platform user</summary>
    public class ucController : iController
    {
        protected override string SidCookie { get { return "wxsid"; } }
        protected override bool Known(string sid)
        {
            return !string.IsNullOrEmpty(sid) && icommon.Data.users.Any(a => a.sid == sid);
        }
    }
}
