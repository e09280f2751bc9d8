'use strict';
const $ = id => document.getElementById(id);
let current = null, intake = null;

function show(text) { $('message').textContent = text; }

// Calls the API; every {message} it answers with, and any other refusal, reaches the user.
async function api(method, path, body) {
  const res = await fetch(path, { method, headers: body ? { 'Content-Type': 'application/json' } : {}, body: body ? JSON.stringify(body) : undefined });
  const text = await res.text();
  const data = text ? JSON.parse(text) : null;
  if (res.ok) return data;
  throw new Error(data && data.message || { 401: '验证未通过：令牌或卡号/PIN错误（PIN连错5次锁定15分钟），或未登录、登录已过期', 403: '无权执行此操作', 404: '记录不存在' }[res.status] || '请求失败：' + res.status);
}

function values(form) { return Object.fromEntries(new FormData(form)); }

// Runs a form's action on submit and shows what went wrong.
function on(id, action) {
  $(id).addEventListener('submit', async e => { e.preventDefault(); try { await action(e.target); } catch (err) { show(err.message); } });
}
function click(id, action) {
  $(id).addEventListener('click', async () => { try { await action(); } catch (err) { show(err.message); } });
}

async function refresh() {
  const health = await api('GET', '/api/health');
  $('backupHealth').textContent = health.backupHealthy ? '正常' : '异常' + (health.backupError ? '：' + health.backupError : '');
  $('bootstrapSection').hidden = health.configured;
  let me = null;
  try { me = await api('GET', '/api/me'); } catch { }
  $('loginSection').hidden = !health.configured || !!me;
  $('work').hidden = $('logout').hidden = !me;
  $('who').textContent = me ? '当前：' + me.name + '（' + (me.role === 'owner' ? '主管理员' : '管理员') + '）' : '';
  $('adminSection').hidden = !me || me.role !== 'owner';
  if (me) await backupStatus();
}

async function backupStatus() {
  const s = await api('GET', '/api/backup/status');
  $('backupStatus').textContent = (s.configured ? '已配置异机备份目录' : '未配置异机备份目录') + '；上次备份：' + (s.lastBackup || '无') + (s.error ? '；错误：' + s.error : '');
}

const statusNames = { pending: '待完成', complete: '已完成' };

async function search(form) {
  const q = new URLSearchParams(values(form));
  const rows = await api('GET', '/api/cases?' + q);
  $('results').replaceChildren(...rows.map(c => {
    const tr = document.createElement('tr');
    for (const v of [c.id, c.created, statusNames[c.status] || c.status, c.name, c.phone, c.oldCard, c.newCard, c.source]) tr.insertCell().textContent = v ?? '';
    const open = document.createElement('button');
    open.textContent = '打开';
    open.addEventListener('click', () => openCase(c.id).catch(err => show(err.message)));
    tr.insertCell().append(open);
    return tr;
  }));
  show('找到 ' + rows.length + ' 条记录');
}

const fieldNames = { id: '编号', created: '登记时间', updated: '更新时间', status: '状态', name: '姓名', phone: '电话', oldCard: '旧卡号', newCard: '新卡号', newBalance: '新卡余额', source: '来源', note: '备注', operatorName: '补卡操作人', photoCapturedAt: '照片拍摄时间' };

async function openCase(id) {
  const c = await api('GET', '/api/cases/' + id);
  current = c;
  $('caseFields').replaceChildren(...Object.entries(fieldNames).flatMap(([key, label]) => {
    const dt = document.createElement('dt'), dd = document.createElement('dd');
    dt.textContent = label; dd.textContent = key === 'status' ? statusNames[c.status] || c.status : c[key] ?? '';
    return [dt, dd];
  }));
  $('completeButton').hidden = c.source === 'historical_unverified';
  $('verifyButton').hidden = c.source !== 'historical_unverified';
  $('casePhoto').hidden = !c.photoCapturedAt;
  if (c.photoCapturedAt) {
    const p = await api('GET', '/api/cases/' + id + '/photo');
    $('casePhoto').src = 'data:' + p.mime + ';base64,' + p.data;
  }
  const audit = await api('GET', '/api/cases/' + id + '/audit');
  $('audit').replaceChildren(...audit.map(a => {
    const li = document.createElement('li');
    li.textContent = a.at + ' 管理员#' + a.admin + ' ' + a.action + ' ' + a.detail;
    return li;
  }));
  $('caseSection').hidden = false;
}

function completion(form) {
  const v = values(form);
  return { newCard: v.newCard, newBalance: Number(v.newBalance), operatorName: v.operatorName, sourceSystemVerified: form.verified.checked, expectedUpdated: current.updated };
}

async function created(c) {
  show('已登记补卡记录 #' + c.id);
  await openCase(c.id);
}

on('bootstrapForm', async form => { await api('POST', '/api/bootstrap', values(form)); show('主管理员已创建，请登录'); await refresh(); });
on('loginForm', async form => { await api('POST', '/api/login', values(form)); form.reset(); show(''); await refresh(); });
click('logout', async () => { await api('POST', '/api/logout'); current = null; $('caseSection').hidden = true; await refresh(); });
on('searchForm', search);
on('completeForm', async form => { await api('POST', '/api/cases/' + current.id + '/complete', completion(form)); show('补卡已完成'); await openCase(current.id); });
click('verifyButton', async () => { await api('POST', '/api/cases/' + current.id + '/verify-historical', completion($('completeForm'))); show('历史记录已核实'); await openCase(current.id); });
on('correctForm', async form => { await api('POST', '/api/cases/' + current.id + '/correct', { ...values(form), expectedUpdated: current.updated }); show('已更正'); await openCase(current.id); });
on('intakeForm', async form => {
  $('intakePreview').hidden = true;
  intake = await api('POST', '/api/intake/resolve', values(form));
  $('intakeText').textContent = '姓名：' + intake.name + '　电话：' + intake.phone + '　旧卡号：' + intake.oldCard + '　拍摄：' + intake.photo.capturedAt;
  $('intakePhoto').src = 'data:' + intake.photo.mime + ';base64,' + intake.photo.base64;
  $('intakePreview').hidden = false;
  show('请核对顾客资料与照片');
});
on('intakeCaseForm', async form => {
  await created(await api('POST', '/api/cases', { name: intake.name, phone: intake.phone, oldCard: intake.oldCard, note: values(form).note, intakeId: intake.id }));
  $('intakePreview').hidden = true; $('intakeForm').reset(); form.reset();
});
on('caseForm', async form => { await created(await api('POST', '/api/cases', values(form))); form.reset(); });
click('backupButton', async () => { await api('POST', '/api/backup'); show('备份完成'); await refresh(); });
on('adminForm', async form => { await api('POST', '/api/admins', values(form)); form.reset(); show('管理员已添加'); });
on('ocrForm', async form => {
  const file = form.image.files[0];
  const url = await new Promise((resolve, reject) => { const r = new FileReader(); r.onload = () => resolve(r.result); r.onerror = () => reject(new Error('图片读取失败')); r.readAsDataURL(file); });
  show('正在识别…');
  $('ocrText').value = (await api('POST', '/api/ocr', { mime: file.type, base64: url.slice(url.indexOf(',') + 1) })).text;
  show('识别完成，请逐行修正后导入');
});
click('importButton', async () => {
  const rows = $('ocrText').value.split('\n').map(l => l.trim()).filter(l => l).map(l => {
    const [name, phone, oldCard, newCard, balance, ...note] = l.split(/[,，]/).map(s => s.trim());
    return { name, phone, oldCard, newCard, newBalance: Number(balance), note: note.join(',') };
  });
  const cases = await api('POST', '/api/historical', { rows });
  await search($('searchForm'));
  show('已导入 ' + cases.length + ' 条待核实历史记录，请逐条打开核实');
});

refresh().catch(err => show(err.message));
