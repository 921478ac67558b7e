// Stand-in for the MVC part of the Wlniao library (not served by NuGet): the base controller and the
// attributes that src/ uses, written from their callers.
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Wlniao.Mvc
{
    /// <summary>the action needs no signed-in account</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public class NoLoginAttribute : System.Attribute { }
    /// <summary>the action is served to anyone, signed in or not</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public class LogoutAttribute : System.Attribute { }

    public class XCoreController : Controller
    {
        /// <summary>the operation asked for (?do=)</summary>
        protected string method = "";
        protected string errorMsg = "";
        protected string errorTitle = "错误提示";
        protected string errorIcon = "/img/error.svg";
        const string errorTemplate = "<html><head><title>{{errorTitle}}</title><meta charset=\"UTF-8\"/><meta name=\"viewport\" content=\"width=device-width,initial-scale=1,user-scalable=0\"/></head><body onselectstart=\"return false;\" style=\"text-align:center;background:#f9f9f9;\"><div><img src=\"{{errorIcon}}\" style=\"width:9rem;margin-top:9rem;\"></div><div style=\"color:#999999;font-family:微软雅黑;padding:1rem;\">{{errorMsg}}</div></body></html>";

        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            method = GetRequestNoSecurity("do");
            base.OnActionExecuting(filterContext);
        }
        /// <summary>a page that set errorMsg shows the error page instead</summary>
        public override void OnActionExecuted(ActionExecutedContext filterContext)
        {
            if (!string.IsNullOrEmpty(errorMsg) && !(filterContext.Result is JsonResult))
            {
                filterContext.Result = ErrorPage();
            }
            base.OnActionExecuted(filterContext);
        }
        protected IActionResult ErrorPage()
        {
            return new ContentResult
            {
                ContentType = "text/html;charset=utf-8",
                Content = errorTemplate.Replace("{{errorTitle}}", errorTitle).Replace("{{errorIcon}}", errorIcon)
                    .Replace("{{errorMsg}}", System.Net.WebUtility.HtmlEncode(errorMsg))
            };
        }
        /// <summary>query or form value, raw</summary>
        protected string GetRequestNoSecurity(string name, string defaultValue = "")
        {
            string value = null;
            if (Request.Query.ContainsKey(name))
            {
                value = Request.Query[name].ToString();
            }
            else if (Request.HasFormContentType && Request.Form.ContainsKey(name))
            {
                value = Request.Form[name].ToString();
            }
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }
        /// <summary>query or form value, with the text made safe for HTML</summary>
        protected string GetRequest(string name, string defaultValue = "")
        {
            return GetRequestNoSecurity(name, defaultValue).Replace("<", "&lt;").Replace(">", "&gt;");
        }
        protected int GetRequestInt(string name)
        {
            int.TryParse(GetRequestNoSecurity(name).Trim(), out int value);
            return value;
        }
        protected string GetCookies(string name)
        {
            return Request.Cookies.ContainsKey(name) ? Request.Cookies[name] : "";
        }
        protected IActionResult JsonStr(string json)
        {
            return Content(json, "application/json");
        }
    }
}
