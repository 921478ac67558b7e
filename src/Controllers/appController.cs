/*
 * Handles school administration requests for terms, per-term class grade assignments, staff
 * records and starting a payment. Each of term, grade and staff switches on the request's method
 * value: "set" validates input and adds or updates a record, "pager" returns a page of rows as
 * JSON, and "get", "del" or "use" act on a single record; any other value renders the view. Every
 * query is filtered by _wkey, so each action reads and writes only the current tenant's rows.
 * Deletes only change a state or del flag, so removed rows stay in the tables and later queries
 * filter them out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Wlniao;
using Convert = System.Convert;
using Wlniao.Log;
using Wlniao.Data;
using Wlniao.Text;
using Wlniao.i;
using Wlniao.XCore;

using Models;

namespace App.Controllers
{
    public partial class appController : Wlniao.i.iController
    {
        /// <summary>
        /// Index Action
        /// </summary>
        public IActionResult index()
        {
            // The index action never renders anything itself; every request to it is sent to
            // /install.
            return Redirect("/install");
        }

        /// <summary>
        /// 学期管理
        /// </summary>
        public IActionResult term()
        {
            // The id is read once here and shared by the set, use, del and get branches; an empty
            // id in set means create a new term.
            string id = GetRequestNoSecurity("id", "");
            // Term state values used in this action: 2 for a newly created term, 1 for the single
            // active term, 0 for an inactive one and -1 for a deleted one.
            if (method == "set")
            {
                if (Permission( "School_Control_Term"))
                {
                    // Years below 2000 count as "not chosen", so a missing or zero year from
                    // GetRequestInt is rejected by the check below.
                    int year = GetRequestInt("year");
                    int _term = GetRequestInt("term");
                    string remarks = GetRequest("remarks", "");
                    if (year < 2000)
                    {
                        return Json(new { message = "所属学年未选择，请选择" });
                    }
                    if(_term <= 0)
                    {
                        return Json(new { message = "所属学期未选择，请选择" });
                    }
                    // The lookup runs only when an id was given, so an empty id leaves _model null
                    // and takes the create path.
                    var _model = string.IsNullOrEmpty(id) ? null : db.Term.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                    if (_model == null)
                    {
                        // A non-empty id that matches no row of this tenant is reported as an
                        // error rather than silently creating a new term.
                        if (string.IsNullOrEmpty(id))
                        {
                            _model = new Term();
                            _model.wkey = _wkey;
                            // New terms start in state 2, which is neither active (1) nor deleted
                            // (-1), so they appear in pager and list results but are not the
                            // default term.
                            _model.state = 2;
                            _model.create = DateTools.GetUnix();
                        }
                        else
                        {
                            return Json(new { message = "提交失败，要编辑的记录无效" });
                        }
                    }
                    _model.year = year;
                    _model.term = _term;
                    _model.remarks = remarks;
                    // The new id is assigned only for a fresh entity, so an existing row keeps its
                    // id and is updated instead of added.
                    if (string.IsNullOrEmpty(_model.id))
                    {
                        _model.id = MyContext.NewId();
                        db.Add(_model);
                    }
                    else
                    {
                        db.Update(_model);
                    }
                    // SaveChanges returns the number of affected rows; zero means nothing was
                    // written and is reported as a failure.
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { success = true, message = "提交成功，数据已更新" });
                    }
                    else
                    {
                        return Json(new { message = "提交失败，您的操作未保存" });
                    }
                }
                else
                {
                    return NoPermission();
                }
            }
            else if (method == "pager")
            {
                string keyword = GetRequest("key", "");
                // Page numbers are 1-based: with page 3 and rows 20, the query below skips 40 rows
                // and takes the next 20.
                Pager<object> rt = new Pager<object>() { 
                    index = GetRequestInt("page"), 
                    size = GetRequestInt("rows") 
                };
                try
                {
                    Expression<Func<Term, bool>> where = a => a.wkey == _wkey && a.state >= 0;// - 1 为删除状态
                    // The keyword filter is added to the base tenant and not-deleted condition, so
                    // total and rows are both restricted by it.
                    if (!string.IsNullOrEmpty(keyword))
                    {
                        where = ExpressionExtend.And(where, c => c.remarks.Contains(keyword));
                    }
                    // Total is counted with the same filter before paging, so it reflects every
                    // matching term, not only the current page.
                    rt.total = db.Term.Where(where).Count();
                    rt.rows = new List<object>();
                    // Newest terms come first, ordered by year and then by term number within the
                    // same year.
                    foreach (var row in db.Term.Where(where).OrderByDescending(a => a.year).ThenByDescending(a => a.term).Skip((rt.index - 1) * rt.size).Take(rt.size))
                    {
                        rt.rows.Add(new { id = row.id, year = row.year, term = row.term, state = row.state, remarks = row.remarks, create = DateTools.FormatUnix(row.create,"yyyy年MM月dd日") });
                    }
                }
                catch (System.Exception ex)
                {
                    // Any query error is logged and returned in the pager's message field, so the
                    // client still receives a JSON pager object.
                    Loger.Error(ex.Message);
                    rt.message = ex.Message;
                }
                return Json(rt);
            }
            else if (method == "use")
            {
                if (Permission( "School_Control_Term"))
                {
                    // Activating a term is done in one SaveChanges call: the chosen row becomes
                    // state 1 and every other row with a positive state, including new terms in
                    // state 2, is set to 0.
                    var model = db.Term.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                    if (model != null)
                    {
                        model.state = 1;
                        db.Update(model);
                        // The filter excludes the chosen id, so the row just set to 1 is not reset
                        // to 0 by this loop.
                        foreach (var row in db.Term.Where(a => a.wkey == _wkey && a.state > 0 && a.id != id))
                        {
                            row.state = 0;
                            db.Update(row);
                        }
                        if (db.SaveChanges() > 0)
                        {
                            return Json(new { success = true, message = "提交成功，已将此记录激活为当前学期" });
                        }
                        else
                        {
                            return Json(new { message = "提交失败，当前学期激活失败" });
                        }
                    }
                    else
                    {
                        return Json(new { message = "要启用的记录无效" });
                    }
                }
                else
                {
                    return NoPermission();
                }
            }
            else if (method == "del")
            {
                if (Permission( "School_Control_Term"))
                {
                    var model = db.Term.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                    if (model != null)
                    {
                        // The active term (state 1) cannot be deleted; another term must be
                        // activated first.
                        if (model.state == 1)
                        {
                            return Json(new { message = "不能删除已激活的学期" });
                        }
                        // Deleting is a soft delete to state -1, which the pager and list branches
                        // exclude through their state >= 0 filters.
                        model.state = -1;
                        db.Update(model);
                        if (db.SaveChanges() > 0)
                        {
                            return Json(new { success = true, message = "提交成功，记录已删除" });
                        }
                        else
                        {
                            return Json(new { message = "提交失败，记录未删除" });
                        }
                    }
                    else
                    {
                        return Json(new { message = "要删除的记录无效" });
                    }
                }
                else
                {
                    return NoPermission();
                }
            }
            else if (method == "get")
            {
                var model = db.Term.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                if (model != null)
                {
                    return Json(new { id = model.id, year = model.year, term = model.term, remarks = model.remarks, state = model.state });
                }
                else
                {
                    // A missing or foreign record yields an empty JSON string instead of an error
                    // message.
                    return JsonStr("");
                }
            }
            else if (method == "year")
            {
                List<Hashtable> _year = new List<Hashtable>();
                // The loop builds seven year options from two years ahead down to four years back,
                // for example Y+2, Y+1, Y, Y-1, Y-2, Y-3, Y-4 for current year Y, with Y as the
                // default value.
                for (int i = DateTime.Now.Year + 2; i > DateTime.Now.Year - 5; i--)
                {
                    Hashtable _temp = new Hashtable();
                    _temp.Add("value", i.ToString());
                    _temp.Add("label", i.ToString() + "年");
                    _year.Add(_temp);
                }
                return Json(new { year = _year, defVal = DateTime.Now.Year.ToString() });
            }
            else if (method == "list")
            {
                string defVal = "";
                List<object> list = new List<object>();
                // Every non-deleted term is listed, and defVal becomes the id of the row whose
                // state is 1; if more than one such row existed, the last one in this order would
                // win.
                foreach (var row in db.Term.Where(a => a.wkey == _wkey && a.state >= 0).OrderByDescending(c => c.year).ThenByDescending(c => c.term))
                {
                    if (row.state == 1)
                    {
                        defVal = row.id;
                    }
                    list.Add(new { id = row.id, name = row.name, year = row.year, term = row.term, state = row.state });
                }
                return Json(new { rows = list, defVal = defVal });
            }
            else
            {
                if (Permission("School_Control_Term"))
                {
                    return View();
                }
                else
                {
                    return NoPermission();
                }
            }
        }
        /// <summary>
        /// 年级管理
        /// </summary>
        public IActionResult grade()
        {
            if (method == "set")
            {
                // The grade set branch upserts one Grade row per class and term: an existing row
                // for that pair has only its grade changed.
                string term = GetRequest("term", "");
                string grade = GetRequest("grade", "");
                string classes = GetRequest("classes", "");
                if (string.IsNullOrEmpty(term))
                {
                    return Json(new { message = "所属学期未选择，请选择" });
                }
                if (string.IsNullOrEmpty(classes))
                {
                    return Json(new { message = "所属班级未选择，请选择" });
                }
                if (string.IsNullOrEmpty(grade))
                {
                    return Json(new { message = "所属年级未选择，请选择" });
                }
                // The class must exist for this tenant and have an organ, because the new Grade
                // row copies the organ from the class.
                var cla = db.Classes.Where(a => a.wkey == _wkey && a.id == classes).FirstOrDefault();
                if (cla == null || string.IsNullOrEmpty(cla.organ))
                {
                    return Json(new { message = "所选班级无效，请重新选择" });
                }
                // The text "null" is the grade key used by the pager's "not opened" option, and it
                // is stored as an empty grade.
                if (string.IsNullOrEmpty(grade) || grade == "null")
                {
                    grade = "";
                }
                var model = db.Grade.Where(a => a.wkey == _wkey && a.classes == cla.id && a.term == term).FirstOrDefault();
                if (model == null)
                {
                    // New rows take their organ and class id from the looked-up class, not from
                    // the request.
                    db.Add(new Grade { id = MyContext.NewId(), wkey = _wkey, term = term, organ = cla.organ, classes = cla.id, grade = grade, create = DateTools.GetUnix() });
                }
                else
                {
                    model.grade = grade;
                    db.Update(model);
                }
                if (db.SaveChanges() > 0)
                {
                    return Json(new { success = true, message = "提交成功，数据已更新" });
                }
                else
                {
                    return Json(new { message = "提交失败，您的操作未保存" });
                }
            }
            else if (method == "pager")
            {
                string keyword = GetRequest("key", "");
                string term = GetRequest("term", "");
                string school = GetRequest("school", "");
                Pager<object> rt = new Pager<object>()
                {
                    rows = new List<object>(),
                    index = GetRequestInt("page"),
                    size = GetRequestInt("rows")
                };
                // School and term are both required; missing either one returns an empty page with
                // a message and no query is run.
                if (string.IsNullOrEmpty(school))
                {
                    rt.message = "请选择需要管理的校园";
                }
                else if (string.IsNullOrEmpty(term))
                {
                    rt.message = "请选择需要管理的学期";
                }
                else
                {
                    try
                    {
                        // Grade choices come from the "Grade" enum list, and an empty or null list
                        // stops the page with an error message.
                        List<Wlniao.i.Enum> Grades = Wlniao.i.Enum.GetList(icommon, "Grade");
                        var _term = db.Term.Where(a => a.wkey == _wkey && a.id == term).FirstOrDefault();
                        if (_term == null)
                        {
                            rt.message = "您选择的学期无效";
                        }
                        else if (Grades == null || Grades.Count == 0)
                        {
                            rt.message = "年级信息加载失败";
                        }
                        else
                        {
                            // Only classes of the chosen school with state 1 are listed, ordered
                            // by sort descending, and they are not paged even though page and rows
                            // are read.
                            foreach (var row in db.Classes.Where(c => c.wkey == _wkey && c.organ == school && c.state == 1).OrderByDescending(c => c.sort).ToList())
                            {
                                List<System.Collections.Hashtable> _grades = new List<Hashtable>();
                                Hashtable _NoGrade = new Hashtable();
                                // Each option value joins the class id and the grade key with a
                                // colon; "null" stands for the class having no grade this term.
                                _NoGrade.Add("value", row.id + ":null");
                                _NoGrade.Add("label", "未开班");
                                _grades.Add(_NoGrade);
                                foreach (var _Grade in Grades)
                                {
                                    Hashtable _temp = new Hashtable();
                                    _temp.Add("value", row.id + ":" + _Grade.key);
                                    _temp.Add("label", _Grade.label);
                                    _grades.Add(_temp);
                                }
                                var grade = db.Grade.Where(a => a.wkey == row.wkey && a.term == term && a.classes == row.id).FirstOrDefault();
                                // When the class has a grade this term, prev is the latest Grade
                                // row for the same class from another term created before the
                                // current one; without a current grade no previous row is looked
                                // up.
                                var prev = (grade == null || string.IsNullOrEmpty(grade.grade)) ? null : db.Grade.Where(a => a.wkey == row.wkey && a.term != term && a.classes == row.id && a.create < grade.create).OrderBy(a=>a.create).LastOrDefault();
                                // The row id reuses the option format classId:gradeKey so the
                                // current selection can match one of the options; count is the
                                // number of Entrance rows for this class and term, and prevname
                                // holds the Entrance count of the previous term as text.
                                rt.rows.Add(new
                                {
                                    id = row.id + ":" + (grade == null || string.IsNullOrEmpty(grade.grade) ? "null" : grade.grade),
                                    term = _term.name,
                                    grade = row.name,
                                    count = db.Entrance.Where(a => a.wkey == row.wkey && a.classes == row.id && a.term == term).Count(),
                                    classes = row.id,
                                    prevname = prev == null || string.IsNullOrEmpty(prev.grade) ? "" : db.Entrance.Where(a => a.wkey == row.wkey && a.classes == prev.classes && a.term == prev.term).Count() + "",
                                    prev = prev == null || string.IsNullOrEmpty(prev.grade) ? "" : prev.id,
                                    option = _grades,
                                    remarks = row.remarks
                                });
                            }
                            // An empty result is reported as a message even though the query
                            // itself succeeded.
                            if (rt.rows.Count == 0)
                            {
                                rt.message = "未获取到可用的班级信息";
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Loger.Error(ex.Message);
                        rt.message = ex.Message;
                    }
                }
                return Json(rt);
            }
            else
            {
                return View();
            }
        }
        /// <summary>
        /// 师资管理
        /// </summary>
        public IActionResult staff()
        {
            // Staff uses the "Id" request key, unlike term, which reads "id".
            string Id = GetRequestNoSecurity("Id", "");
            if (method == "set")
            {
                string name = GetRequest("name", "");
                string position = GetRequest("position", "");
                string avatar = GetRequest("avatar", "");
                string sex = GetRequest("sex", "");
                string type = GetRequest("type", "");
                string organ = GetRequest("organ", "");
                // The checks run in order and only the first missing field is reported; position
                // and avatar may be empty.
                if (string.IsNullOrEmpty(name))
                {
                    return Json(new { message = "名称不能为空，请填写" });
                }
                else if (string.IsNullOrEmpty(sex))
                {
                    return Json(new { message = "性别不能为空，请填写" });
                }
                else if (string.IsNullOrEmpty(type))
                {
                    return Json(new { message = "类型未选择，请选择" });
                }
                else if (string.IsNullOrEmpty(organ))
                {
                    return Json(new { message = "校园未选择，请选择" });
                }
                // As in term, an empty Id means create and a non-empty Id that matches no row of
                // this tenant is rejected.
                var model = string.IsNullOrEmpty(Id) ? null : db.Staff.Where(a => a.wkey == _wkey && a.id == Id).FirstOrDefault();
                if (model == null)
                {
                    if (string.IsNullOrEmpty(Id))
                    {
                        model = new Staff();
                        model.wkey = _wkey;
                        // New staff start with del set to 0, which the pager requires for a row to
                        // be listed.
                        model.del = 0;
                    }
                    else
                    {
                        return Json(new { message = "提交失败，要编辑的记录无效" });
                    }
                }
                model.name = name;
                model.position = position;
                model.avatar = avatar;
                // sex must be numeric text; Convert.ToInt32 throws on other text, and the pager
                // maps 1 and 2 to the two sexes and anything else to "-".
                model.sex = Convert.ToInt32(sex);
                model.type = type;
                model.organ = organ;
                if (string.IsNullOrEmpty(model.id))
                {
                    model.id = MyContext.NewId();
                    db.Add(model);
                }
                else
                {
                    db.Update(model);
                }
                if (db.SaveChanges() > 0)
                {
                    // After a successful save the organ is written to the select_organ cookie.
                    Response.Cookies.Append("select_organ", model.organ);
                    return Json(new { success = true, message = "提交成功，师资人员已更新" });
                }
                else
                {
                    return Json(new { message = "提交失败，您的操作未保存" });
                }
            }
            else if (method == "pager")
            {
                string keyword = GetRequest("key", "");
                string school = GetRequest("school", "");
                Pager<object> rt = new Pager<object>();
                rt.index = GetRequestInt("page");
                rt.size = GetRequestInt("rows");
                if (string.IsNullOrEmpty(school))
                {
                    rt.message = "请选择需要管理的校园";
                }
                else
                {
                    try
                    {
                        // The school's full name is resolved once so that the row loop can reuse
                        // it instead of resolving the name for every row.
                        string _organ = Organ.GetFullName(icommon, school);
                        Expression<Func<Staff, bool>> where = c => c.wkey == _wkey && c.del == 0 && c.organ == school;
                        if (!string.IsNullOrEmpty(keyword))
                        {
                            where = ExpressionExtend.And(where, c => c.name.Contains(keyword));
                        }
                        rt.total = db.Staff.Where(where).Count();
                        rt.rows = new List<object>();
                        // Staff are listed by name; paging uses the same 1-based Skip and Take
                        // arithmetic as the term pager.
                        foreach (var row in db.Staff.Where(where).OrderBy(c => c.name).Skip((rt.index - 1) * rt.size).Take(rt.size))
                        {
                            // The organ shown is the school value when the row's organ equals the
                            // resolved full name; otherwise the row's own organ is resolved to a
                            // full name.
                            rt.rows.Add(new { id = row.id, name = row.name, avatar = row.avatar, position = row.position, sex = row.sex == 1 ? "男" : row.sex == 2 ? "女" : "-", type = Wlniao.i.Enum.GetName(icommon, row.type), organ = (row.organ == _organ) ? school : Organ.GetFullName(icommon, row.organ) });
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Loger.Error(ex.Message);
                        rt.message = ex.Message;
                    }
                }
                return Json(rt);
            }
            else if (method == "del")
            {
                var model = db.Staff.Where(a => a.wkey == _wkey && a.id == Id).FirstOrDefault();
                // The organ permission check needs the loaded record, so it applies only when the
                // record exists; a missing record falls through to the invalid-record message.
                if (model != null && !PermissionOrgan(model.organ, "School_Control"))
                {
                    return NoPermission();
                }
                if (model != null)
                {
                    // Staff deletion sets del to 1, which removes the row from the pager's del ==
                    // 0 filter while keeping the data.
                    model.del = 1;
                    db.Update(model);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { success = true, message = "提交成功，记录已删除" });
                    }
                    else
                    {
                        return Json(new { message = "提交失败，记录未删除" });
                    }
                }
                else
                {
                    return Json(new { message = "要删除的记录无效" });
                }
            }
            else if (method == "get")
            {
                var model = db.Staff.Where(a => a.wkey == _wkey && a.id == Id).FirstOrDefault();
                if (model != null)
                {
                    return Json(new { id = model.id, name = model.name, avatar = model.avatar, position = model.position, sex = model.sex, type = model.type, organ = model.organ });
                }
                else
                {
                    // As in term, an unknown Id returns an empty JSON string.
                    return JsonStr("");
                }
            }
            else
            {
                return View();
            }
        }
        /// <summary>
        /// 校园管理
        /// </summary>
        public IActionResult control()
        {
            return View();
        }

        /// <summary>
        /// 发起缴款
        /// </summary>
        public IActionResult topay()
        {
            string from = GetRequest("from", "");
            string fromid = GetRequest("fromid", "");
            // The payment is started by Pay.ToPay with the tenant key, the source type and the
            // source id; its result decides which JSON shape is returned.
            var rt = Pay.ToPay(_wkey, from, fromid, icommon);
            if (rt.success)
            {
                // paytime is returned as a boolean that is true only when the returned pay time is
                // greater than zero.
                return Json(new { success = true, message = "success", id = rt.data.id, payway = rt.data.payway, paytime = rt.data.paytime > 0 });
            }
            else
            {
                return Json(new { message = rt.message });
            }
        }
    }
}
