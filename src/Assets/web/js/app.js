'use strict';
// Веб-панель станции: вход, архив, камеры, сотрудники, журнал и настройки через /api.
let key = sessionStorage.getItem('key') || '';
const $ = id => document.getElementById(id);
const today = () => new Date().toISOString().slice(0, 10);

function say(element, text, error) {
  element.textContent = text || '';
  element.classList.toggle('error', !!error);
}

async function api(method, path, body) {
  const headers = { Authorization: 'Bearer ' + key };
  if (body !== undefined) headers['Content-Type'] = 'application/json';
  const response = await fetch(path, { method, headers, body: body === undefined ? undefined : JSON.stringify(body) });
  if (response.status === 401) { showLogin(); throw new Error('нужно войти заново'); }
  const data = (response.headers.get('content-type') || '').includes('json') ? await response.json() : null;
  if (!response.ok) throw new Error((data && data.message) || 'ошибка ' + response.status);
  return data;
}

// Runs an action and shows its answer's message, or its error, in the given element.
async function run(element, action) {
  try {
    const data = await action();
    say(element, data && data.message ? data.message : 'готово', data && data.ok === false);
    return data;
  } catch (e) { say(element, e.message, true); }
}

function cell(row, text) {
  const td = row.insertCell();
  td.textContent = text == null ? '' : text;
  return td;
}

function when(text) { return text ? new Date(text).toLocaleString('ru-RU') : ''; }

function formData(form) {
  const data = {};
  for (const input of form.elements) {
    if (!input.name) continue;
    if (input.type === 'checkbox') data[input.name] = input.checked;
    else if (input.type === 'number' || input.dataset.type === 'number') data[input.name] = Number(input.value) || 0;
    else data[input.name] = input.value;
  }
  return data;
}

function fill(form, data) {
  for (const input of form.elements) {
    if (!input.name || !(input.name in data) || input.type === 'password') continue;
    if (input.type === 'checkbox') input.checked = !!data[input.name];
    else input.value = data[input.name] == null ? '' : data[input.name];
  }
}

// Вход и вкладки.
function showLogin() {
  key = '';
  sessionStorage.removeItem('key');
  $('nav').hidden = true;
  for (const section of document.querySelectorAll('section')) section.hidden = section.id !== 'login';
}

const loaders = { archive: loadArchive, cameras: loadCameras, staff: loadStaff, journal: loadJournal, settings: loadSettings };

function show(tab) {
  $('nav').hidden = false;
  for (const section of document.querySelectorAll('section')) section.hidden = section.id !== tab;
  for (const button of document.querySelectorAll('nav button')) button.classList.toggle('active', button.dataset.tab === tab);
  loaders[tab]().catch(e => say(document.querySelector(`#${tab} .msg`), e.message, true));
}

$('login-form').addEventListener('submit', async event => {
  event.preventDefault();
  const response = await fetch('/login', {
    method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(formData(event.target))
  });
  if (!response.ok) { say($('login-msg'), 'учётная запись или пароль не подошли', true); return; }
  key = (await response.json()).key;
  sessionStorage.setItem('key', key);
  say($('login-msg'), '');
  show('archive');
});
for (const button of document.querySelectorAll('nav button[data-tab]')) button.addEventListener('click', () => show(button.dataset.tab));
$('logout').addEventListener('click', showLogin);

// Архив.
let found = [];
let converter = false;

async function loadArchive() {
  const select = $('departments');
  const chosen = select.value;
  select.length = 1;
  for (const department of await api('GET', '/api/departments')) select.add(new Option(department.path, department.id));
  select.value = chosen;
  await search();
}

async function search() {
  const query = new URLSearchParams();
  for (const [name, value] of Object.entries(formData($('search-form'))))
    if (value !== '' && value !== false) query.set(name, value === true ? '1' : value);
  const data = await api('GET', '/api/search?' + query);
  found = data.rows;
  converter = data.converter;
  const body = $('rows');
  body.replaceChildren();
  for (const file of found) {
    const row = body.insertRow();
    const box = document.createElement('input');
    box.type = 'checkbox';
    box.value = file.path;
    box.addEventListener('change', offerFormats);
    row.insertCell().append(box);
    cell(row, file.name);
    cell(row, file.kind);
    cell(row, file.camera);
    cell(row, file.employee);
    cell(row, file.department);
    cell(row, (file.size / 1048576).toFixed(1) + ' МБ');
    cell(row, when(file.collected));
    cell(row, file.shot ? when(file.shot) + (file.shotState === 'off' ? ' (часы камеры не сверены)' : '') : '');
    cell(row, file.important ? 'да' : '');
    cell(row, file.note);
  }
  say($('archive-msg'), found.length >= data.limited
    ? `показаны первые ${data.limited} записей, уточните условия поиска` : `найдено записей: ${found.length}`);
  offerFormats();
}

function chosen() { return [...document.querySelectorAll('#rows input:checked')].map(box => box.value); }

// Conversion is offered only where the station has a converter and the first chosen record has formats.
function offerFormats() {
  const first = found.find(file => file.path === chosen()[0]);
  const formats = converter && first ? first.formats : [];
  $('format').replaceChildren(...formats.map(format => new Option(format, format)));
  $('convert-box').hidden = formats.length === 0;
}

async function pick(path, extra) {
  const paths = chosen();
  if (paths.length === 0) { say($('archive-msg'), 'отметьте записи в таблице', true); return; }
  const data = await run($('archive-msg'), () => api('POST', path, { paths, ...extra }));
  if (data) await search();
  return data;
}

$('search-form').addEventListener('submit', event => { event.preventDefault(); search().catch(e => say($('archive-msg'), e.message, true)); });
$('all').addEventListener('change', event => {
  for (const box of document.querySelectorAll('#rows input')) box.checked = event.target.checked;
  offerFormats();
});
$('protect').addEventListener('click', () => pick('/api/archive/protect', { on: true }));
$('unprotect').addEventListener('click', () => pick('/api/archive/protect', { on: false }));
$('save-note').addEventListener('click', () => pick('/api/archive/note', { note: $('note').value }));
// The list's refresh writes its own count, so the conversion's message is shown again after it.
$('convert').addEventListener('click', async () => {
  const data = await pick('/api/archive/convert', { format: $('format').value });
  if (data) say($('archive-msg'), data.message || 'готово', data.ok === false);
});
$('delete').addEventListener('click', async () => {
  if (!confirm('Удалить отмеченные записи? Защищённые останутся.')) return;
  const data = await pick('/api/archive/delete', {});
  if (data) say($('archive-msg'), `удалено ${data.deleted}, пропущено защищённых ${data.skipped}, сбоев ${data.failed}`, data.failed > 0);
});
// A download is a plain navigation, which carries no key: it goes by a short-lived ticket.
$('download').addEventListener('click', async () => {
  const paths = chosen();
  if (paths.length === 0) { say($('archive-msg'), 'отметьте записи в таблице', true); return; }
  try {
    const pack = await api('POST', '/api/archive/pack', { paths });
    const pass = await api('POST', '/api/ticket');
    location.href = `/api/zip?id=${encodeURIComponent(pack.id)}&ticket=${encodeURIComponent(pass.ticket)}`;
  } catch (e) { say($('archive-msg'), e.message, true); }
});

// Камеры.
async function loadCameras() {
  const data = await api('GET', '/api/devices');
  const body = $('camera-rows');
  body.replaceChildren();
  for (const camera of data.cameras) {
    const row = body.insertRow();
    cell(row, camera.id);
    const name = document.createElement('input');
    name.value = camera.name;
    const rename = document.createElement('button');
    rename.textContent = 'Сохранить';
    rename.addEventListener('click', () => run($('cameras-msg'), () => api('POST', `/api/devices/${camera.id}/name`, { name: name.value })).then(loadCameras));
    row.insertCell().append(name, rename);
    cell(row, camera.firmwareId);
    cell(row, camera.label);
    const staff = document.createElement('select');
    staff.add(new Option('никто', ''));
    for (const employee of data.staff) staff.add(new Option(`${employee.name} (${employee.no})`, employee.id));
    staff.value = camera.employeeId == null ? '' : camera.employeeId;
    staff.addEventListener('change', () => run($('cameras-msg'), () => api('POST', `/api/devices/${camera.id}/employee`,
      { employeeId: staff.value === '' ? null : Number(staff.value) })).then(loadCameras));
    row.insertCell().append(staff);
    cell(row, camera.department);
    cell(row, camera.first);
    cell(row, camera.last);
  }
}

// Сотрудники.
async function loadStaff() {
  const body = $('staff-rows');
  body.replaceChildren();
  for (const employee of await api('GET', '/api/staff')) {
    const row = body.insertRow();
    cell(row, employee.no);
    cell(row, employee.name);
    cell(row, employee.phone);
    cell(row, employee.active ? 'да' : 'нет');
    const edit = document.createElement('button');
    edit.textContent = 'Изменить';
    edit.addEventListener('click', () => fill($('staff-form'), employee));
    const remove = document.createElement('button');
    remove.textContent = 'Удалить';
    remove.className = 'danger';
    remove.addEventListener('click', () => confirm(`Удалить ${employee.name}?`)
      && run($('staff-msg'), () => api('DELETE', `/api/staff/${employee.id}`)).then(loadStaff));
    row.insertCell().append(edit, remove);
  }
}

$('staff-form').addEventListener('submit', async event => {
  event.preventDefault();
  const data = formData(event.target);
  data.id = data.id === '' ? null : Number(data.id);
  // The route answers a save with no body, so only an error (undefined) keeps the card.
  if (await run($('staff-msg'), () => api('POST', '/api/staff', data)) !== undefined) event.target.reset();
  loadStaff();
});
// A reset leaves a hidden field's scripted value, so «Новый» clears the id itself.
$('staff-form').addEventListener('reset', event => { event.target.elements.id.value = ''; });

// Журнал.
async function loadJournal() {
  const form = $('journal-form');
  if (!form.elements.from.value) form.elements.from.value = form.elements.to.value = today();
  const query = new URLSearchParams(formData(form));
  const body = $('journal-rows');
  body.replaceChildren();
  for (const entry of await api('GET', '/api/events?' + query)) {
    const row = body.insertRow();
    cell(row, when(entry.at));
    cell(row, entry.kind);
    cell(row, entry.message);
  }
}

$('journal-form').addEventListener('submit', event => { event.preventDefault(); loadJournal().catch(e => say($('journal-msg'), e.message, true)); });
$('diagnostics').addEventListener('click', async () => {
  const response = await fetch('/api/diagnostics', { headers: { Authorization: 'Bearer ' + key } });
  if (response.status === 401) { showLogin(); return; }
  if (!response.ok) { say($('journal-msg'), 'диагностику не удалось собрать', true); return; }
  const link = document.createElement('a');
  link.href = URL.createObjectURL(await response.blob());
  link.download = 'diagnostics.zip';
  link.click();
  URL.revokeObjectURL(link.href);
});

// Настройки.
async function loadSettings() {
  const data = await api('GET', '/api/settings');
  $('version').textContent = data.version;
  $('system-drive').hidden = !data.storage.onSystemDrive;
  $('ftp-queue').textContent = data.ftp.queued;
  $('sql-provider').textContent = data.sql.provider || '';
  $('web-port').textContent = data.webPanel.port + (data.webPanel.ssl ? ' (HTTPS)' : '');
  for (const form of document.querySelectorAll('#settings form[data-part]')) fill(form, data[form.dataset.part]);
  const lock = document.querySelector('form[data-save="/api/settings/lock"]');
  lock.elements.minutes.value = data.lockTimeout;
  document.querySelector('form[data-save="/api/settings/password"]').elements.account.value = data.account.name;
}

for (const form of document.querySelectorAll('#settings form')) {
  const message = form.querySelector('.msg');
  form.addEventListener('submit', async event => {
    event.preventDefault();
    if (form.dataset.confirm && !confirm(form.dataset.confirm)) return;
    if (await run(message, () => api('POST', form.dataset.save, formData(form)))) loadSettings().catch(() => {});
  });
  for (const button of form.querySelectorAll('button[data-action]'))
    button.addEventListener('click', () => run(message, () => api('POST', button.dataset.action, button.dataset.form ? formData(form) : undefined)));
}

if (key) show('archive'); else showLogin();
