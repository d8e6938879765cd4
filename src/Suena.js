// The page's only script: every call goes to the host (ClientWindow.Command) as a web message and
// comes back with the same request number; the host's own events arrive with a type.
"use strict";
const $ = id => document.getElementById(id), host = window.chrome.webview, pending = {}, modes = ["Normal", "Repetir todo", "Repetir una", "Aleatorio", "DJ"];
let next = 1, who = "", expires = 0, update = false, tracks = [], queue = { ids: [], index: -1, position: 0, mode: 0, volume: 80, muted: false }, favorites = [], downloads = [], fresh = [], progress = {}, saved = 0;
function send(action, payload) { const request = String(next++); host.postMessage({ request, action, payload }); return new Promise((ok, fail) => pending[request] = { ok, fail }); }
function show(text) { $("mensaje").textContent = text || ""; }
function date(ms) { return new Date(ms).toLocaleDateString("es"); }
function plan(canPlay, expires) { return canPlay ? "Plan de Música activo hasta " + date(expires) : "Sin plan de Música activo"; }
function account(state) {
  const signed = !!state.remembered; $("entrada").hidden = signed; $("musica").hidden = !signed; $("salir").hidden = !signed; $("distribuidor").hidden = !signed;
  who = state.name || ""; expires = state.expires || 0; $("cuenta").textContent = signed ? who + " · " + plan(state.canPlay, expires) : "";
  downloads = state.downloads || []; if (state.player && state.player.ids) queue = state.player; $("modo").textContent = "Modo: " + modes[queue.mode];
  if (signed) catalog();
}
async function catalog() {
  const result = await send("catalog"); tracks = result.items; fresh = result.newTracks || [];
  $("origen").textContent = result.online ? "" : "(sin conexión)";
  try { favorites = (await send("api", { route: "musica/favoritos", method: "GET" })).ids || []; } catch (e) { show(e.message); }
  render();
}
function button(text, action) { const b = document.createElement("button"); b.textContent = text; b.onclick = () => action().catch(e => show(e.message)); return b; }
function render() {
  $("catalogo").replaceChildren(...tracks.map(t => {
    const li = document.createElement("li"), name = document.createElement("span"), favorite = favorites.includes(t.id), local = downloads.includes(t.id);
    name.textContent = t.title + (t.artist ? " · " + t.artist : "") + (progress[t.id] != null ? " · " + progress[t.id] + " %" : "");
    if (fresh.includes(t.id)) { const n = document.createElement("b"); n.className = "nuevo"; n.textContent = "NUEVO"; li.append(n); }
    li.append(name, button("Reproducir", () => play(tracks.map(x => x.id), tracks.indexOf(t))),
      button(favorite ? "Quitar de favoritos" : "Favorito", async () => { await send("api", { route: "musica/favoritos", method: "POST", body: { id: t.id, saved: !favorite } }); favorites = favorite ? favorites.filter(x => x != t.id) : favorites.concat(t.id); render(); }),
      local ? button("Quitar descarga", async () => { await send("removeDownload", { id: t.id }); downloads = downloads.filter(x => x != t.id); render(); })
            : button("Descargar", async () => { progress[t.id] = 0; render(); try { await send("download", { id: t.id }); } finally { delete progress[t.id]; render(); } }));
    return li;
  }));
}
async function play(ids, index, position) {
  const id = ids[index]; if (!id) return;
  queue = Object.assign(queue, { ids, index, position: position || 0 });
  const result = await send("play", { id }); const t = tracks.find(x => x.id == id) || {};
  $("audio").src = result.url; $("audio").currentTime = position || 0; $("sonando").textContent = t.title || ""; await $("audio").play(); store();
}
function store() { queue.position = $("audio").currentTime || 0; queue.volume = Math.round($("audio").volume * 100); queue.muted = $("audio").muted; saved = Date.now(); send("playerState", queue).catch(() => {}); }
function step(delta) {
  if (!queue.ids.length) return;
  let i = queue.mode == 3 || queue.mode == 4 ? Math.floor(Math.random() * queue.ids.length) : queue.index + delta;
  if (queue.mode == 2) i = queue.index; else if (i < 0 || i >= queue.ids.length) { if (queue.mode != 1) return; i = (i + queue.ids.length) % queue.ids.length; }
  play(queue.ids, i).catch(e => show(e.message));
}
function toggle() { const a = $("audio"); if (!a.src && queue.ids.length) play(queue.ids, Math.max(0, queue.index), queue.position).catch(e => show(e.message)); else if (a.paused) a.play(); else a.pause(); }
function mode() { queue.mode = (queue.mode + 1) % modes.length; $("modo").textContent = "Modo: " + modes[queue.mode]; store(); }
const controls = { toggle, previous: () => step(-1), next: () => step(1), mode, pause: () => $("audio").pause() };
host.addEventListener("message", event => {
  const m = event.data;
  if (m.request && pending[m.request]) { const p = pending[m.request]; delete pending[m.request]; if (m.ok) p.ok(m.result); else p.fail(new Error(m.message)); return; }
  if (m.type == "control") { if (controls[m.action]) controls[m.action](); }
  else if (m.type == "license") $("cuenta").textContent = who + " · " + plan(m.value, expires);
  else if (m.type == "downloadProgress") { progress[m.id] = m.percent; render(); }
  else if (m.type == "downloaded") { downloads = downloads.concat(m.id); render(); }
  else if (m.type == "revoked") { show(m.message); account({}); }
  else if (m.type == "playbackError") show(m.message);
});
$("login").onsubmit = event => { event.preventDefault(); show(); send("login", { email: $("email").value, password: $("clave").value }).then(account, e => show(e.message)); };
$("salir").onclick = () => send("logout").then(() => { $("audio").removeAttribute("src"); account({}); }, e => show(e.message));
$("distribuidor").onclick = () => send("contactDistributor").catch(e => show(e.message));
$("modo").onclick = mode;
$("actualizar").onclick = () => send("update", { install: update }).then(r => {
  if (r.cancelled) show("Actualización cancelada."); else if (!r.available && !r.ok) show("Tienes la última versión.");
  else if (!update) { update = true; $("actualizar").textContent = "Instalar actualización"; show("Hay una actualización de SuenaPlay."); }
}, e => show(e.message));
$("audio").onended = () => step(1);
$("audio").ontimeupdate = () => { if (Date.now() - saved > 15000) store(); };
$("audio").onpause = store;
send("ready").then(r => { account(r.state); if (r.preview) show("Vista de diseño: las acciones de cuenta no están disponibles."); }, e => show(e.message));
