// The map behind MapWebView: OpenStreetMap tiles in a plain Web Mercator view, the places or photo
// clusters the app posts, and (in "lugares") pan, zoom and the visible region posted back.
// App to page: {type:"theme", oscuro}, {Op:"places", Places}, {Op:"clusters", Clusters}, {Op:"fit", South, West, North, East}.
// Page to app: {type:"ready"}, {type:"log", message}, {type:"error", message}, {type:"region", ...}, {type:"cluster", Id}.
"use strict";
const TILE = 256, MAX_ZOOM = 19;
const query = new URLSearchParams(location.search);
const mode = query.get("modo") || "tarjeta";
const interactive = mode === "lugares";
const map = document.getElementById("mapa");
const tiles = new Map();
let marks = [];
let zoom = 2, cx = 0.5, cy = 0.5; // centre in Mercator units 0..1
let fitted = null, moved = false, regionTimer = 0;

const X = lon => (lon + 180) / 360;
const Y = lat => { const s = Math.sin(Math.max(-85.0511, Math.min(85.0511, lat)) * Math.PI / 180); return 0.5 - Math.log((1 + s) / (1 - s)) / (4 * Math.PI); };
const Lon = x => x * 360 - 180;
const Lat = y => Math.atan(Math.sinh(Math.PI * (1 - 2 * y))) * 180 / Math.PI;
const post = message => window.chrome?.webview?.postMessage(message);
const world = () => TILE * Math.pow(2, zoom);

document.body.classList.add(mode);
document.body.classList.toggle("oscuro", query.get("tema") === "oscuro");
if (interactive) map.classList.add("mover");

function fit(s, w, n, e) {
  fitted = [s, w, n, e];
  const width = map.clientWidth || TILE, height = map.clientHeight || TILE;
  const dx = Math.max(X(e) - X(w), 1e-9), dy = Math.max(Y(s) - Y(n), 1e-9);
  cx = (X(w) + X(e)) / 2; cy = (Y(n) + Y(s)) / 2;
  zoom = Math.max(0, Math.min(MAX_ZOOM, Math.log2(Math.min(width / (dx * TILE), height / (dy * TILE)))));
  draw();
}

function toScreen(lat, lon) {
  const size = world();
  let dx = (X(lon) - cx) * size;
  if (dx > size / 2) dx -= size; else if (dx < -size / 2) dx += size;
  return [map.clientWidth / 2 + dx, map.clientHeight / 2 + (Y(lat) - cy) * size];
}

// Clusters the app sets (region = false) are only placed: the region goes back after a move, zoom, resize or fit.
function draw(region = true) {
  const z = Math.min(MAX_ZOOM, Math.floor(zoom)), count = Math.pow(2, z);
  const size = TILE * Math.pow(2, zoom - z), full = world();
  const left = cx * full - map.clientWidth / 2, top = cy * full - map.clientHeight / 2;
  const used = new Set();
  for (let ty = Math.max(0, Math.floor(top / size)); ty <= Math.min(count - 1, Math.floor((top + map.clientHeight) / size)); ty++)
    for (let tx = Math.floor(left / size); tx <= Math.floor((left + map.clientWidth) / size); tx++) {
      const key = `${z}/${((tx % count) + count) % count}/${ty}`;
      let img = tiles.get(key);
      if (!img) {
        img = new Image();
        img.className = "tesela";
        img.src = `https://tile.openstreetmap.org/${key}.png`;
        tiles.set(key, img);
        map.appendChild(img);
      }
      Object.assign(img.style, { left: `${tx * size - left}px`, top: `${ty * size - top}px`, width: `${size + 0.5}px`, height: `${size + 0.5}px` });
      used.add(key);
    }
  for (const [key, img] of tiles) if (!used.has(key)) { img.remove(); tiles.delete(key); }
  for (const mark of marks) {
    const [x, y] = toScreen(mark.lat, mark.lon);
    mark.el.style.left = `${x}px`; mark.el.style.top = `${y}px`;
  }
  if (interactive && region) { clearTimeout(regionTimer); regionTimer = setTimeout(postRegion, 150); }
}

function postRegion() {
  const full = world(), halfW = map.clientWidth / 2 / full, halfH = map.clientHeight / 2 / full;
  const north = Lat(cy - halfH), south = Lat(cy + halfH);
  post({ type: "region", Latitude: (north + south) / 2, Longitude: Lon(cx), SpanLat: north - south,
         SpanLon: Math.min(360, halfW * 2 * 360), Columns: Math.max(1, map.clientWidth / 80) });
}

function setMarks(list, make) {
  for (const mark of marks) mark.el.remove();
  marks = list.map(item => ({ lat: item.Latitude, lon: item.Longitude, el: map.appendChild(make(item)) }));
  draw(false);
}

function place(p) {
  const el = document.createElement("div");
  el.className = "lugar";
  el.textContent = p.Count > 1 ? p.Count : "";
  return el;
}

function cluster(c) {
  const el = document.createElement("div");
  el.className = "grupo";
  el.style.backgroundImage = `url("${c.Thumb}")`;
  if (c.Count > 1) el.appendChild(document.createElement("span")).textContent = c.Count;
  el.addEventListener("click", () => post({ type: "cluster", Id: c.Id }));
  return el;
}

function zoomAt(delta, px, py) {
  const full = world(), dx = (px - map.clientWidth / 2) / full, dy = (py - map.clientHeight / 2) / full;
  const next = Math.max(1, Math.min(MAX_ZOOM, zoom + delta)), scale = Math.pow(2, zoom - next);
  cx = cx + dx - dx * scale; cy = Math.max(0, Math.min(1, cy + dy - dy * scale)); zoom = next; moved = true;
  draw();
}

if (interactive) {
  let drag = null;
  // A press on a cluster is not captured, so its click reaches the cluster (and PlacesView), not the map.
  map.addEventListener("pointerdown", e => { if (e.target.closest(".grupo")) return; drag = [e.clientX, e.clientY]; map.setPointerCapture(e.pointerId); });
  map.addEventListener("pointermove", e => {
    if (!drag) return;
    const full = world();
    cx = (cx - (e.clientX - drag[0]) / full + 1) % 1;
    cy = Math.max(0, Math.min(1, cy - (e.clientY - drag[1]) / full));
    drag = [e.clientX, e.clientY]; moved = true;
    draw();
  });
  map.addEventListener("pointerup", () => { drag = null; });
  map.addEventListener("wheel", e => { e.preventDefault(); zoomAt(e.deltaY < 0 ? 0.5 : -0.5, e.offsetX, e.offsetY); }, { passive: false });
  map.addEventListener("dblclick", e => zoomAt(1, e.offsetX, e.offsetY));
}

window.addEventListener("resize", () => { if (fitted && !moved) fit(...fitted); else draw(); });
window.addEventListener("error", e => post({ type: "log", message: String(e.message) }));
window.chrome?.webview?.addEventListener("message", e => {
  const m = e.data || {};
  switch (m.type || m.Op) {
    case "theme": document.body.classList.toggle("oscuro", !!m.oscuro); break;
    case "places": setMarks(m.Places || [], place); break;
    case "clusters": setMarks(m.Clusters || [], cluster); break;
    case "fit": moved = false; fit(m.South, m.West, m.North, m.East); break;
  }
});

const bound = name => Number(query.get(name));
if (["s", "w", "n", "e"].every(name => Number.isFinite(bound(name)) && query.has(name))) fit(bound("s"), bound("w"), bound("n"), bound("e"));
else fit(-60, -170, 75, 170);
post({ type: "ready" });
