/*
 * Serves the app's setup and callback endpoints. There is a verification-text echo, an install
 * check and an enroll step that register the app with a Wlniao.i server, and a WeChat payment
 * notification handler. The install check normalizes the server address and builds an iCommon with
 * iCommon.Create. When the server reports a numeric wKey, it saves host, key, token and an HTTPS
 * flag through Models.Token.Set. enroll repeats that lookup and, unless the server reports a
 * registration time still in the future, posts the app's menus, enumerations and permission codes,
 * saving the token only when the post succeeds. wx_notice finds a Pay record by route id,
 * re-checks it and answers with a return_code/return_msg XML body.
 */
using Microsoft.AspNetCore.Mvc;
using Wlniao;
using Wlniao.i;
using Wlniao.Text;
using Wlniao.Mvc;
using System;
using System.IO;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace App.Controllers
{
    /// <summary>
    /// Depends on members inherited from XCoreController (method, errorMsg, GetRequest,
    /// GetRequestNoSecurity); their behavior is defined in that base class.
    /// </summary>
    public class xcenterController : XCoreController
    {
        /// <summary>
        /// 返回验证文件内容
        /// </summary>
        /// <returns></returns>
        [LogoutAttribute]
        public IActionResult verify(string filename)
        {
            // The answer comes from the request path, not from the filename parameter.
            var path = Request.Path.Value;
            // Returns everything after the first "verify_" with every ".txt" removed. For example,
            // "/verify_abc123.txt" gives an IndexOf of 1, so the substring starts at 8 and yields
            // "abc123". If "verify_" is absent, IndexOf is -1 and the substring starts at index 6.
            return Content(path.Substring(path.IndexOf("verify_") + 7).Replace(".txt", ""));
        }
        /// <summary>
        /// 系统安装或升级
        /// </summary>
        /// <returns></returns>
        [Route("install")]
        public IActionResult install()
        {
            // Only the "check" value of the inherited method member runs the server lookup; any
            // other value just renders the install view.
            if (method == "check")
            {
                var ihost = GetRequestNoSecurity("ihost");
                var token = GetRequestNoSecurity("token");
                if (string.IsNullOrEmpty(ihost))
                {
                    // An empty address gets an ApiResult built with no arguments, not an error
                    // message.
                    return Json(new ApiResult());
                }
                // Splitting on both "://" and "/" with RemoveEmptyEntries drops doubled and
                // trailing slashes.
                var array = ihost.Split(new string[] { "://", "/" }, StringSplitOptions.RemoveEmptyEntries);
                ihost = ihost.IndexOf("://") > 0
                    ? array[0] + "://" + StringUtil.Join("/", array.Skip(1).ToArray())
                    : StringUtil.Join("/", array);
                // The token is passed only when one was supplied; a null result means the address
                // could not be used as a server.
                iCommon cache = string.IsNullOrEmpty(token) ? iCommon.Create(ihost) : iCommon.Create(ihost, token);
                if (cache == null)
                {
                    return Json(new ApiResult("请输入有效的Wlniao.i服务器地址"));
                }
                // A numeric wKey with iRegister still at DateTime.MinValue is treated as ready to
                // install. The normalized address is returned so the caller can continue with it.
                if (!string.IsNullOrEmpty(cache.wKey) && StringUtil.IsNumber(cache.wKey) && cache.iRegister == DateTime.MinValue)
                {
                    // Https is stored as the integer 1 or 0.
                    Models.Token.Set(cache.Host, cache.wKey, cache.iToken, (cache.Https ? 1 : 0));
                    return Json(new ApiResult<bool, string>(true, ihost));
                }
                else if (cache.iMessage == "install")
                {
                    // The token is saved even in this branch, which reports the app as already
                    // installed.
                    Models.Token.Set(cache.Host, cache.wKey, cache.iToken, (cache.Https ? 1 : 0));
                    return Json(new ApiResult("应用已安装，请先前往 " + (cache.Host.IndexOf("://") > 0 ? cache.Host : ("http://" + cache.Host)) + " 移除" + iCommon.iApp + "模块"));
                }
                else if (cache.iMessage == "Token参数未配置，请先配置或注册")
                {
                    // These two exact server messages are mapped to shorter wording; any other
                    // message is passed through unchanged below.
                    return Json(new ApiResult("Token参数未配置，请配置Token参数"));
                }
                else if (cache.iMessage == "Token参数配置错误，请重新配置或注册")
                {
                    return Json(new ApiResult("Token参数配置错误，请重新配置"));
                }
                else
                {
                    return Json(new ApiResult(cache.iMessage));
                }
            }
            else
            {
                // Renders the install page when the request is not a check.
                return View();
            }
        }
        /// <summary>
        /// 系统安装或升级
        /// </summary>
        /// <returns></returns>
        [Route("enroll")]
        public IActionResult enroll()
        {
            // The address is used as received here, without the slash normalization that the
            // install check applies.
            var ihost = GetRequestNoSecurity("ihost");
            var token = GetRequestNoSecurity("token");
            // Uses the same token-or-not choice as the install check.
            iCommon cache = string.IsNullOrEmpty(token) ? iCommon.Create(ihost) : iCommon.Create(ihost, token);
            if (cache == null)
            {
                // Failures set the inherited errorMsg, and the install view is rendered at the end
                // of the method.
                errorMsg = "请输入有效的Wlniao.i服务器地址";
            }
            else if (cache.iRegister > DateTime.Now && !string.IsNullOrEmpty(cache.wKey) && StringUtil.IsNumber(cache.wKey))
            {
                // A registration time later than now with a numeric wKey means the app is already
                // enrolled, so only the token is saved and no post is sent.
                Models.Token.Set(cache.Host, cache.wKey, cache.iToken, (cache.Https ? 1 : 0));
                ViewBag.SuccessMessage = "此应用已安装，如需重新安装，请前往 " + "<a href=\""
                    + (cache.Host.IndexOf("://") > 0 ? cache.Host : ("http://" + cache.Host))
                    + "\">" + cache.Host + "</a> 移除" + iCommon.iApp + "模块";
            }
            else if (!string.IsNullOrEmpty(cache.wKey) && StringUtil.IsNumber(cache.wKey))
            {
                // Reached when wKey is numeric but the registration time is not in the future. The
                // payload lists built below are sent to the server in one JSON body.
                var res = new ApiResult<string>();
                var AppMenu = new List<AppMenu>();
                var Enum = new List<Wlniao.i.Enum>();
                var Authority = new List<Authority>();
                // Only the student entry has no icon and no authority list.
                AppMenu.Add(new AppMenu { sort = 1, code = "student", name = "学员管理", link= "/student" });
                // The authority value is a comma-separated list of permission codes, which match
                // codes defined in the Authority list below.
                AppMenu.Add(new AppMenu { sort = 6, code = "charge", name = "缴费管理", link = "/charge", icon= "/icons/jiaofei.svg", authority = "School_Charge,School_Retainer,School_FeeOrder,School_Pay" });
                AppMenu.Add(new AppMenu { sort = 7, code = "feeorder", name = "缴费清单", link = "/feeorder", icon= "/icons/feeorder.svg", authority = "School_Charge,School_Retainer,School_FeeOrder,School_Pay" });
                AppMenu.Add(new AppMenu { sort = 8, code = "feechart", name = "统计报表", link = "/feechart", icon = "chart", authority = "School_Report" }); 
                AppMenu.Add(new AppMenu { sort = 9, code = "control", name = "控制面板", link = "/control", icon= "control", authority = "School_Control" });
                // Each group has a parent key whose description lists its options. The options use
                // the parent key plus a hyphen suffix, such as Grade-1 or Purpose-BJF.
                Enum.Add(new Wlniao.i.Enum { key = "Grade", label = "年级" ,description = "小班、中班、大班、托班" });
                Enum.Add(new Wlniao.i.Enum { key = "Grade-1", label = "小班" ,description = "" });
                Enum.Add(new Wlniao.i.Enum { key = "Grade-2", label = "中班" ,description = "" });
                Enum.Add(new Wlniao.i.Enum { key = "Grade-3", label = "大班" ,description = "" });
                Enum.Add(new Wlniao.i.Enum { key = "Grade-4", label = "托班" ,description = "" });
                Enum.Add(new Wlniao.i.Enum { key = "Purpose", label = "用途" ,description = "保教费、伙食费、其它" });
                Enum.Add(new Wlniao.i.Enum { key = "Purpose-BJF", label = "保教费" ,description = "" });
                Enum.Add(new Wlniao.i.Enum { key = "Purpose-HSF", label = "伙食费" ,description = "" });
                Enum.Add(new Wlniao.i.Enum { key = "Purpose-Other", label = "其它" ,description = "" });
                Enum.Add(new Wlniao.i.Enum { key = "StaffType", label = "人员类型" ,description = "教师、职工、领导" });
                Enum.Add(new Wlniao.i.Enum { key = "StaffType-JS", label = "教师" ,description = "" });
                Enum.Add(new Wlniao.i.Enum { key = "StaffType-ZG", label = "职工" ,description = "" });
                Enum.Add(new Wlniao.i.Enum { key = "StaffType-LD", label = "领导" ,description = "" });
                Enum.Add(new Wlniao.i.Enum { key = "Relationship", label = "家长关系" ,description = "爸爸、妈妈、爷爷、奶奶" });
                Enum.Add(new Wlniao.i.Enum { key = "Relationship-1", label = "爸爸" ,description = "" });
                Enum.Add(new Wlniao.i.Enum { key = "Relationship-2", label = "妈妈" ,description = "" });
                Enum.Add(new Wlniao.i.Enum { key = "Relationship-3", label = "爷爷" ,description = "" });
                Enum.Add(new Wlniao.i.Enum { key = "Relationship-4", label = "奶奶" ,description = "" });
                Enum.Add(new Wlniao.i.Enum { key = "Relationship-5", label = "外公" ,description = "" });
                Enum.Add(new Wlniao.i.Enum { key = "Relationship-6", label = "外婆" ,description = "" });
                Enum.Add(new Wlniao.i.Enum { key = "Relationship-0", label = "其他" ,description = "" });
                //角色权限
                Authority.Add(new Authority { type = 1, code = "School_Control", name = "访问控制面板" ,description = "是否可访问控制面板功能" });
                // Entries of type 1 and type 2 are kept as separate groups; the type number is
                // passed to the server as is.
                Authority.Add(new Authority { type = 1, code = "School_Control_Term", name = "学期管理" ,description = "添加/启用/设置当前学期等" });
                Authority.Add(new Authority { type = 1, code = "School_ReportAll", name = "合并报表查看" ,description = "是否允许查看多校园合并后的报表数据" });
                Authority.Add(new Authority { type = 1, code = "School_Discount_VerifyAll", name = "审核全园优惠信息" ,description = "允许用户审核全园优惠信息" });
                Authority.Add(new Authority { type = 1, code = "School_Refund_VerifyAll", name = "审核全园退费申请" ,description = "允许用户审核全园退费申请" });
                // From here every permission has type 2, and most codes follow the pattern
                // School_<area>_<action>.
                Authority.Add(new Authority { type = 2, code = "School_FeeScale_Editor", name = "管理缴费项目" ,description = "允许用户管理缴费项目" });
                Authority.Add(new Authority { type = 2, code = "School_FeeScale_Delete", name = "允许删除缴费项目" ,description = "允许用户删除缴费项目" });
                Authority.Add(new Authority { type = 2, code = "School_Student", name = "查看学员信息" ,description = "可查看学员信息的公开内容" });
                Authority.Add(new Authority { type = 2, code = "School_Student_Editor", name = "管理学员信息" ,description = "添加/编辑学员信息" });
                Authority.Add(new Authority { type = 2, code = "School_Student_Verify", name = "锁定学员信息" ,description = "上锁/解锁学员信息" });
                Authority.Add(new Authority { type = 2, code = "School_Student_Delete", name = "删除学员信息" ,description = "允许删除学员信息" });
                Authority.Add(new Authority { type = 2, code = "School_Student_Entrance", name = "学员入学管理" ,description = "允许删除学员信息" });
                Authority.Add(new Authority { type = 2, code = "School_Charge", name = "缴费查看" ,description = "可查看学员的缴费信息" });
                Authority.Add(new Authority { type = 2, code = "School_Retainer", name = "查看预缴费信息" ,description = "可查看学员预缴费的记录" });
                Authority.Add(new Authority { type = 2, code = "School_Retainer_Editor", name = "管理预缴费信息" ,description = "允许生成预缴费订单" });
                Authority.Add(new Authority { type = 2, code = "School_Retainer_Verify", name = "锁定预缴费信息" ,description = "审核预缴费记录" });
                Authority.Add(new Authority { type = 2, code = "School_Retainer_Delete", name = "删除预缴费信息" ,description = "允许删除预缴费订单" });
                Authority.Add(new Authority { type = 2, code = "School_FeeOrder", name = "查看缴费清单" ,description = "可查看学员查看缴费清单" });
                Authority.Add(new Authority { type = 2, code = "School_FeeOrder_Create", name = "生成缴费清单" ,description = "允许生成学员缴费清单" });
                Authority.Add(new Authority { type = 2, code = "School_Discount_Delete", name = "删除缴费项目" ,description = "允许用户删除优惠信息" });
                Authority.Add(new Authority { type = 2, code = "School_Discount_Editor", name = "管理优惠信息" ,description = "允许用户管理优惠信息" });
                Authority.Add(new Authority { type = 2, code = "School_Discount_Verify", name = "审核优惠信息" ,description = "允许用户审核优惠信息" });
                Authority.Add(new Authority { type = 2, code = "School_Refund_Delete", name = "删除退费申请" ,description = "允许用户删除退费申请" });
                Authority.Add(new Authority { type = 2, code = "School_Refund_Editor", name = "管理退费申请" ,description = "允许用户管理退费申请" });
                Authority.Add(new Authority { type = 2, code = "School_Refund_Verify", name = "审核退费申请" ,description = "允许用户审核退费申请" });
                Authority.Add(new Authority { type = 2, code = "School_Pay_Confirm", name = "支付确认" ,description = "现金/刷卡收银及在线支付确认" });
                Authority.Add(new Authority { type = 2, code = "School_Pay_Verify", name = "支付审核" ,description = "对支付结果进行复审" });
                Authority.Add(new Authority { type = 2, code = "School_Report", name = "报表查看" ,description = "查看单一校园合并后的报表数据" });
                // The anonymous object serializes to properties named AppMenu, Enum and Authority,
                // taken from the variable names. The key-value pairs send the app id, display
                // name, this site's host, author and website.
                res = cache.Post<string>("app", "enroll", JsonConvert.SerializeObject(new
                {
                    AppMenu,
                    Enum,
                    Authority
                }), new KeyValuePair<string, string>("app", Wlniao.i.iCommon.iApp), new KeyValuePair<string, string>("name", "校园缴费"),
                new KeyValuePair<string, string>("host", Request.Host.Value), new KeyValuePair<string, string>("author", "Example Vendor"),
                new KeyValuePair<string, string>("website", "https://www.vendor.example"));
                // The token is stored only after the server accepts the enrollment.
                if (res.success)
                {
                    Models.Token.Set(cache.Host, cache.wKey, cache.iToken, (cache.Https ? 1 : 0));
                    // Moving iRegister 30 minutes ahead is the condition that the already-enrolled
                    // branch above tests.
                    cache.iRegister = DateTime.Now.AddMinutes(30);
                    ViewBag.SuccessMessage = "应用部署成功，请返回 " + "<a href=\""
                        + (cache.Https ? "https://" : "http://") + cache.Host
                        + "\">" + cache.Host + "</a> 使用";
                    // A "wln" request value of "true" gets a plain "success" body instead of the
                    // rendered page.
                    if (GetRequest("wln") == "true")
                    {
                        return Content("success");
                    }
                }
                else
                {
                    // The server's message becomes the error shown on the install view.
                    errorMsg = res.message;
                }
            }
            else
            {
                // A non-numeric or empty wKey shows whatever message the server lookup reported.
                errorMsg = cache.iMessage;
            }
            // Every path except the wln shortcut ends here, showing either errorMsg or
            // ViewBag.SuccessMessage.
            return View("install");
        }
        /// <summary>
        /// 微信异步通知处理
        /// </summary>
        /// <returns></returns>
        [Route("wx_notice/{id}")]
        public IActionResult wx_notice(string id)
        {
            // An empty id skips the lookup and falls through to the FAIL reply.
            if (!string.IsNullOrEmpty(id))
            {
                // The context is disposed when the method returns.
                using var cxt = new Models.MyContext();
                // Matching rows are loaded into memory, and the last one in enumeration order is
                // used.
                var pay = cxt.Pay.Where(a => a.id == id).ToList().LastOrDefault();
                if (pay != null)
                {
                    // The payment is checked with an iCommon built from the record's own wkey, so
                    // each payment uses the server it was created under.
                    if (pay.PayCheck(iCommon.CreateByWKey(pay.wkey)).success)
                    {
                        // The string array is passed as the object[] format arguments, so {0} and
                        // {1} receive "SUCCESS" and the message.
                        return Content(string.Format(@"<xml>
                            <return_code><![CDATA[{0}]]></return_code>
                            <return_msg><![CDATA[{1}]]></return_msg>
                            </xml>", new string[] { "SUCCESS", "通知处理成功" }));
                    }
                }
            }
            // Returned for an empty id, a missing record or a failed check; the reply uses the
            // same XML shape with FAIL.
            return Content(string.Format(@"<xml>
                <return_code><![CDATA[{0}]]></return_code>
                <return_msg><![CDATA[{1}]]></return_msg>
                </xml>", new string[] { "FAIL", "通知处理失败" }));
        }
    }
}
