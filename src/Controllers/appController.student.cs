/*
 * Handles a school's student records and their per-term enrollments through two actions, each of
 * which picks a sub-operation from the method value and otherwise renders a page. student()
 * validates and saves student profiles, soft-deletes them, toggles their lock, and pages and
 * fetches them; it can also enroll selected students into a class for the term whose state is 1.
 * entrance() creates, updates, removes, locks and lists enrollment records for a term taken from
 * the request. Most lookups are filtered by _wkey, or by the wkey of a record already found with
 * it. Each write branch stages its changes on db and commits them with a single SaveChanges, and
 * the returned count decides between the success and failure message.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using Wlniao.Data;
using Wlniao.Text;
using Wlniao.i;
using Wlniao.Log;
using Models;
using Wlniao;
using Convert = System.Convert;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Wlniao.Mvc;

namespace App.Controllers
{
    /// <summary>
    /// 控制器
    /// </summary>
    public partial class appController : iController
    {
        /// <summary>
        /// 操作学员信息
        /// </summary>
        public IActionResult student()
        {
            // Id is read once here and shared by the set, del, lock and get branches; for set, an
            // empty Id means a new student is created.
            string Id = GetRequestNoSecurity("Id");
            // method picks the sub-operation; a value that matches none of the branches renders
            // the student page if the caller passes the School_Student check.
            if (method == "set")
            {
                // Edit permission is checked against "organs", not against the organ value
                // submitted in this request.
                if (PermissionOrgan("organs", "School_Student_Editor"))
                {
                    // All fields are read before any check, so validation returns the first rule
                    // that fails, in this order: name, sex, ID number, campus, student number,
                    // then the two optional parent phone numbers.
                    string name = GetRequest("name");
                    string sex = GetRequest("sex");
                    string organ = GetRequest("organ");
                    string idnumber = GetRequest("idnumber");
                    string studentid = GetRequest("studentid");
                    string relationship1 = GetRequest("relationship1");
                    string parentname1 = GetRequest("parentname1");
                    string telnumber1 = GetRequest("telnumber1");
                    string relationship2 = GetRequest("relationship2");
                    string parentname2 = GetRequest("parentname2");
                    string telnumber2 = GetRequest("telnumber2");
                    string remarks = GetRequest("remarks");
                    if (string.IsNullOrEmpty(name))
                    {
                        return Json(new ApiResult<string>("姓名不能为空，请填写"));
                    }
                    if (string.IsNullOrEmpty(sex))
                    {
                        return Json(new ApiResult<string>("性别不能为空，请填写"));
                    }
                    if (string.IsNullOrEmpty(idnumber))
                    {
                        return Json(new ApiResult<string>("证件号不能为空，请填写"));
                    }
                    if (string.IsNullOrEmpty(organ))
                    {
                        return Json(new ApiResult<string>("校园未选择，请选择"));
                    }
                    if (string.IsNullOrEmpty(studentid))
                    {
                        // The wording for the student number comes from icommon.GetLabel, with 学号
                        // as the fallback, so this message matches the label shown on the page.
                        return Json(new ApiResult<string>(icommon.GetLabel("studentid","学号") + "不能为空，请填写"));
                    }
                    // Phone numbers are optional, and only a non-empty value is checked with
                    // IsMobile; the error names the parent by the submitted relationship, or by a
                    // fixed ordinal when that is empty.
                    if (!string.IsNullOrEmpty(telnumber1) && !Wlniao.Text.StringUtil.IsMobile(telnumber1))
                    {
                        return Json(new ApiResult<string>((string.IsNullOrEmpty(relationship1) ? "家长一" : relationship1) + "的手机号码格式错误，请返回修改"));
                    }
                    if (!string.IsNullOrEmpty(telnumber2) && !Wlniao.Text.StringUtil.IsMobile(telnumber2))
                    {
                        return Json(new ApiResult<string>((string.IsNullOrEmpty(relationship2) ? "家长二" : relationship2) + "的手机号码格式错误，请返回修改"));
                    }
                    // The lookup is skipped for an empty Id, so v is null both for a new record
                    // and for an Id that matches nothing under _wkey; the branch below tells the
                    // two cases apart.
                    var v = string.IsNullOrEmpty(Id) ? null : db.Student.Where(a => a.wkey == _wkey && a.id == Id).FirstOrDefault();
                    if (v == null)
                    {
                        if (string.IsNullOrEmpty(Id))
                        {
                            // A new student starts unlocked and not deleted, with name and pinying
                            // empty, so a non-empty name differs from the stored one and the
                            // pinyin key is built on the first save.
                            v = new Student() { wkey = _wkey, islock = 0, del = 0, name = "", pinying = "" };
                        }
                        else
                        {
                            return Json(new ApiResult<string>("提交失败，要编辑的记录无效"));
                        }
                    }
                    // When the record is locked, only remarks is written below; the identity and
                    // contact fields keep their stored values even though they were validated
                    // above.
                    if (v.islock == 0)
                    {
                        // Trimming normalises the stored name, phones, parent names and student
                        // number; the other fields are saved as received.
                        name = name.Trim();
                        telnumber1 = telnumber1.Trim();
                        telnumber2 = telnumber2.Trim();
                        parentname1 = parentname1.Trim();
                        parentname2 = parentname2.Trim();
                        studentid = studentid.Trim();
                        try
                        {
                            // The pinyin key is rebuilt only when the name changes and the GB2312
                            // encoding object is available; because of the empty catch, a
                            // conversion failure keeps the old pinying and the save still goes
                            // ahead.
                            if (v.name != name && Wlniao.Encoding.GB2312 != null)
                            {
                                string chs = Wlniao.Text.StringUtil.GetChineseSpell(name);
                                string pinyin = Wlniao.Text.StringUtil.Chs2PinyinSplit(name);
                                // The key is stored as the GetChineseSpell result, a colon, then
                                // the uppercased Chs2PinyinSplit result; entrance query returns
                                // this field with each student.
                                v.pinying = chs + ":" + pinyin.ToUpper();
                            }
                        }
                        catch { }
                        v.name = name;                               //姓名
                        // sex must be an integer string for Convert.ToInt32; the pager shows 1 and
                        // 2 as labels and "-" for any other value.
                        v.sex = Convert.ToInt32(sex);                //性别
                        v.idnumber = idnumber;                       //证件号码
                        // A birthday is derived only for 18-character IDs whose first 17
                        // characters are numeric, because the final check character may be a
                        // letter; any other ID leaves the stored birthday fields unchanged.
                        if (idnumber.Length == 18 && Wlniao.Text.StringUtil.IsNumber(idnumber.Substring(0, 17)))
                        {//在填写了有效的18位中国公民二代身份证后自动获取生日
                            // Characters 7–10 give the year, 11–12 the month and 13–14 the day; if
                            // positions 7 to 14 read 20150309, this sets 2015, 3 and 9. All three
                            // ranges lie inside the 17 characters already checked as numeric.
                            v.birthdayyear = Convert.ToInt32(idnumber.Substring(6, 4));
                            v.birthdaymonth = Convert.ToInt32(idnumber.Substring(10, 2));
                            v.birthdayday = Convert.ToInt32(idnumber.Substring(12, 2));
                        }
                        v.relationship1 = relationship1;
                        v.parentname1 = parentname1;
                        v.telnumber1 = telnumber1;
                        v.relationship2 = relationship2;
                        v.parentname2 = parentname2;
                        v.telnumber2 = telnumber2;
                        v.organ = organ;                             //校园
                        v.studentid = studentid;                     //学号
                    }
                    // Remarks are written even for locked records, so this is the one edit a lock
                    // still allows in this branch.
                    v.remarks = remarks;                             //备注
                    // An empty v.id marks the object built above, which gets a fresh id and is
                    // added; a record loaded from the database is updated instead.
                    if (string.IsNullOrEmpty(v.id))
                    {
                        v.id = MyContext.NewId();
                        db.Add(v);
                    }
                    else
                    {
                        db.Update(v);
                    }
                    // Success requires at least one affected row; a zero count returns the
                    // not-saved message.
                    if (db.SaveChanges() > 0)
                    {
                        // After a successful save, the student's campus is stored in the
                        // select_organ cookie.
                        Response.Cookies.Append("select_organ", v.organ);
                        return Json(new ApiResult<bool, string>(true, "提交成功，学员已更新"));
                    }
                    else
                    {
                        return Json(new ApiResult<string>("提交失败，您的操作未保存"));
                    }
                }
                else
                {
                    return NoPermission(false);
                }
            }
            else if (method == "entrance")
            {
                if (PermissionOrgan("organs", "School_Student_Entrance"))
                {
                    // ids comes from a single comma-separated value; an empty value splits into
                    // one empty id, which matches no student below and returns the invalid-student
                    // message.
                    string[] ids = GetRequest("ids").Split(',');
                    // This branch always enrolls into a term whose state is 1, taking the first
                    // one if several match; entrance set takes the term from the request instead.
                    string term = db.Term.Where(a => a.wkey == _wkey && a.state == 1).Select(a => a.id).FirstOrDefault();
                    string classes = GetRequest("classes");
                    string entertime = GetRequest("entertime");
                    if (string.IsNullOrEmpty(term))
                    {
                        return Json(new ApiResult<string>("当前学期未选择，请选择"));
                    }
                    if (ids.Length == 0)
                    {
                        return Json(new ApiResult<string>("入学人员未选择，请选择"));
                    }
                    if (string.IsNullOrEmpty(classes))
                    {
                        return Json(new ApiResult<string>("入学班级未选择，请选择"));
                    }
                    if (string.IsNullOrEmpty(entertime))
                    {
                        return Json(new ApiResult<string>("入学时间未选择，请选择"));
                    }
                    // The class must exist under _wkey and have a campus, because a new enrollment
                    // copies the class's organ.
                    var _classes = db.Classes.Where(a => a.wkey == _wkey && a.id == classes).FirstOrDefault();
                    if (_classes == null || string.IsNullOrEmpty(_classes.organ))
                    {
                        return Json(new ApiResult<string>("您选择的班级无效，请重新选择"));
                    }
                    // Entrances is a deferred query for the selected students' enrollments in this
                    // term; each lookup in the loop runs it again, and it cannot see enrollments
                    // added earlier in this loop because they are not yet saved.
                    var Entrances = db.Entrance.Where(a => a.wkey == _classes.wkey && a.term == term && ids.Contains(a.student));
                    foreach (var id in ids)
                    {
                        // Each id must match a student under the class's key; otherwise the whole
                        // request stops.
                        var v = db.Student.Where(a => a.wkey == _classes.wkey && a.id == id).FirstOrDefault();
                        if (v == null)
                        {
                            // Returning from inside the loop skips SaveChanges, so changes staged
                            // for earlier ids are not saved by this request.
                            return Json(new ApiResult<string>("您选择了无效学员，请重新选择"));
                        }
                        var entrance = Entrances.Where(a => a.student == id).FirstOrDefault();
                        // When the student has no enrollment for this term, a new one is created
                        // in the chosen class, and the student is set to state 1 and assigned that
                        // class.
                        if (entrance == null)
                        {
                            entrance = new Entrance()
                            {
                                id = MyContext.NewId(),
                                wkey = v.wkey,
                                student = v.id,
                                term = term,
                                classes = _classes.id,
                                organ = _classes.organ,
                                entertime = entertime,
                                islock = 0,
                                create = DateTools.GetUnix()
                            };
                            v.state = 1;
                            v.classes = _classes.id;
                            db.Update(v);
                            db.Add(entrance);
                        }
                        else if (entrance.classes == _classes.id)
                        {
                            // An existing enrollment in the same class is left unchanged,
                            // including its entertime; only the student's state and class are set
                            // again.
                            v.state = 1;
                            v.classes = _classes.id;
                            db.Update(v);
                        }
                        else
                        {
                            // An enrollment in a different class for this term blocks the whole
                            // request until it is removed through entrance remove.
                            return Json(new ApiResult<string>("学员 " + v.name + " 已入学本园的其他班级，如需修改请先从列表中移除"));
                        }
                    }
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new ApiResult<bool, string>(true, "提交成功，入学信息已保存"));
                    }
                    else
                    {
                        return Json(new ApiResult<string>("提交失败，请稍后再试"));
                    }
                }
                else
                {
                    return NoPermission(false);
                }
            }
            else if (method == "del")
            {
                // Deletion is soft: del is set to 1 and the row is kept, and the pager and the
                // enrollment list filter on del == 0.
                if (PermissionOrgan("organs", "School_Student_Delete"))
                {
                    var v = db.Student.Where(a => a.wkey == _wkey && a.id == Id).FirstOrDefault();
                    if (v == null)
                    {
                        // A record that cannot be found is reported as success, so a repeated
                        // delete looks done to the caller.
                        return Json(new ApiResult<bool, string>(true, "要删除的记录无效"));
                    }
                    // A locked student cannot be deleted; the lock branch clears the flag and
                    // needs School_Student_Verify.
                    if (v.islock > 0)
                    {
                        return Json(new ApiResult<string>("记录已上锁，禁止删除"));
                    }
                    v.del = 1;
                    db.Update(v);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new ApiResult<bool, string>(true, "提交成功，记录已删除"));
                    }
                    else
                    {
                        return Json(new ApiResult<string>("提交失败，记录未删除"));
                    }
                }
                else
                {
                    return NoPermission(false);
                }
            }
            else if (method == "lock")
            {
                if (PermissionOrgan("organs", "School_Student_Verify"))
                {
                    var v = db.Student.Where(a => a.wkey == _wkey && a.id == Id).FirstOrDefault();
                    if (v == null)
                    {
                        return Json(new ApiResult<string>("要操作的记录无效"));
                    }
                    // lock toggles the flag: 0 becomes 1 and any other value becomes 0, so one
                    // call both locks and unlocks, and the success text is the same either way.
                    if (v.islock == 0)
                    {
                        v.islock = 1;
                    }
                    else
                    {
                        v.islock = 0;
                    }
                    db.Update(v);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new ApiResult<bool, string>(true, "提交成功，记录已上锁"));
                    }
                    else
                    {
                        return Json(new ApiResult<string>("提交失败，记录未上锁"));
                    }
                }
                else
                {
                    return NoPermission(false);
                }
            }
            else if (method == "pager")
            {
                // key filters by name substring and school selects the campus; without a school,
                // the pager returns only a message and no rows.
                string key = GetRequest("key");
                string school = GetRequest("school");
                Pager<object> pager = new Pager<object>();
                // page is 1-based: with page 3 and rows 20, Skip is (3-1)*20 = 40 and Take is 20,
                // which returns rows 41–60.
                pager.index = GetRequestInt("page");
                pager.size = GetRequestInt("rows");
                if (string.IsNullOrEmpty(school))
                {
                    pager.message = "请选择需要管理的校园";
                }
                else
                {
                    try
                    {
                        // The filter is built as an expression so that And can append the name
                        // condition and both Count and the page query run with the same conditions
                        // in the database.
                        System.Linq.Expressions.Expression<Func<Student, bool>> w = c => c.wkey == _wkey && c.del == 0 && c.organ == school;
                        if (!string.IsNullOrEmpty(key))
                        {
                            w = w.And(c => c.name.Contains(key));
                        }
                        // total counts every matching student, not just this page, so the client
                        // can work out the number of pages.
                        pager.total = db.Student.Where(w).Count();
                        // Rows are ordered by studentid descending as text, so "9" sorts before
                        // "10".
                        foreach (var row in db.Student.Where(w).OrderByDescending(c => c.studentid).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList())
                        {
                            // The class is fetched once per row on the page; a student with no
                            // class, or whose class has no grade or name, shows empty text for
                            // those columns.
                            var classes = string.IsNullOrEmpty(row.classes) ? null : db.Classes.Where(a => a.wkey == row.wkey && a.id == row.classes).FirstOrDefault();
                            // Relationship and grade codes become display names through
                            // Wlniao.i.Enum.GetName with icommon; an empty studentid shows as 无,
                            // and sex 1 or 2 shows as 男孩 or 女孩.
                            pager.rows.Add(new
                            {
                                id = row.id,
                                name = row.name,
                                studentid = string.IsNullOrEmpty(row.studentid) ? "无" : row.studentid,
                                idnumber = row.idnumber,
                                enrollmentyear = row.enrollmentyear,
                                relationship1 = Wlniao.i.Enum.GetName(icommon, row.relationship1),
                                parentname1 = row.parentname1,
                                telnumber1 = row.telnumber1,
                                relationship2 = Wlniao.i.Enum.GetName(icommon, row.relationship2),
                                parentname2 = row.parentname2,
                                telnumber2 = row.telnumber2,
                                grade = classes == null || string.IsNullOrEmpty(classes.grade) ? "" : Wlniao.i.Enum.GetName(icommon, classes.grade),
                                classes = classes == null || string.IsNullOrEmpty(classes.name) ? "" : classes.name,
                                remarks = row.remarks,
                                state = row.state,
                                sex = row.sex == 1 ? "男孩" : row.sex == 2 ? "女孩" : "-",
                                islock = row.islock
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure while querying is logged, and its message is returned in
                        // pager.message together with any rows added before the error.
                        Loger.Error(ex.Message);
                        pager.message = ex.Message;
                    }
                }
                return Json(pager);
            }
            else if (method == "get")
            {
                // get loads the record before checking permission, because the check uses the
                // student's own campus rather than "organs".
                var v = db.Student.Where(a => a.wkey == _wkey && a.id == Id).FirstOrDefault();
                if (v == null)
                {
                    // An unknown Id returns an empty JSON string rather than an error object.
                    return JsonStr("");
                }
                else if (!PermissionOrgan(v.organ, "School_Student"))
                {
                    return NoPermission(false);
                }
                else
                {
                    // The fields returned match those that set reads, plus islock; state, class
                    // and birthday are not included.
                    return Json(new
                    {
                        id = v.id,
                        name = v.name,
                        sex = v.sex,
                        organ = v.organ,
                        studentid = v.studentid,
                        idnumber = v.idnumber,
                        relationship1 = v.relationship1,
                        parentname1 = v.parentname1,
                        telnumber1 = v.telnumber1,
                        relationship2 = v.relationship2,
                        parentname2 = v.parentname2,
                        telnumber2 = v.telnumber2,
                        remarks = v.remarks,
                        islock = v.islock
                    });
                }
            }
            else if (PermissionOrgan("organs", "School_Student"))
            {
                // Label_studentid gives the view the configured wording for the student number.
                ViewBag.Label_studentid = icommon.GetLabel("studentid","学号");
                return View("~/Views/school/student.cshtml");
            }
            else
            {
                return NoPermission(false);
            }
        }

        /// <summary>
        /// 操作学员入学
        /// </summary>
        public IActionResult entrance()
        {
            // entrance() uses the same method dispatch; its set branch differs from student
            // entrance by taking the term from the request and validating it.
            if (method == "set")
            {
                if (PermissionOrgan("organs", "School_Student_Entrance"))
                {
                    // As in student entrance, an empty ids value becomes a single empty id, which
                    // fails the student check below.
                    string[] _ids = GetRequest("ids").Split(',');
                    string _term = GetRequest("term");
                    string _classes = GetRequest("classes");
                    string entertime = GetRequest("entertime");
                    if (string.IsNullOrEmpty(_term))
                    {
                        return Json(new ApiResult<string>("当前学期未选择，请选择"));
                    }
                    if (string.IsNullOrEmpty(_classes))
                    {
                        return Json(new ApiResult<string>("就读班级未选择，请选择"));
                    }
                    if (_ids.Length == 0)
                    {
                        return Json(new ApiResult<string>("入学人员未选择，请选择"));
                    }
                    if (string.IsNullOrEmpty(entertime))
                    {
                        return Json(new ApiResult<string>("就读时间未选择，请选择"));
                    }
                    // The term must exist under _wkey; the class is looked up only once a term is
                    // found, and under that term's key.
                    var term = db.Term.Where(a => a.wkey == _wkey && a.id == _term).FirstOrDefault();
                    var classes = term == null ? null : db.Classes.Where(a => a.wkey == term.wkey && a.id == _classes).FirstOrDefault();
                    // A term with a negative state or year 0 is rejected, so a term in state 0 can
                    // still be chosen here.
                    if (term == null || term.state < 0 || term.year == 0)
                    {
                        return Json(new ApiResult<string>("您选择的学期无效，请重新选择"));
                    }
                    // Unlike student entrance, the class must have a name rather than a campus.
                    if (classes == null || string.IsNullOrEmpty(classes.name))
                    {
                        return Json(new ApiResult<string>("您选择的班级无效，请重新选择"));
                    }
                    // Existing enrollments for the term are loaded once into a list, and the loop
                    // matches against this snapshot.
                    var exts = db.Entrance.Where(a => a.wkey == term.wkey && a.term == term.id && _ids.Contains(a.student)).ToList();
                    foreach (var _id in _ids)
                    {
                        // Each id must be a student under _wkey that is not deleted; otherwise
                        // nothing is saved and the request stops.
                        if (!db.Student.Any(a => a.wkey == _wkey && a.id == _id && a.del == 0))
                        {
                            return Json(new ApiResult<string>("您选择了无效学员，请重新选择"));
                        }
                        var v = exts.Where(a => a.student == _id).FirstOrDefault();
                        // A new enrollment is added when the student has none this term, or when
                        // the found one is at another campus, so a student enrolled elsewhere gets
                        // a second record for the term.
                        if (v == null || v.organ != classes.organ)
                        {
                            v = new Entrance()
                            {
                                wkey = term.wkey,
                                id = MyContext.NewId(),
                                term = term.id,
                                organ = classes.organ,
                                classes = classes.id,
                                student = _id,
                                entertime = entertime,
                                create = DateTools.GetUnix(),
                                islock = 0
                            };
                            // Unlike student entrance, this path does not change the student's
                            // state or class.
                            db.Add(v);                           
                        }
                        else if (v.islock == 0 && v.classes == classes.id)
                        {
                            // An unlocked enrollment in the same class only has its entertime
                            // replaced.
                            v.entertime = entertime;
                            db.Update(v);
                        }
                        else
                        {
                            // The student's name is fetched for the message; a locked enrollment
                            // and an enrollment in another class at the same campus give different
                            // messages.
                            string _name = db.Student.Where(a => a.wkey == _wkey && a.id == _id).Select(a => a.name).FirstOrDefault();
                            if (v.islock > 0)
                            {
                                return Json(new ApiResult<string>("学员 " + _name + " 当前学期入学记录已上锁，禁止编辑"));
                            }
                            else
                            {
                                return Json(new ApiResult<string>("学员 " + _name + " 已入学本园的其他班级，如需修改请先从列表中移除"));
                            }
                        }
                    }                        
                    // All adds and updates from the loop are committed together, so success means
                    // every listed student was processed.
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new ApiResult<bool, string>(true, "提交成功，入学信息已保存"));
                    }
                    else
                    {
                        return Json(new ApiResult<string>("提交失败，请稍后再试"));
                    }
                }
                else
                {
                    return NoPermission(false);
                }
            }
            else if (method == "remove")
            {
                if (PermissionOrgan("organs", "School_Student_Entrance"))
                {
                    // remove reads the parameter named Id, while lock below reads id.
                    string Id = GetRequest("Id");
                    var v = db.Entrance.Where(a => a.wkey == _wkey && a.id == Id).FirstOrDefault();
                    if (v == null)
                    {
                        return Json(new ApiResult<string>("要移除的记录无效"));
                    }
                    if (v.islock > 0)
                    {
                        return Json(new ApiResult<string>("记录已上锁，禁止移除"));
                    }
                    // Unlike deleting a student, this removes the enrollment row outright.
                    db.Remove(v);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new ApiResult<bool, string>(true, "提交成功，记录已移除"));
                    }
                    else
                    {
                        return Json(new ApiResult<string>("提交失败，记录未移除"));
                    }
                }
                else
                {
                    return NoPermission(false);
                }
            }
            else if (method == "lock")
            {
                // The enrollment is loaded first, so permission can be checked against its own
                // campus.
                string Id = GetRequest("id");
                var v = db.Entrance.Where(a => a.wkey == _wkey && a.id == Id).FirstOrDefault();
                if (v == null)
                {
                    return Json(new ApiResult<string>("要操作的记录无效"));
                }
                if (!PermissionOrgan(v.organ, "School_Student_Entrance"))
                {
                    return NoPermission(false);
                }
                // This action only sets islock and has no branch that clears it; locking an
                // already locked record returns an error.
                if (v.islock > 0)
                {
                    return Json(new ApiResult<string>("此记录已上锁，请勿重复操作"));
                }
                v.islock = 1;
                db.Update(v);
                if (db.SaveChanges() > 0)
                {
                    return Json(new ApiResult<bool, string>(true, "提交成功，记录已上锁"));
                }
                else
                {
                    return Json(new ApiResult<string>("提交失败，记录未上锁"));
                }
            }
            else if (method == "query")
            {
                // query returns a plain list rather than a pager; an empty organ gives an empty
                // list.
                var rlt = new List<object>();
                var organ = GetRequest("organ");
                if (string.IsNullOrEmpty(organ))
                {
                    return Json(rlt);
                }
                // Every student at the campus that is not deleted and has state below 3 is
                // returned at once, without paging, with the pinying key built on save.
                var result = db.Student.Where(a => a.wkey == _wkey && a.organ == organ && a.state < 3 && a.del == 0);
                foreach (var t in result)
                {
                    rlt.Add(new { id = t.id, name = t.name, pinying = t.pinying, studentid = t.studentid });
                }
                return Json(rlt);
            }
            else if (method == "pager")
            {
                // term is used exactly as given in the filter, so the listing is always limited to
                // enrollments with that term value.
                string key = GetRequest("key");
                string term = GetRequest("term");
                string organ = GetRequest("organ");
                string classes = GetRequest("classes");
                Pager<object> pager = new Pager<object>();
                pager.index = GetRequestInt("page");
                pager.size = GetRequestInt("rows");
                pager.rows = new List<object>();
                if (string.IsNullOrEmpty(organ) && string.IsNullOrEmpty(classes))
                {
                    pager.message = "请先选择要管理的校园或班级";
                }
                else
                {
                    try
                    {
                        System.Linq.Expressions.Expression<Func<Entrance, bool>> w = c => c.wkey == _wkey && c.term == term;
                        // When both are given, the class filter is used and the campus is ignored.
                        if (string.IsNullOrEmpty(classes))
                        {
                            w = w.And(c => c.organ == organ);
                        }
                        else
                        {
                            w = w.And(c => c.classes == classes);
                        }
                        // Enrollments are joined to students on the student id, and rows for
                        // deleted students are dropped after the join.
                        var q = db.Entrance.Where(w).Join(db.Student, a => a.student, b => b.id, (a, b) => new
                        {
                            id = a.id,
                            entertime = a.entertime,
                            islock = a.islock,
                            name = b.name,
                            studentid = b.studentid,
                            state = b.state,
                            del = b.del
                        }).Where(a => a.del == 0);
                        if (!string.IsNullOrEmpty(key))
                        {
                            q = q.Where(a => a.name.Contains(key));
                        }
                        // total is counted after the name filter, so it matches the filtered list.
                        pager.total = q.Count();
                        // Rows are ordered by student state, then by entertime descending as
                        // stored, and paged the same 1-based way as the student pager.
                        foreach (var row in q.OrderBy(c => c.state).ThenByDescending(c => c.entertime).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList())
                        {
                            pager.rows.Add(new { id = row.id, name = row.name, studentid = row.studentid, entertime = row.entertime, state = row.state, islock = row.islock });
                        }
                    }
                    catch (Exception ex)
                    {
                        Loger.Error(ex.Message);
                        pager.message = ex.Message;
                    }
                }
                return Json(pager);
            }
            else
            {
                // Any other method renders the enrollment page with the same configured
                // student-number label.
                ViewBag.Label_studentid = icommon.GetLabel("studentid","学号");
                return View("~/Views/school/entrance.cshtml");
            }
        }
    }
}
