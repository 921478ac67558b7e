/*
 * Tracks one payment against a source document, either a fee order or a stored-value (retainer)
 * slip, identified by from and fromid. ToPay finds or creates the Pay for a source, refreshes its
 * amount and merchant payid while it is unpaid, and saves it. PayCheck runs the WeChat pay query
 * for that payid and records the payment details when it reports payment. updateFrom then marks
 * the source document paid and, for fee orders, spends one use of each linked discount; it saves
 * only when it created its own context, otherwise the caller's SaveChanges commits everything
 * together.
 */
using System;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Wlniao;
using Wlniao.Text;
using Wlniao.i;

namespace Models
{
    /// <summary>
    /// 缴费
    /// </summary>
    public class Pay
    {
        /// <summary>
        /// 缴费单ID
        /// </summary>
        [Key, Required, StringLength(50)]
        public string id { get; set; }
        /// <summary>
        /// 账户ID
        /// </summary>
        [Required, StringLength(50)]
        public string wkey { get; set; }
        /// <summary>
        /// 归属机构（总部机构缺省为教务处ID）
        /// </summary>
        [Required, StringLength(50)]
        public string organ { get; set; }
        /// <summary>
        /// 缴费学员
        /// </summary>
        [Required, StringLength(50)]
        public string student { get; set; }
        /// <summary>
        /// 缴费来源（feeorder:收费单;retainer:储值单）
        /// </summary>
        [StringLength(50)]
        public string from { get; set; }
        /// <summary>
        /// 来源ID
        /// </summary>
        [StringLength(50)]
        public string fromid { get; set; }
        /// <summary>
        /// 商户定单ID
        /// </summary>
        [StringLength(50)]
        public string payid { get; set; }
        /// <summary>
        /// 缴费总金额
        /// </summary>
        public double amount { get; set; }
        /// <summary>
        /// 缴费方式（1:微信支付;2:POS机;3:现金;4:转账;）
        /// </summary>
        public int payway { get; set; }
        /// <summary>
        /// 缴费时间
        /// </summary>
        public long paytime { get; set; }
        /// <summary>
        /// 实收金额
        /// </summary>
        public double payamount { get; set; }
        /// <summary>
        /// 商户支付代码
        /// </summary>
        [StringLength(50)]
        public string payorder { get; set; }
        /// <summary>
        /// 收款人员
        /// </summary>
        [StringLength(50)]
        public string payee { get; set; }
        /// <summary>
        /// 缴费备注
        /// </summary>
        [StringLength(500)]
        public string remarks { get; set; }
        /// <summary>
        /// 缴费小票
        /// </summary>
        public long ticket { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public long create { get; set; }
        /// <summary>
        /// Passing a context makes the changes part of the caller's unit of work; with none, the
        /// method opens, saves and disposes its own.
        /// </summary>
        public void updateFrom(MyContext db = null)
        {
            bool NeedSave = false;
            if (null == db)
            {
                NeedSave = true;
                db = new MyContext();
            }
            // Discount uses are consumed only while the fee order is still stored as unpaid, and
            // this check runs before the order is marked paid below, so a later call for an order
            // already saved as paid does not decrement again.
            if (from == "feeorder" && db.FeeOrder.Any(a => a.wkey == this.wkey && a.id == fromid && a.ispay == 0))
            {
                string[] discountIds = db.FeeOrderDetail.Where(a => a.wkey == this.wkey && a.feeorder == fromid && !string.IsNullOrEmpty(a.discountid)).Select(a => a.discountid).ToArray();
                if (discountIds.Length > 0)
                {
                    // Only this student's discounts with uses left are taken, e.g. a coupon with
                    // times 2 drops to 1, while one at 0 is skipped.
                    var discounts = db.Discount.Where(a => a.wkey == this.wkey && a.times > 0 && a.student == this.student && discountIds.Contains(a.id)).ToList();
                    if (discounts != null && discounts.Count > 0)
                    {
                        foreach (var info in discounts)
                        {
                            info.times--;
                        }
                        db.UpdateRange(discounts);
                    }
                }
            }
            if (from == "retainer")
            {
                var retainer = db.RetainerFee.Where(a => a.wkey == wkey && a.id == fromid).FirstOrDefault();
                if (retainer != null)
                {
                    retainer.payid = this.id;
                    retainer.ispay = 1;
                    // The balance is the sum of this student's other paid slips plus this one,
                    // e.g. paid slips of 100 and 50 and this 200 give 350; excluding fromid keeps
                    // this slip from being counted twice once it is already paid.
                    retainer.balance = db.RetainerFee.Where(a => a.wkey == this.wkey && a.student == this.student && a.ispay == 1 && a.id != fromid).Sum(a => a.amount) + retainer.amount;
                    // The update time is touched only when the paid time actually changes.
                    if (retainer.paytime != paytime)
                    {
                        retainer.paytime = paytime;
                        retainer.update = DateTools.GetUnix();
                    }
                    db.Update(retainer);
                    if (NeedSave)
                    {
                        db.SaveChanges();
                    }
                }
            }
            else if (from == "feeorder")
            {
                var feeorder = db.FeeOrder.Where(a => a.wkey == wkey && a.id == fromid).FirstOrDefault();
                if (feeorder != null)
                {
                    // The order records the amount actually received, not fullprice minus
                    // discount.
                    feeorder.paid = payamount;
                    feeorder.payid = id;
                    feeorder.ispay = 1;
                    db.Update(feeorder);
                    if (NeedSave)
                    {
                        db.SaveChanges();
                    }
                }
            }
            if (NeedSave)
            {
                db.Dispose();
            }
        }
        public void CreatePayId()
        {
            // Twelve digits of the current time plus five random characters give a 17-character
            // merchant order id, new on each call.
            this.payid = DateTools.Format("yyMMddHHmmss") + StringUtil.CreateRndStr(5);
        }
        public ApiResult<string> PayCheck(iCommon icommon)
        {
            ApiResult<string> res = new ApiResult<string>();
            // Without icommon nothing is checked, and res is returned with success left false.
            if (icommon != null)
            {
                var chk = icommon.QueryWxPay(this.payid);
                // A payment counts only when the query succeeded and its ispay value reads "true"
                // in any letter case.
                if (chk.success && chk.data != null && chk.data.ContainsKey("ispay") && chk.data["ispay"].ToString().ToLower() == "true")
                {
                    using MyContext db = new MyContext();
                    this.payway = 3;
                    // Missing fields fall back to the current time for paytime, 0 for payamount
                    // and an empty payorder; payee is kept unless returned.
                    this.paytime = chk.data.ContainsKey("paytime") ? Wlniao.Convert.ToLong(chk.data["paytime"]) : DateTools.GetUnix();
                    this.payamount = chk.data.ContainsKey("payamount") ? Wlniao.Convert.ToDouble(chk.data["payamount"]) : 0;
                    this.payorder = chk.data.ContainsKey("payorder") ? chk.data["payorder"].ToString() : "";
                    if (chk.data.ContainsKey("payee"))
                    {
                        this.payee = chk.data["payee"].ToString();
                    }
                    // This pay and the source changes made by updateFrom are tracked in one
                    // context, so the single SaveChanges writes them together, and any row written
                    // counts as success.
                    db.Update(this);
                    this.updateFrom(db);
                    res.success = db.SaveChanges() > 0;
                }
            }
            return res;
        }
        public static ApiResult<Pay> ToPay(string wkey, string from, string fromid, iCommon icommon)
        {
            ApiResult<Pay> res = new ApiResult<Pay>();
            if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(fromid))
            {
                res.message = "未指定要缴费的单据";
                return res;
            }
            bool isNewPay = false;
            using MyContext db = new MyContext();
            // One Pay is looked up per source by account, from and fromid; without one, a new
            // record with an empty payid is prepared.
            res.data = db.Pay.Where(a => a.wkey == wkey && a.from == from && a.fromid == fromid).FirstOrDefault();
            if (null == res.data || string.IsNullOrEmpty(res.data.id))
            {
                isNewPay = true;
                res.data = new Pay()
                {
                    wkey = wkey,
                    id = MyContext.NewId(),
                    from = from,
                    fromid = fromid,
                    amount = 0,
                    payid = "",
                    payway = 0,
                    payamount = 0,
                    payee = "",
                    remarks = "",
                    payorder = "",
                    ticket = 0,
                    paytime = 0,
                    create = DateTools.GetUnix()
                };
            }
            double amount = 0;
            // Only an unpaid record is refreshed from its source; a paid one keeps the values it
            // was paid with.
            if (res.data.paytime == 0)
            {
                if (res.data.from == "retainer")
                {
                    var order = db.RetainerFee.Where(a => a.wkey == wkey && a.id == fromid).FirstOrDefault();
                    if (order == null)
                    {
                        res.message = "要支付的订单无效";
                        return res;
                    }
                    res.data.organ = order.organ;
                    res.data.student = order.student;
                    var studentname = "";
                    if (order.type != 1 && order.type != 2)
                    {
                        studentname = db.Student.Where(a => a.wkey == order.wkey && a.id == order.student).Select(a => a.name).FirstOrDefault();
                    }
                    amount = order.amount;
                }
                else if (res.data.from == "feeorder")
                {
                    var order = db.FeeOrder.Where(a => a.wkey == wkey && a.id == fromid).FirstOrDefault();
                    if (order == null)
                    {
                        res.message = "要支付的订单无效";
                        return res;
                    }
                    res.data.organ = order.organ;
                    res.data.student = order.student;
                    // A fee order is charged fullprice minus discount, while a retainer slip above
                    // is charged its full amount.
                    amount = order.fullprice - order.discount;
                }
                // A new payid is issued when none exists or when a positive amount differs at two
                // decimals, e.g. stored 100.00 against 95.50, so the merchant id matches the
                // current amount; an amount of 0 or less keeps the existing payid and amount.
                if (string.IsNullOrEmpty(res.data.payid) || (amount > 0 && res.data.amount.ToString("F2") != amount.ToString("F2")))
                {
                    res.data.CreatePayId();
                    res.data.amount = amount;
                }
            }
            if (null == res.data)
            {
                res.message = "要支付的订单无效";
                return res;
            }
            // An already paid record re-runs updateFrom with its own context to bring the source
            // document in line, and success is reported without saving this pay.
            if (res.data.paytime > 0)
            {
                res.data.updateFrom();
                res.success = true;
                res.message = "success";
            }
            else
            {
                if (isNewPay)
                {
                    db.Add(res.data);
                }
                else
                {
                    db.Update(res.data);
                }
                // Success requires exactly one saved row, the Pay itself.
                if (1 == db.SaveChanges())
                {
                    res.success = true;
                    res.message = "success";
                }
                else
                {
                    res.message = "订单获取失败，请重试";
                }
            }
            return res;
        }
    }
}
