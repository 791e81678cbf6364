// The page of every MainWindow: the workbench (/index.html), tool windows (?tool=<name>&shop=<id>)
// and account windows (?account=1, ?team=1, ?membership=1). It talks to the host only through the
// WebView2 bridge: {id, action, payload} out, {id, ok, data, error} back, pushes carry a type.
'use strict';
const webview = window.chrome.webview;
const pending = new Map();
let seq = 0;
const out = document.getElementById('out');
const app = document.getElementById('app');

// Writes one entry to the output area, newest first. Long strings (image data URLs) are shortened.
function show(label, value) {
  const text = typeof value === 'string' ? value
    : JSON.stringify(value, (k, v) => typeof v === 'string' && v.length > 300 ? v.slice(0, 300) + '…' : v, 2);
  out.textContent = `[${new Date().toLocaleTimeString()}] ${label}\n${text}\n\n` + out.textContent.slice(0, 20000);
}

// Sends one bridge request. Resolves with the reply's data, rejects with its {code, message}.
function call(action, payload = {}) {
  const id = `${Date.now()}-${++seq}`;
  return new Promise((resolve, reject) => {
    pending.set(id, { resolve, reject });
    webview.postMessage({ id, action, payload });
  }).then(
    data => { show(action, data === undefined ? null : data); return data; },
    error => { show(action, `${error.code}: ${error.message}`); throw error; });
}

webview.addEventListener('message', e => {
  const m = e.data;
  if (!m || typeof m !== 'object') return;
  if (typeof m.id === 'string' && pending.has(m.id)) {
    const p = pending.get(m.id);
    pending.delete(m.id);
    if (m.ok) p.resolve(m.data);
    else p.reject(m.error || { code: 'error', message: '未知错误' });
  } else if (m.type) onPush(m);
});

// Runs an action; bridge errors are already shown by call(), anything else (bad JSON) is shown here.
const run = fn => Promise.resolve().then(fn).catch(err => { if (!err || !err.code) show('错误', String(err)); });

function h(tag, props, ...kids) {
  const el = Object.assign(document.createElement(tag), props || {});
  for (const k of kids.flat()) if (k != null && k !== false) el.append(k);
  return el;
}
const btn = (label, fn) => h('button', { type: 'button', textContent: label, onclick: () => run(fn) });
const text = (props) => h('input', props);
const field = (label, el) => h('label', {}, label, ' ', el, ' ');
const area = (value = '') => h('textarea', { value });
const section = (title, ...kids) => h('section', {}, h('h2', { textContent: title }), ...kids);
const parse = el => el.value.trim() ? JSON.parse(el.value) : {};
const row = (...kids) => h('div', {}, ...kids);

const TOOLS = {
  listing: '上架', pricing: '核价', 'pricing-templates': '核价模板', compliance: '合规', 'compliance-templates': '合规模板',
  confirm: '确认', activity: '活动', promotion: '推广', jit: 'JIT', regions: '区域', customs: '清关',
  'customs-templates': '清关模板', upload: '批量上传', templates: '模板', browser: '浏览器'
};
const SHOP_TOOLS = Object.keys(TOOLS).filter(t => t !== 'templates' && t !== 'browser');
const FAVORITE_TOOLS = ['listing', 'compliance', 'pricing', 'confirm', 'activity', 'promotion', 'jit', 'regions', 'customs'];
const TEMPLATE_TOOLS = ['templates', 'pricing-templates', 'compliance-templates', 'customs-templates'];
const TASK_TOOLS = ['listing', 'confirm', 'activity', 'promotion', 'jit', 'regions', 'upload'];

// Tool windows only hide when closed, so each route keeps one window: opening it again brings that
// window forward. Messages wait until the window's page reports tool.ready.
const toolWindows = {};
function openTool(name, id, message) {
  const route = `/index.html?tool=${name}&shop=${id}`;
  let t = toolWindows[route];
  if (t && !t.win.closed) t.queue.push({ type: 'window.activate' });
  else {
    const win = window.open(route);
    if (!win) return;
    t = toolWindows[route] = { win, queue: [], ready: false };
  }
  if (message) t.queue.push(message);
  if (t.ready) for (const m of t.queue.splice(0)) t.win.postMessage(m, location.origin);
}
window.addEventListener('message', e => {
  const t = Object.values(toolWindows).find(t => t.win === e.source);
  if (e.origin !== location.origin || !t || !e.data || e.data.type !== 'tool.ready') return;
  t.ready = true;
  for (const m of t.queue.splice(0)) t.win.postMessage(m, location.origin);
});

const query = new URLSearchParams(location.search);
const tool = query.get('tool');
const shop = Number(query.get('shop') || 0);
const accountPage = ['account', 'team', 'membership'].find(k => query.get(k) === '1');
const isWorkbench = !tool && !accountPage;

function windowBar() {
  const names = { activate: '前置', minimize: '最小化', maximize: '最大化/还原', close: '关闭' };
  return row(Object.keys(names).map(a => btn(names[a], () => call('window.' + a))), btn('设置', () => call('settings.open')));
}

// ---- Workbench ----
let state = null;
let online = new Set();
const wb = {};
const STORED = ['id', 'name', 'platform', 'shopId', 'auto', 'hidden'];

const load = () => call('shell.load').then(setState);

function setState(s) {
  state = s;
  renderShops();
  wb.browser.textContent = s.browser || '未设置';
  wb.proxy.value = s.connection ? s.connection.proxyUrl : '';
  wb.timeout.value = s.connection ? s.connection.timeoutSeconds : 30;
  for (const box of wb.favorites) box.checked = (s.favorites || []).includes(box.value);
  wb.notes.replaceChildren(...(s.notifications || []).map(n =>
    h('li', {}, `${n.read ? '' : '【未读】'}${n.title} — ${n.detail || ''} (${new Date(n.createdAt).toLocaleString()})`)));
  return s;
}

// A refused save (another window moved the revision on) reloads what is stored.
const save = (section, data) => call('shell.save', { revision: state.revision, section, data })
  .then(setState, error => { run(load); throw error; });

// Saves the shop list with only the stored item fields.
function saveShops(items) {
  const selected = state.shops.selectedId;
  const data = {
    items: items.map(s => Object.fromEntries(STORED.filter(k => s[k] !== undefined).map(k => [k, s[k]]))),
    selectedId: items.some(s => s.id === selected) ? selected : 0
  };
  return save('shops', data);
}
const patched = (id, change) => state.shops.items.map(s => s.id === id ? Object.assign({}, s, change) : s);

const editShop = (id, setup) => call('shop.edit', { id, setup }).finally(() => run(load));

async function addShop() {
  if (!state.shops) await save('shops', { items: [], selectedId: 0 });
  await editShop(null, true);
}

function renderShops() {
  if (!state.shops) { wb.shops.replaceChildren('尚未配置店铺。'); return; }
  const head = h('tr', {}, ['名称', '店铺 ID', '隐藏', '自动', '连接', '操作'].map(t => h('th', { textContent: t })));
  wb.shops.replaceChildren(h('table', {}, head, state.shops.items.map(s => {
    const id = s.id;
    const picker = h('select', {}, SHOP_TOOLS.map(t => h('option', { value: t, textContent: TOOLS[t] })));
    const check = (key) => h('input', { type: 'checkbox', checked: !!s[key],
      onchange: e => run(() => saveShops(patched(id, { [key]: e.target.checked }))) });
    return h('tr', { className: state.shops.selectedId === id ? 'selected' : '' },
      h('td', { textContent: s.name + (state.shops.selectedId === id ? '（当前）' : '') }),
      // The platform shop ID (mall id) is filled in here; "未获取" until known.
      h('td', {}, text({ value: s.shopId, size: 20,
        onchange: e => run(() => saveShops(patched(id, { shopId: e.target.value.trim() || '未获取' }))) })),
      h('td', {}, check('hidden')), h('td', {}, check('auto')),
      h('td', { className: online.has(id) ? 'on' : '', textContent: online.has(id) ? '在线' : '离线' }),
      h('td', {},
        btn('选择', () => call('shop.select', { id }).then(setState)),
        btn('编辑店铺', () => editShop(id, false)),
        // Launches and auto-login use the login of the shop's session owner.
        btn('编辑主体', () => editShop(s.sessionShopId, true)),
        btn('打开后台', () => call('shop.openBackend', { id })),
        btn('安装助手', () => call('shop.openBackend', { id, setup: true })),
        btn('清关', () => call('shop.openBackend', { id, target: 'customs' })),
        btn('合规', () => call('shop.openBackend', { id, target: 'compliance' })),
        btn('店铺首页', () => call('shop.openBackend', { id, target: 'storefront' })),
        btn('同步账号店铺', () => call('shop.accountSync', { id }).then(setState)),
        btn('删除', () => confirm(`删除店铺“${s.name}”？`) && saveShops(state.shops.items.filter(x => x.id !== id))),
        // Platform actions refuse any shop but the selected one.
        state.shops.selectedId === id && [picker, btn('打开工具', () => {
          openTool(picker.value, id);
          // Recently used tools, newest first; usage names only the tools a favourite can name.
          if (FAVORITE_TOOLS.includes(picker.value))
            return save('usage', [picker.value, ...(state.usage || []).filter(t => t !== picker.value)]);
        })]));
  })));
}

function workbench() {
  document.title = '源创POD';
  wb.shops = h('div');
  wb.browser = h('span');
  wb.proxy = text({ placeholder: 'http://127.0.0.1:8080，留空为直连', size: 36 });
  wb.timeout = text({ type: 'number', min: 1, max: 300 });
  wb.favorites = FAVORITE_TOOLS.map(t => text({ type: 'checkbox', value: t,
    onchange: () => run(() => save('favorites', wb.favorites.filter(b => b.checked).map(b => b.value))) }));
  wb.notes = h('ul');
  app.append(
    h('h1', { textContent: '源创POD 工作台' }), windowBar(),
    section('店铺', row(btn('刷新', load), btn('添加店铺', addShop),
      btn('模板', () => openTool('templates', 0)), btn('浏览器', () => openTool('browser', 0))), wb.shops),
    section('团队', btn('团队状态', () => call('team.status')), btn('账号信息', () => call('profile.get')),
      btn('登录', () => call('team.login')), btn('账号', () => call('account.open', { page: 'Account' })),
      btn('团队', () => call('account.open', { page: 'Team' })), btn('会员', () => call('account.open', { page: 'Membership' }))),
    h('section', { id: 'settings' }, h('h2', { textContent: '设置' }),
      row('店铺浏览器：', wb.browser, ' ', btn('选择浏览器', async () => {
        const r = await call('file.pickBrowser');
        if (!r.canceled) await save('browser', r.path);
      })),
      row(field('代理', wb.proxy), field('超时（秒）', wb.timeout), btn('保存连接', () =>
        save('connection', { proxyUrl: wb.proxy.value.trim(), timeoutSeconds: parseInt(wb.timeout.value, 10) })),
        btn('检测连接', () => call('connection.check'))),
      row('常用工具：', FAVORITE_TOOLS.map((t, i) => field(TOOLS[t], wb.favorites[i]))),
      h('h3', { textContent: '通知' }), wb.notes,
      row(btn('全部已读', () => call('notifications.read').then(setState)), btn('关于', () => call('app.getInfo')))));
  run(load);
}

function onPush(m) {
  if (!isWorkbench) return;
  if (m.type === 'shop.connections') {
    online = new Set(m.shopIds || []);
    if (state) renderShops();
  } else if (m.type === 'template.open') {
    show('模板识别请求', `店铺 ${m.storeId}，SPU ${m.spu}`);
    openTool('templates', 0, { type: 'template.open', storeId: m.storeId, spu: m.spu });
  } else if (m.type === 'settings.open') {
    document.getElementById('settings').scrollIntoView();
  }
}

// ---- Tool windows ----
function toolWindow() {
  const name = TOOLS[tool] || tool;
  document.title = `${name} · 源创POD`;
  const parts = [h('h1', { textContent: shop ? `${name} · 店铺 ${shop}` : name }), windowBar()];
  const fromOpener = (type, fn) => window.addEventListener('message', e => {
    if (e.origin === location.origin && e.source === window.opener && e.data && e.data.type === type) fn(e.data);
  });
  fromOpener('window.activate', () => run(() => call('window.activate')));

  const message = text({ size: 40 });
  const detail = text({ type: 'checkbox' });
  const count = text({ type: 'number', min: 0, value: 0 });
  parts.push(section('队列',
    row(field('日志', message), field('详细', detail), btn('写入日志', () => call('queue.log', { message: message.value, detail: detail.checked }))),
    row(field('进行中的上传队列', count), btn('报告', () => call('queue.activity', { count: parseInt(count.value, 10) || 0 })))));

  const content = area();
  const fileName = text({ placeholder: '文件名（可选）' });
  const json = TEMPLATE_TOOLS.includes(tool);

  if (TASK_TOOLS.includes(tool)) {
    const step = text({ placeholder: '步骤' });
    const body = area('{}');
    const img = h('img');
    const info = h('span');
    parts.push(section('任务', row(field('步骤', step)), body,
      btn('提交任务', () => call('task.submit', { shop, step: step.value.trim(), body: parse(body) })),
      btn('选择商品图', async () => {
        const r = await call('file.pickProductImage');
        if (!r.canceled) { img.src = r.dataUrl; info.textContent = `${r.fileName} ${r.width}×${r.height}`; }
      }), info, img));
  }
  if (tool === 'pricing' || tool === 'compliance' || tool === 'customs') {
    const body = area('{}');
    parts.push(section('平台请求', body, btn('发送', () => call(`${tool}.platform`, { shop, body: parse(body) }))));
  }
  if (tool === 'customs') {
    let revision = null;
    const data = area();
    const fill = r => { revision = r.revision; data.value = JSON.stringify(r.data, null, 2); };
    parts.push(section('清关模板文件', data,
      btn('读取', () => call('customs.store', { operation: 'load' }).then(fill)),
      btn('保存', () => call('customs.store', { operation: 'save', revision, data: JSON.parse(data.value) }).then(fill))));
  }
  if (tool === 'upload') {
    const receipt = area();
    parts.push(section('上传',
      row(btn('选择场景文件夹', () => call('file.pickSceneFolder')), btn('选择标题文件', () => call('file.pickTitles'))),
      h('h3', { textContent: '回执内容' }), receipt, btn('写入回执', () => call('file.writeReceipt', { content: receipt.value }))));
  }
  if (json) {
    const store = text({ type: 'number', min: 1, value: shop || '', disabled: shop > 0 });
    const spu = text({ placeholder: 'SPU' });
    const recognize = () => call('template.recognize', { shop: Number(store.value), spu: spu.value.trim() })
      .then(r => { content.value = JSON.stringify(r, null, 2); });
    // A shop's browser asks for a template through the workbench.
    fromOpener('template.open', m => { store.value = m.storeId; spu.value = m.spu; run(recognize); });
    parts.push(section('模板识别', row(field('店铺', store), field('SPU', spu), btn('识别', recognize))));
  }
  if (tool === 'browser') {
    parts.push(section('店铺浏览器', btn('选择浏览器', async () => {
      const r = await call('file.pickBrowser');
      if (r.canceled) return;
      const s = await call('shell.load');
      await call('shell.save', { revision: s.revision, section: 'browser', data: r.path });
    })));
  }
  parts.push(section('保存文本', content, row(fileName, btn('保存文件', () => {
    const payload = { content: content.value };
    if (fileName.value.trim()) payload.fileName = fileName.value.trim();
    if (json) payload.mimeType = 'application/json';
    return call('file.saveText', payload);
  }))));
  app.append(...parts);
  if (window.opener) window.opener.postMessage({ type: 'tool.ready' }, location.origin);
}

// ---- Account windows ----
const FLOWS = {
  account: {
    'profile-update': { name: '' }, 'password-change': { oldPassword: '', password: '', confirmPassword: '' },
    'send-code': { channel: '', destination: '' }, logout: null
  },
  team: {
    create: { name: '', password: '' }, join: { name: '', password: '' }, 'team-directory': { page: 1 },
    'team-select': { teamId: '' }, 'team-password': { teamId: '', revision: 0, password: '' },
    rename: { teamId: '', revision: 0, name: '' }, role: { teamId: '', revision: 0, userId: '', role: '' },
    remove: { teamId: '', revision: 0, userId: '' }, transfer: { teamId: '', revision: 0, userId: '' },
    leave: { teamId: '', revision: 0 }, 'team-messages-read': { messageId: '' }, 'template-context': null,
    'template-list': { kind: '', teamId: '' }, 'template-get': { id: '', kind: '', teamId: '' },
    'template-save': { content: '', kind: '', teamId: '' }
  },
  membership: {
    membership: null, 'payment-create': () => ({ plan: '', requestId: crypto.randomUUID() }), 'payment-status': { orderId: '' }
  }
};

function accountWindow() {
  const title = { account: '账号', team: '团队', membership: '会员' }[accountPage];
  document.title = `${title} · 源创POD`;
  const flows = FLOWS[accountPage];
  const value = area();
  const flow = h('select', { onchange: fill }, Object.keys(flows).map(f => h('option', { value: f, textContent: f })));
  function fill() {
    const v = typeof flows[flow.value] === 'function' ? flows[flow.value]() : flows[flow.value];
    value.value = v ? JSON.stringify(v, null, 2) : '';
  }
  fill();
  app.append(h('h1', { textContent: title }), windowBar(),
    section('状态', btn('账号信息', () => call('profile.get')), btn('团队状态', () => call('team.status'))),
    section('请求', row(field('操作', flow)), value, btn('发送', () => {
      const payload = { flow: flow.value };
      if (value.value.trim()) payload.value = JSON.parse(value.value);
      return call('team.request', payload);
    })));
}

if (tool) toolWindow();
else if (accountPage) accountWindow();
else workbench();
