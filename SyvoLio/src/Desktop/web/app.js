/*
 * The web interface's behaviour. The window posts {type:"state", artworkBase, startWithWindows,
 * route, state} after every change, and {type:"error"|"notice", message}; render() rebuilds the
 * page from the latest state. Every action goes back as a plain message: {call:"name", ...members}
 * for the client, {command:"minimize"|"maximize"|"close"|"backdrop:open"|"backdrop:closed"} for the
 * window. While a text field or a list has focus, rendering waits so typing and choosing are not
 * interrupted.
 */
'use strict';
const host = window.chrome && window.chrome.webview;
const send = message => host && host.postMessage(message);
const call = (name, members) => send(Object.assign({ call: name }, members));
const regions = ['Europe', 'North America', 'South America', 'Middle East', 'Africa', 'Asia', 'Oceania'];
const colors = ['#7cc4ff', '#5fd38d', '#f0b429', '#c58cff', '#ff8a8f', '#4fd1c5', '#f78fb3'];
let model = null, tab = 'library', pending = false, backdrop = false;
const form = { email: '', password: '', remember: true };

/** Builds an element; text children are always text, never markup. Props are set after the children, so a select keeps its value. */
function h(tag, props, ...children) {
  const el = document.createElement(tag);
  for (const child of children.flat(Infinity)) if (child != null && child !== false) el.append(child instanceof Node ? child : String(child));
  for (const [key, value] of Object.entries(props || {})) {
    if (value == null || value === false) continue;
    if (key.startsWith('on')) el.addEventListener(key.slice(2), value);
    else if (key === 'class') el.className = value;
    else if (key in el) el[key] = value;
    else el.setAttribute(key, value);
  }
  return el;
}
const button = (text, action, props) => h('button', Object.assign({ class: 'btn', type: 'button', onclick: action }, props), text);
const select = (value, options, change, props) => h('select', Object.assign({ value, onchange: e => { change(e.target.value); e.target.blur(); } }, props),
  options.map(([v, text, disabled]) => h('option', { value: v, disabled }, text)));
const check = (checked, change, text, props) => h('label', null,
  h('input', Object.assign({ type: 'checkbox', checked, onchange: e => change(e.target.checked) }, props)), text);

const rate = v => !v ? '0 B/s' : v < 1024 ? `${v.toFixed(0)} B/s` : v < 1048576 ? `${(v / 1024).toFixed(1)} KB/s` : `${(v / 1048576).toFixed(1)} MB/s`;
const bytes = v => !v ? '0 B' : v < 1048576 ? `${(v / 1024).toFixed(1)} KB` : v < 1073741824 ? `${(v / 1048576).toFixed(1)} MB` : `${(v / 1073741824).toFixed(2)} GB`;
const ms = v => typeof v === 'number' ? `${Math.round(v)} ms` : '—';
const when = v => v ? new Date(v).toLocaleString() : '';
/** Artwork lives on the host the window names; only the file name of the catalog's image path is used. */
const artwork = game => typeof game.image === 'string' && /^\/assets\/artwork\/[a-f0-9]{64}\.(png|jpg|webp)(\?|$)/.test(game.image)
  ? model.artworkBase + game.image.split('?')[0].split('/').pop() : null;

/** A line chart as SVG markup built from numbers only; each series is [color, [[x, y], …]] scaled into 0…1. */
function chart(className, series) {
  const box = document.createElement('div');
  box.innerHTML = `<svg class="${className}" viewBox="0 0 1000 100" preserveAspectRatio="none">` + series.map(([color, points]) =>
    `<polyline stroke="${color}" points="${points.map(([x, y]) => `${(x * 1000).toFixed(1)},${(100 - y * 96 - 2).toFixed(1)}`).join(' ')}"/>`).join('') + '</svg>';
  return box.firstChild;
}

function toast(message, kind) {
  const el = h('div', { class: 'toast ' + kind }, h('span', null, message), h('button', { onclick: () => el.remove(), title: 'Dismiss' }, '✕'));
  document.getElementById('toasts').append(el);
  setTimeout(() => el.remove(), kind === 'error' ? 12000 : 4000);
}

function banners(s) {
  const list = [];
  const banner = (kind, text, ...actions) => list.push(h('div', { class: 'banner ' + kind }, h('span', null, text), actions));
  if (s.banReason) banner('error', 'Your account is suspended. ' + s.banReason);
  if (s.signInNotice) banner('warn', s.signInNotice, !s.signedIn && button('Retry saved sign-in', () => call('restoreSession')));
  if (s.physicalNotice) banner('warn', s.physicalNotice);
  if (s.connection.notice) banner('warn', s.connection.notice);
  const u = s.update;
  if (u.version) banner(u.required ? 'error' : '', `SyvoLio ${u.version} is available${u.required ? ' and required' : ''}.`,
    u.installing ? h('span', { class: 'muted' }, 'Installing…') : button('Install update', () => call('installUpdate'), { class: 'btn primary', disabled: !u.canInstall, title: u.blockedReason || '' }));
  else if (u.required) banner('error', 'An update is required. ' + (u.blockedReason || ''), button('Check for updates', () => call('checkUpdates')));
  if (s.clock.warning && !s.clock.popup) banner('warn', s.clock.title, button('Check clock', () => call('refreshClock')));
  const active = s.warnings.filter(w => !w.ended);
  if (active.length && tab !== 'monitor') banner('warn', `Connection warning: ${active[0].summary}`, button('Open monitor', () => { tab = 'monitor'; render(); }));
  return list;
}

function signIn(s) {
  const submit = e => { e.preventDefault(); call('login', { email: form.email, password: form.password, remember: form.remember }); };
  return h('form', { class: 'card signin', onsubmit: submit },
    h('h2', null, 'Sign in to SyvoLio'),
    h('input', { type: 'email', placeholder: 'Email', autocomplete: 'username', value: form.email, oninput: e => { form.email = e.target.value; } }),
    h('input', { type: 'password', placeholder: 'Password', autocomplete: 'current-password', value: form.password, oninput: e => { form.password = e.target.value; } }),
    check(form.remember, v => { form.remember = v; }, 'Keep me signed in on this PC'),
    h('button', { class: 'btn primary', type: 'submit', disabled: s.connection.working }, s.connection.working ? 'Signing in…' : 'Sign in'));
}

function library(s) {
  const favorites = s.preferences.favorites || [];
  const added = new Set(s.preferences.connectionApps.map(a => a.gameId));
  const games = [...s.games].sort((a, b) => favorites.includes(b.id) - favorites.includes(a.id) || a.name.localeCompare(b.name));
  return [
    h('div', { class: 'row head' }, h('h2', null, 'Library'),
      button(s.libraryRefreshing ? 'Refreshing…' : 'Refresh', () => call('refresh'), { disabled: s.libraryRefreshing })),
    games.length ? h('div', { class: 'games' }, games.map(game => {
      const favorite = favorites.includes(game.id), image = artwork(game), available = game.enabled !== false;
      return h('div', { class: 'game' },
        image ? h('img', { class: 'art', src: image, alt: '' }) : h('div', { class: 'art' }, game.name.slice(0, 1)),
        h('div', { class: 'body' }, h('span', { class: 'name' }, game.name),
          h('button', { class: 'star' + (favorite ? ' on' : ''), title: favorite ? 'Remove from favourites' : 'Add to favourites',
            onclick: () => call('favorite', { gameId: game.id, favorite: !favorite }) }, favorite ? '★' : '☆'),
          added.has(game.id) ? button('Added', () => { tab = 'apps'; render(); }, { title: 'Open My apps' })
            : button(available ? 'Add' : 'Unavailable', () => call('addApp', { gameId: game.id }),
              { class: 'btn primary', disabled: !available, title: 'Add to My apps and turn it on' })));
    })) : h('p', { class: 'muted' }, 'No games yet. Refresh to load your library.')
  ];
}

function locations(s, app) {
  const game = s.games.find(g => g.id === app.id);
  const ids = game && Array.isArray(game.server_ids) ? game.server_ids : null;
  // Ranked by measured latency, fastest first (latencyOrder); a location it leaves out goes last.
  const rank = id => (i => i < 0 ? Infinity : i)(s.latencyOrder.indexOf(id));
  const servers = s.servers.filter(server => !ids || ids.includes(server.id)).sort((a, b) => rank(a.id) - rank(b.id));
  const chosen = (s.preferences.locations || {})[app.id] || 'auto';
  return select(chosen, [['auto', 'Auto (fastest)'], ...servers.map(server => [server.id,
    `${server.name} · ${ms(server.latency)}${server.full ? ' · full' : ''}${server.available ? '' : ' · unavailable'}`, !server.available && server.id !== chosen])],
  v => call('chooseLocation', { gameId: app.id, location: v }), { disabled: !game, title: 'Location' });
}

function apps(s) {
  const c = s.connection, list = s.connections;
  return [
    h('div', { class: 'row head' }, h('h2', null, `My apps (${list.length}/${s.maxApps})`),
      button('Measure locations', () => call('measureLocations'), { disabled: c.working }),
      button('Disconnect all', () => call('disconnectAll'), { class: 'btn danger', disabled: !list.some(a => a.enabled) && !c.connected })),
    h('div', { class: 'card' },
      h('div', { class: 'row' }, h('span', { class: 'badge' + (c.connected ? ' on' : '') }, c.state), h('span', { class: 'grow' }, c.locationText || c.detail || ''),
        c.working && h('span', { class: 'muted' }, 'Working…')),
      h('div', { class: 'stats' }, h('span', null, `↑ ${rate(c.uploadSpeed)}`), h('span', null, `↓ ${rate(c.downloadSpeed)}`),
        h('span', null, `Sent ${bytes(c.uploadBytes)}`), h('span', null, `Received ${bytes(c.downloadBytes)}`)),
      c.connected && h('p', { class: 'muted', title: c.health ? `${c.health.check.tcpDetail} ${c.health.check.routeDetail}` : '' }, [
        c.startedAt && `Connected since ${when(c.startedAt)}`, c.expires && `lease until ${when(c.expires * 1000)}`,
        c.health && `health check ${c.health.check.success ? 'passed' : `failed ${c.health.consecutiveFailures}× (TCP ${c.health.check.tcpSuccess ? 'ok' : 'failed'}, route ${c.health.check.routeSuccess ? 'ok' : 'failed'})${c.health.lastSuccessAt ? `, last passed ${when(c.health.lastSuccessAt)}` : ''}`}`
      ].filter(Boolean).join(' · '))),
    list.length ? list.map(app => h('div', { class: 'card' },
      h('div', { class: 'row' },
        h('input', { type: 'checkbox', class: 'switch', checked: app.enabled, title: app.enabled ? 'Turn off' : 'Turn on',
          onchange: e => call('setAppEnabled', { gameId: app.id, enabled: e.target.checked }) }),
        h('h3', { class: 'grow' }, app.name, app.location && h('span', { class: 'muted' }, ` · ${app.location.name}`)),
        h('span', { class: 'badge' + (app.active ? ' on' : app.reason ? ' bad' : '') }, !app.enabled ? 'off' : app.active ? 'routed' : app.state),
        locations(s, app),
        button('Remove', () => call('removeApp', { gameId: app.id }), { class: 'btn danger' })),
      app.reason && h('p', { class: 'error-text' }, app.reason),
      app.traffic && h('p', { class: 'warn-text' }, app.traffic),
      app.reconnectable && h('p', { class: 'muted' }, 'Reconnecting…'),
      app.silentFailure && h('p', { class: 'warn-text' }, 'No traffic is reaching the server. Run a check in Troubleshoot.'),
      app.enabled && h('div', { class: 'stats' }, h('span', null, `↑ ${rate(app.uploadRate)}`), h('span', null, `↓ ${rate(app.downloadRate)}`),
        h('span', null, `Sent ${bytes(app.uploadBytes)} · Received ${bytes(app.downloadBytes)}`),
        h('span', null, `${app.latency.status}${app.latency.tunnel != null ? ` · via SyvoLio ${ms(app.latency.tunnel)}` : ''}${app.latency.direct != null ? ` · direct ${ms(app.latency.direct)}` : ''}`)),
      app.history.length > 1 && (() => {
        const top = Math.max(...app.history.map(p => p.rate), 1), start = app.history[0].time, span = Math.max(app.history[app.history.length - 1].time - start, 1);
        return chart('spark', [['#7cc4ff', app.history.map(p => [(p.time - start) / span, p.rate / top])]]);
      })()))
      : h('p', { class: 'muted' }, 'Add a game from the Library to route it through SyvoLio.')
  ];
}

function monitor(s) {
  const p = s.preferences, hidden = p.hiddenProbeTargets || [];
  const save = changes => call('monitor', Object.assign({ method: p.method, minutes: p.minutes, hidden }, changes));
  const now = Math.max(Date.now(), ...s.appLatencySamples.map(x => x.time)), from = now - p.minutes * 60000;
  const lines = s.latencySamples.map((line, i) => Object.assign({ color: colors[i % colors.length],
    samples: s.appLatencySamples.filter(x => x.target === line.id && x.time >= from) }, line));
  const shown = lines.filter(line => !hidden.includes(line.id));
  const top = Math.max(50, ...shown.flatMap(line => line.samples.filter(x => x.success).map(x => x.latency)));
  return [
    h('div', { class: 'row head' }, h('h2', null, 'Latency monitor'),
      select(p.method, [['icmp', 'ICMP (ping)'], ['tcp', 'TCP'], ['https', 'HTTPS']], v => save({ method: v }), { title: 'Method' }),
      select(String(p.minutes), [['1', 'Last minute'], ['3', 'Last 3 minutes'], ['5', 'Last 5 minutes'], ['15', 'Last 15 minutes']], v => save({ minutes: Number(v) }), { title: 'Time span' })),
    lines.length ? h('div', { class: 'card' },
      chart('chart', shown.map(line => [line.color, line.samples.filter(x => x.success).map(x => [(x.time - from) / (now - from), x.latency / top])])),
      h('p', { class: 'muted' }, `Top of the chart: ${ms(top)}`),
      h('div', { class: 'row' }, lines.map(line => {
        const last = line.samples.filter(x => x.success).pop(), lost = line.samples.filter(x => !x.success).length;
        return check(!hidden.includes(line.id), v => save({ hidden: v ? hidden.filter(id => id !== line.id) : [...hidden, line.id] }),
          [h('span', { class: 'swatch', style: `background:${line.color}` }), ` ${line.label} · ${last ? ms(last.latency) : '—'}${lost ? ` · ${lost} lost` : ''}`]);
      })))
      : h('p', { class: 'muted' }, 'Turn on an app to watch the latency to your router, the reference site and SyvoLio.'),
    h('h3', null, 'Connection warnings'),
    s.warnings.length ? s.warnings.map(w => h('div', { class: 'card' }, h('p', { class: w.ended ? 'muted' : 'warn-text' }, w.summary)))
      : h('p', { class: 'muted' }, 'No recurring pattern found.')
  ];
}

function troubleshoot(s) {
  const t = s.troubleshoot, report = t.report, icons = { pass: '✓', fail: '✕', warning: '!', running: '…', skipped: '–' };
  return [
    h('div', { class: 'row head' }, h('h2', null, 'Troubleshoot'), t.running && h('span', { class: 'muted' }, t.stage),
      button(t.running ? 'Checking…' : 'Run check', () => call('troubleshoot'), { class: 'btn primary', disabled: t.running })),
    report && h('div', { class: 'card' },
      h('h3', { class: { error: 'fail', warning: 'warning' }[report.verdict.primary.severity] || 'pass' }, report.verdict.primary.title),
      h('p', null, report.verdict.primary.explanation), report.verdict.primary.action && h('p', null, h('b', null, report.verdict.primary.action)),
      report.result && h('div', { class: 'row chain' }, report.result.chain.map(step => h('span', { class: 'badge ' + step.state, title: step.detail }, step.label))),
      report.verdict.secondary.map(f => h('p', { class: 'muted' }, `${f.title}: ${f.explanation}`)),
      h('div', { class: 'row' }, button('Copy report', () => call('copyReport')),
        button(t.reportSending ? 'Sending…' : 'Send report', () => call('sendReport'), { disabled: t.reportSending || !s.signedIn }),
        h('span', { class: 'muted' }, t.reportStatus))),
    t.checks.length ? h('div', { class: 'card' }, h('ul', { class: 'checks' }, t.checks.map(c => h('li', null,
      h('span', { class: 'icon ' + c.state }, icons[c.state] || '·'), h('span', null, c.title), h('span', { class: 'detail' }, c.detail)))))
      : !t.running && h('p', { class: 'muted' }, 'Checks your internet, the SyvoLio server, your PC clock and the tunnel, and explains what it finds.')
  ];
}

function route(s) {
  // The client fills settings never saved with its defaults when it loads them.
  const r = model.route, p = s.preferences, chosen = p.routeRegions;
  const current = { regions: chosen, accuracy: p.routeAccuracy, protocol: p.routeProtocol };
  const save = changes => call('routeSettings', Object.assign({}, current, changes));
  const result = r.result, best = result && result.cities.find(c => c.latency != null);
  return [
    h('div', { class: 'row head' }, h('h2', null, 'Route optimizer'),
      r.running ? button('Cancel', () => call('routeCancel'), { class: 'btn danger' }) : button('Run test', () => call('routeRun', current), { class: 'btn primary' })),
    h('div', { class: 'card' },
      h('div', { class: 'row' }, regions.map(region => check(chosen.includes(region),
        v => save({ regions: v ? [...chosen, region] : chosen.filter(x => x !== region) }),
        region + (r.counts ? ` (${r.counts[region] || 0})` : ''), { disabled: r.running || chosen.length === 1 && chosen.includes(region) }))),
      h('div', { class: 'row', style: 'margin-top:10px' },
        select(current.accuracy, [['low', 'Low accuracy (fast)'], ['medium', 'Medium accuracy'], ['high', 'High accuracy']], v => save({ accuracy: v }), { disabled: r.running, title: 'Accuracy' }),
        select(current.protocol, [['auto', 'Automatic (ICMP → TCP)'], ['icmp', 'ICMP'], ['tcp', 'TCP']], v => save({ protocol: v }), { disabled: r.running, title: 'Protocol' })),
      r.progress && [h('div', { class: 'progress' }, h('div', { style: `width:${(100 * r.progress.completed / Math.max(r.progress.total, 1)).toFixed(1)}%` })),
        h('p', { class: 'muted' }, `Round ${r.progress.round} of ${r.progress.rounds} · ${r.progress.current}`)],
      r.running && !r.progress && h('p', { class: 'muted' }, 'Loading locations…')),
    result && h('div', { class: 'card' },
      h('div', { class: 'row head' }, h('h3', { class: 'grow' }, best ? `Best location for you: ${best.city}, ${best.country} · ${best.provider} — ${ms(best.latency)}${best.loss > 20 ? ' · Unstable' : ''}` : 'No locations answered'),
        button('Copy result', () => call('routeCopy'))),
      h('table', null, h('tr', null, ['#', 'Location', 'Provider', 'Region', 'Method', 'Latency', 'Jitter', 'Loss', 'Status'].map(t => h('th', null, t))),
        result.cities.map((c, i) => h('tr', null, [i + 1, `${c.city}, ${c.country}`, c.syvoLioServer ? 'SyvoLio server' : c.provider, c.region, c.method,
          ms(c.latency), c.jitter != null ? `±${ms(c.jitter)}` : '—', `${Math.round(c.loss)}%`, c.status].map(v => h('td', null, v))))),
      h('p', { class: 'muted' }, `Tested ${when(result.date)}`))
  ];
}

function settings(s) {
  const u = s.update;
  return [
    h('h2', null, 'Settings'),
    h('div', { class: 'card' }, check(model.startWithWindows, v => call('startup', { enabled: v }), 'Start SyvoLio with Windows (in the tray)')),
    h('div', { class: 'card' }, h('h3', null, 'Updates'),
      h('p', null, `SyvoLio ${s.appVersion}`, u.checkMessage && ` · ${u.checkMessage}`, u.lastCheck && h('span', { class: 'muted' }, ` · last checked ${when(u.lastCheck)}`)),
      u.version && [h('p', null, h('b', null, `Version ${u.version}${u.required ? ' (required)' : ''}`)), u.notes && h('p', { class: 'notes' }, u.notes)],
      u.progress && [h('div', { class: 'progress' }, h('div', { style: `width:${u.progress.total ? (100 * u.progress.downloaded / u.progress.total).toFixed(1) : 0}%` })),
        h('p', { class: 'muted' }, u.progress.verifying ? 'Verifying…' : `${bytes(u.progress.downloaded)} of ${bytes(u.progress.total)} · ${rate(u.progress.bytesPerSecond)}`)],
      (u.version || u.required) && u.blockedReason && h('p', { class: u.error ? 'error-text' : 'muted' }, u.blockedReason),
      h('div', { class: 'row' }, button(u.checking ? 'Checking…' : 'Check for updates', () => call('checkUpdates'), { disabled: u.checking }),
        u.version && button('Install update', () => call('installUpdate'), { class: 'btn primary', disabled: !u.canInstall }))),
    s.signedIn && h('div', { class: 'card' }, h('h3', null, 'Account'), h('p', null, s.displayName ? `${s.displayName} · ${s.email}` : s.email),
      button('Sign out', () => call('logout')))
  ];
}

function clockPopup(s) {
  const c = s.clock;
  return h('div', { class: 'card' }, h('h3', null, c.title || 'Your PC clock is off'),
    h('p', null, 'SyvoLio can’t connect while your PC clock is out of sync. Turn on “Set time automatically” in Windows Settings › Time & language, then check again.'),
    h('div', { class: 'row' }, button('Check again', () => call('checkClockAgain'), { class: 'btn primary' }), button('Cancel', () => call('cancelClockAction'))));
}

const views = { signin: ['Sign in', signIn], library: ['Library', library], apps: ['My apps', apps], monitor: ['Monitor', monitor],
  troubleshoot: ['Troubleshoot', troubleshoot], route: ['Route optimizer', route], settings: ['Settings', settings] };

function show(name) {
  tab = name;
  if (name === 'route') call('routeCounts');
  render();
}

function render() {
  if (!model) return;
  const focus = document.activeElement;
  if (focus && (focus.tagName === 'SELECT' || focus.tagName === 'INPUT' && /^(text|email|password)$/.test(focus.type))) { pending = true; return; }
  pending = false;
  const s = model.state, names = s.signedIn ? ['library', 'apps', 'monitor', 'troubleshoot', 'route', 'settings'] : ['signin', 'troubleshoot', 'route', 'settings'];
  if (!names.includes(tab)) tab = names[0];
  if (s.signedIn) form.password = '';
  const status = document.getElementById('status');
  status.textContent = s.connection.connected ? `Connected${s.connection.game ? ' · ' + s.connection.game : ''}` : s.signedIn ? 'Not connected' : '';
  status.className = s.connection.connected ? 'on' : '';
  document.getElementById('tabs').replaceChildren(...names.map(name => h('button', { class: tab === name ? 'on' : '', onclick: () => show(name) }, views[name][0])),
    h('div', { class: 'who' }, s.signedIn ? s.displayName || s.email : ''));
  document.getElementById('banners').replaceChildren(...banners(s));
  const content = document.getElementById('content'), top = content.scrollTop;
  document.getElementById('view').replaceChildren(...[views[tab][1](s)].flat(Infinity).filter(x => x));
  content.scrollTop = top;
  const popup = s.clock.popup;
  document.getElementById('modal').replaceChildren(...(popup ? [clockPopup(s)] : []));
  if (popup !== backdrop) { backdrop = popup; send({ command: popup ? 'backdrop:open' : 'backdrop:closed' }); }
}

document.addEventListener('focusout', () => setTimeout(() => { if (pending) render(); }));
document.querySelectorAll('.caption button').forEach(b => b.addEventListener('click', () => send({ command: b.dataset.command })));
const titlebar = document.getElementById('titlebar');
titlebar.addEventListener('mousedown', e => { if (e.button === 0 && e.detail === 1 && !e.target.closest('.caption')) call('drag'); });
titlebar.addEventListener('dblclick', e => { if (!e.target.closest('.caption')) send({ command: 'maximize' }); });
if (host) host.addEventListener('message', e => {
  const m = e.data;
  if (m.type === 'state') { model = m; render(); } else toast(m.message, m.type === 'error' ? 'error' : 'info');
});
call('ready');
