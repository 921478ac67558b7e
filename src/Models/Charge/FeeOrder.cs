/*
 * Holds a fee order for one student in a term, class and organ, with its totals, its payment link
 * and the result of notifying parents over a WeChat official account. WxPush reads a template code
 * from settings, finds the student's bound parent accounts and builds a link to the order view
 * page. It then sends one template message per parent and saves pushstate and pushreturn on this
 * order through the given context. Exits after the parent lookup also save the order with a state
 * that explains why nothing was sent.
 */
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Wlniao;
using Wlniao.i;
using Wlniao.Text;

namespace Models
{
    /// <summary>
    /// 收费单
    /// </summary>
    public class FeeOrder
    {
        /// <summary>
        /// 收费单ID
        /// </summary>
        [Key, Required, StringLength(50)]
        public string id { get; set; }
        /// <summary>
        /// 账户ID
        /// </summary>
        [Required, StringLength(50)]
        public string wkey { get; set; }
        /// <summary>
        /// 学期ID
        /// </summary>
        [Required, StringLength(50)]
        public string term { get; set; }
        /// <summary>
        /// 机构ID
        /// </summary>
        [Required, StringLength(50)]
        public string organ { get; set; }
        /// <summary>
        /// 班级ID
        /// </summary>
        [Required, StringLength(50)]
        public string classes { get; set; }
        /// <summary>
        /// 学员ID
        /// </summary>
        [Required, StringLength(50)]
        public string student { get; set; }
        /// <summary>
        /// 收费内容
        /// </summary>
        [StringLength(200)]
        public string content { get; set; }
        /// <summary>
        /// 收费总金额
        /// </summary>
        public double fullprice { get; set; }
        /// <summary>
        /// 优惠总金额
        /// </summary>
        public double discount { get; set; }
        /// <summary>
        /// 实收金额
        /// </summary>
        public double paid { get; set; }
        /// <summary>
        /// 是否已缴费
        /// </summary>
        public int ispay { get; set; }
        /// <summary>
        /// 缴费单ID
        /// </summary>
        [StringLength(50)]
        public string payid { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
        [StringLength(500)]
        public string remarks { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public long create { get; set; }
        /// <summary>
        /// 公众号推送状态，0:未配置或未找到学员账户;1:信息不完整或未绑定家校通;2:推送失败;3:推送成功(已接收)
        /// </summary>
        public int pushstate { get; set; }
        /// <summary>
        /// 推送返回信息
        /// </summary>
        [StringLength(500)]
        public string pushreturn { get; set; }

        /// <summary>
        /// 缴费账单推送微信
        /// </summary>
        public ApiResult<string> WxPush(iCommon icommon, MyContext db)
        {
            ApiResult<string> res = new ApiResult<string>();
            // A null icommon gives an empty template code and returns below, so icommon is
            // non-null for the rest of the method.
            string templatecode = null == icommon ? "" : icommon.Setting("WxFeeOrderNoticeCode");
            if (string.IsNullOrEmpty(templatecode))
            {
                res.message = "推送失败：消息模板未设置，请前往公众平台获取";
                return res;
            }
            XServer.Common.Get(iCommon.iApp, "xserver", "parentlist", new KeyValuePair<string, string>("student", this.student), new KeyValuePair<string, string>("wkey", this.wkey));
            // Parents are matched by account and student id, and each row supplies the sid that
            // receives the message.
            var infos = db.Parent.Where(a => a.wkey == wkey && a.student == student).ToList();
            if (null == infos || infos.Count == 0)
            {
                // With no bound parent the order is marked 1 and saved before returning, so the
                // stored state shows why nothing was sent.
                this.pushstate = 1;
                res.message = "推送失败：学员未绑定家长账号";
                db.Update(this);
                db.SaveChanges();
                return res;
            }
            // The environment-configured URL takes precedence, and icommon is asked for the app
            // host only when it is empty.
            string WxUrl = Program.iAppUrl;
            if (string.IsNullOrEmpty(Program.iAppUrl))
            {
                WxUrl = icommon.AppHost(iCommon.iApp);
            }
            if (string.IsNullOrEmpty(WxUrl))
            {
                this.pushstate = 0;
                res.message = "推送失败：公众号链接未配置";
                db.Update(this);
                db.SaveChanges();
                return res;
            }
            // The link carries the current host and this order id, so the page opens the order
            // being announced.
            WxUrl = WxUrl + "/wx/orderview?ihost=" + icommon.Host + "&id=" + this.id;
            var studentname = db.Student.Where(a => a.wkey == wkey && a.id == student).Select(a => a.name).FirstOrDefault();
            foreach (var parent in infos)
            {
                var msgdata = new List<string>();
                msgdata.Add(studentname);
                msgdata.Add(this.content);
                // The amount due is fullprice minus discount to two decimals, e.g. 300 and 20.5
                // give "279.50元"; the text after @@ is passed on as part of the value.
                msgdata.Add((this.fullprice - this.discount).ToString("F2") + "元" + "@@ff6a00");
                var st = icommon.WxPush(parent.sid, templatecode, "尊敬的学生家长，你有一张待缴费清单@@1d76b1", "点击“详情”可查看缴费明细", WxUrl, msgdata.ToArray());
                // A success for any parent sets state 3, and the failure branch writes 2 only
                // while state is below 3, so a later failure cannot lower it; res.success stays
                // true, but res.message then holds that failure's text.
                if (st.success)
                {
                    this.pushstate = 3;
                    this.pushreturn = st.message;
                    res.success = true;
                    res.message = "任务提交成功，将在后台推送";
                }
                else if (this.pushstate < 3)
                {
                    this.pushstate = 2;
                    this.pushreturn = st.message;
                    res.message = st.message;
                }
                else
                {
                    res.message = st.message;
                }
            }
            // The final state is saved once after the loop, covering every parent's outcome.
            db.Update(this);
            db.SaveChanges();
            return res;
        }
    }
}
