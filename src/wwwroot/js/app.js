// shared page script: calls the ?do= operations and fills plain tables and selects
function $(id) { return document.getElementById(id); }
// GET (data in the query) or POST (data as a form); the JSON answer
async function api(url, data, post) {
    var body = new URLSearchParams(data || {});
    var res = post ? await fetch(url, { method: 'POST', body: body })
        : await fetch(url + (url.indexOf('?') < 0 ? '?' : '&') + body);
    var text = await res.text();
    try { return JSON.parse(text || 'null') || {}; } catch (e) { return { message: text }; }
}
// the values of the named fields inside a form
function fields(form) {
    var data = {};
    new FormData(form).forEach(function (v, k) { data[k] = v; });
    return data;
}
// fills a form's fields from a record
function fill(form, row) {
    form.reset();
    for (var k in row) if (form.elements[k]) form.elements[k].value = row[k] == null ? '' : row[k];
}
// runs an operation (POST), says what it answered and reloads on success
async function op(url, data, reload) {
    var res = await api(url, data, true);
    var ok = res.success || res.result;
    alert(res.message || res.Message || (ok ? '操作成功' : '操作失败'));
    if (ok && reload) reload();
    return res;
}
// posts a form to a set operation
async function save(e, url, reload) {
    e.preventDefault();
    var res = await op(url, fields(e.target), reload);
    if (res.success || res.result) e.target.reset();
}
function options(select, list, id, name, empty) {
    select.innerHTML = (empty ? '<option value="">' + empty + '</option>' : '') + list.map(function (a) {
        return '<option value="' + a[id || 'id'] + '">' + a[name || 'name'] + '</option>';
    }).join('');
}
function btn(label, call) { return '<button type="button" onclick="' + call.replace(/"/g, '&quot;') + '">' + label + '</button> '; }
// fills a table body: cols are field names or functions of the row
function rows(tbody, list, cols) {
    tbody.innerHTML = list.map(function (r) {
        return '<tr>' + cols.map(function (c) { return '<td>' + (typeof c == 'function' ? c(r) : (r[c] == null ? '' : r[c])) + '</td>'; }).join('') + '</tr>';
    }).join('');
}
// one page of a ?do=pager list into a table; move: -1 / +1 page; the page line goes in #pages
var pageNo = 1;
async function page(url, data, tbody, cols, move) {
    pageNo = Math.max(1, pageNo + (move || 0));
    var res = await api(url, Object.assign({ page: pageNo, rows: 20 }, data));
    rows(tbody, res.rows || [], cols);
    $('pages').textContent = ' 第' + pageNo + '页，共' + (res.total || (res.rows || []).length) + '条 ' + (res.message || '') + ' ';
    return res;
}
// terms into a select, the current one chosen
async function terms(select) {
    var res = await api('/term?do=list');
    options(select, res.rows || []);
    select.value = res.defVal;
}
// the school chosen last (cookie select_organ, which the app sets)
function lastSchool(select) {
    var m = document.cookie.match(/(?:^|; )select_organ=([^;]+)/);
    if (m) select.value = decodeURIComponent(m[1]);
}
// students of a school found by name, student id or pinyin initials (/ajax/query)
async function findStudents(select, organ, key) {
    var list = await api('/ajax/query', { organ: organ, key: key || '' });
    options(select, list.map(function (s) { return { id: s.id, name: s.name + ':' + s.studentid }; }), 'id', 'name', '请选择学员');
}
// discounts and refunds: the state names, and a row's review buttons (send a draft or a returned one; approve or return a sent one; delete)
var reviewStates = ['草稿', '已驳回', '待审核', '已审核'];
function reviews(url, id, state) {
    var data = ", { id: '" + id + "' }, load)";
    return (state < 2 ? btn('送审', "op('" + url + "?do=sendto'" + data) : '')
        + (state == 2 ? btn('审核通过', "op('" + url + "?do=verify'" + data) + btn('驳回', "op('" + url + "?do=reback'" + data) : '')
        + btn('删除', "op('" + url + "?do=delete'" + data);
}
