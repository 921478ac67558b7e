// shared page script: calls the ?do= operations and fills plain tables and selects
function $(id) { return document.getElementById(id); }
// GET (data in the query) or POST (data as a form), answers the JSON
async function api(url, data, post) {
    var body = new URLSearchParams(data || {});
    var res = post ? await fetch(url, { method: 'POST', body: body })
        : await fetch(url + (url.indexOf('?') < 0 ? '?' : '&') + body);
    var text = await res.text();
    try { return JSON.parse(text); } catch (e) { return { message: text }; }
}
// the values of the named fields inside a form
function fields(form) {
    var data = {};
    new FormData(form).forEach(function (v, k) { data[k] = v; });
    return data;
}
// says what a call answered, and reloads the list on success
function done(res, reload) {
    alert(res.message || (res.success ? '操作成功' : '操作失败'));
    if (res.success && reload) reload();
}
function options(select, list, id, name, empty) {
    select.innerHTML = (empty ? '<option value="">' + empty + '</option>' : '') + list.map(function (a) {
        return '<option value="' + a[id || 'id'] + '">' + a[name || 'name'] + '</option>';
    }).join('');
}
// fills a table body: cols are field names or functions of the row
function rows(tbody, list, cols) {
    tbody.innerHTML = list.map(function (r) {
        return '<tr>' + cols.map(function (c) { return '<td>' + (typeof c == 'function' ? c(r) : (r[c] == null ? '' : r[c])) + '</td>'; }).join('') + '</tr>';
    }).join('');
}
