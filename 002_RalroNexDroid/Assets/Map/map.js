// The map beside the radargram: profiles, markers and the current position on a canvas, over
// the offline tiles Tiles/{z}/{x}/{y}.png (the app serves them from OBNEVANController/Tiles).
// The app calls the functions below with one JSON argument each (Services/MeasurementMap.cs);
// a tap on a marker or a profile goes back through invokeCSharpAction, which the app injects
// once the page has loaded (GxPageViewModel.SelectProfile / SetSelectedMarker).

var MAX_TILE_ZOOM = 22;
var MAX_ZOOM = 24;
var PROFILE_COLOR = "#1565c0";
var SELECTED_COLOR = "#ff6d00";

var canvas = document.getElementById("map");
var ctx = canvas.getContext("2d");

var state = {
    lat: 0,
    lon: 0,
    zoom: 19,
    profiles: {},           // profile id -> [{Latitude, Longitude}]
    markers: [],
    position: null,
    selectedProfile: "",
    selectedMarker: { profileId: "", markerName: "" },
    tilesEnabled: true,
    fitOnResize: false,
    mapboxToken: "",
    tiles: {}
};

// Calls from the app

function setupMap(geo) {
    if (geo) {
        state.lat = geo.Latitude;
        state.lon = geo.Longitude;
    }
    redraw();
}

function setupMapbox(token) {
    state.mapboxToken = token || "";
    state.tiles = {};
    redraw();
}

function drawProfiles(profiles) {
    state.profiles = {};
    (profiles || []).forEach(drawProfile);
    redraw();
}

function drawProfile(profile) {
    if (!profile) return;
    state.profiles[profile.Id] = (profile.Positions || []).filter(validPoint);
    redraw();
}

function addProfilePoint(data) {
    if (!data || !validPoint(data.point)) return;
    (state.profiles[data.id] = state.profiles[data.id] || []).push(data.point);
    redraw();
}

function drawMarkers(markers) {
    state.markers = (markers || []).filter(function (m) { return validPoint(m.Position); });
    redraw();
}

// Accuracy in metres; null marks the position as stale.
function drawCurrentPosition(point) {
    state.position = validPoint(point) ? point : null;
    redraw();
}

function panToPosition(point) {
    if (!validPoint(point)) return;
    state.lat = point.Latitude;
    state.lon = point.Longitude;
    redraw();
}

function setZoomLevel(zoom) {
    state.zoom = clamp(Number(zoom) || state.zoom, 1, MAX_ZOOM);
    redraw();
}

function setSelectedProfile(profileId) {
    state.selectedProfile = profileId || "";
    redraw();
}

// {profileId, markerName}; empty names clear the selection. Marker ids repeat across profiles.
function setSelectedMarker(data) {
    state.selectedMarker = data || { profileId: "", markerName: "" };
    redraw();
}

function setTileLayerEnabled(enabled) {
    state.tilesEnabled = !!enabled;
    redraw();
}

function refreshMap() {
    redraw();
}

// Fits every profile point and marker into the view.
function zoomToProject() {
    var points = allPoints();
    // A hidden map has no size yet; it is fitted when it is shown.
    state.fitOnResize = canvas.clientWidth === 0;
    if (points.length === 0 || state.fitOnResize) return redraw();
    var ps = points.map(function (p) { return project(p.Latitude, p.Longitude, 0); });
    var minX = Math.min.apply(null, ps.map(function (p) { return p.x; }));
    var maxX = Math.max.apply(null, ps.map(function (p) { return p.x; }));
    var minY = Math.min.apply(null, ps.map(function (p) { return p.y; }));
    var maxY = Math.max.apply(null, ps.map(function (p) { return p.y; }));
    var center = unproject((minX + maxX) / 2, (minY + maxY) / 2, 0);
    state.lat = center.lat;
    state.lon = center.lon;
    var w = Math.max(canvas.clientWidth - 60, 1), h = Math.max(canvas.clientHeight - 60, 1);
    var span = Math.max((maxX - minX) / w, (maxY - minY) / h);
    state.zoom = span > 0 ? clamp(Math.log2(1 / span), 1, 21) : 20;
    redraw();
}

// Web Mercator: world pixels at a zoom level

function project(lat, lon, zoom) {
    var size = 256 * Math.pow(2, zoom);
    var s = clamp(Math.sin(lat * Math.PI / 180), -0.9999, 0.9999);
    return {
        x: (lon + 180) / 360 * size,
        y: (0.5 - Math.log((1 + s) / (1 - s)) / (4 * Math.PI)) * size
    };
}

function unproject(x, y, zoom) {
    var size = 256 * Math.pow(2, zoom);
    var n = Math.PI - 2 * Math.PI * y / size;
    return { lat: Math.atan(Math.sinh(n)) * 180 / Math.PI, lon: x / size * 360 - 180 };
}

function toScreen(p) {
    var c = project(state.lat, state.lon, state.zoom);
    var q = project(p.Latitude, p.Longitude, state.zoom);
    return { x: q.x - c.x + canvas.clientWidth / 2, y: q.y - c.y + canvas.clientHeight / 2 };
}

function metresToPixels(metres, lat) {
    return metres * Math.pow(2, state.zoom) / (156543.03392 * Math.cos(lat * Math.PI / 180));
}

// Drawing

var drawPending = false;

function redraw() {
    if (drawPending) return;
    drawPending = true;
    requestAnimationFrame(function () { drawPending = false; draw(); });
}

function draw() {
    var ratio = window.devicePixelRatio || 1;
    var w = canvas.clientWidth, h = canvas.clientHeight;
    if (canvas.width !== Math.round(w * ratio) || canvas.height !== Math.round(h * ratio)) {
        canvas.width = Math.round(w * ratio);
        canvas.height = Math.round(h * ratio);
    }
    ctx.setTransform(ratio, 0, 0, ratio, 0, 0);
    ctx.fillStyle = "#e6e6e6";
    ctx.fillRect(0, 0, w, h);
    if (state.tilesEnabled) drawTiles(w, h);

    Object.keys(state.profiles).forEach(function (id) {
        if (id !== state.selectedProfile) drawLine(state.profiles[id], PROFILE_COLOR, 3);
    });
    if (state.profiles[state.selectedProfile]) drawLine(state.profiles[state.selectedProfile], SELECTED_COLOR, 5);
    state.markers.forEach(drawMarker);
    if (state.position) drawPosition(state.position);
}

function drawTiles(w, h) {
    var z = clamp(Math.round(state.zoom), 0, MAX_TILE_ZOOM);
    var scale = Math.pow(2, state.zoom - z);
    var size = 256 * scale;
    var c = project(state.lat, state.lon, z);
    var left = c.x * scale - w / 2, top = c.y * scale - h / 2;
    var n = Math.pow(2, z);
    for (var x = Math.max(Math.floor(left / size), 0); x <= Math.min(Math.floor((left + w) / size), n - 1); x++) {
        for (var y = Math.max(Math.floor(top / size), 0); y <= Math.min(Math.floor((top + h) / size), n - 1); y++) {
            var img = tile(z, x, y);
            if (img.complete && img.naturalWidth > 0) {
                ctx.drawImage(img, x * size - left, y * size - top, size + 0.5, size + 0.5);
            }
        }
    }
}

// An offline tile; where it is missing and a Mapbox token is set, the online one.
function tile(z, x, y) {
    var key = z + "/" + x + "/" + y;
    var img = state.tiles[key];
    if (img) return img;
    img = state.tiles[key] = new Image();
    img.onload = redraw;
    img.onerror = function () {
        if (state.mapboxToken && img.src.indexOf("Tiles/") >= 0) {
            img.src = "https://api.mapbox.com/styles/v1/mapbox/satellite-streets-v12/tiles/256/" + key + "?access_token=" + state.mapboxToken;
        }
    };
    img.src = "Tiles/" + key + ".png";
    return img;
}

function drawLine(points, color, width) {
    if (points.length === 0) return;
    ctx.strokeStyle = color;
    ctx.lineWidth = width;
    ctx.lineJoin = ctx.lineCap = "round";
    ctx.beginPath();
    points.forEach(function (p, i) {
        var s = toScreen(p);
        if (i === 0) ctx.moveTo(s.x, s.y); else ctx.lineTo(s.x, s.y);
    });
    ctx.stroke();
    // The start of the profile
    var s0 = toScreen(points[0]);
    ctx.fillStyle = color;
    ctx.beginPath();
    ctx.arc(s0.x, s0.y, width + 2, 0, 2 * Math.PI);
    ctx.fill();
}

function drawMarker(m) {
    var s = toScreen(m.Position);
    var r = 8;
    var selected = m.MarkerId === state.selectedMarker.markerName && m.ProfileId === state.selectedMarker.profileId;
    if (selected) {
        ctx.fillStyle = "rgba(255, 255, 255, 0.85)";
        ctx.strokeStyle = "#000";
        ctx.lineWidth = 2;
        ctx.beginPath();
        ctx.arc(s.x, s.y, r + 7, 0, 2 * Math.PI);
        ctx.fill();
        ctx.stroke();
    }
    ctx.fillStyle = ctx.strokeStyle = m.Color || "#000";
    ctx.lineWidth = 3;
    ctx.shadowColor = "rgba(0, 0, 0, 0.7)";
    ctx.shadowBlur = 3;
    ctx.beginPath();
    switch (m.Shape) {
        case "CIRCLE":
            ctx.arc(s.x, s.y, r - 1, 0, 2 * Math.PI);
            ctx.stroke();
            break;
        case "DISK":
            ctx.arc(s.x, s.y, r, 0, 2 * Math.PI);
            ctx.fill();
            break;
        case "PLUS":
            ctx.moveTo(s.x - r, s.y); ctx.lineTo(s.x + r, s.y);
            ctx.moveTo(s.x, s.y - r); ctx.lineTo(s.x, s.y + r);
            ctx.stroke();
            break;
        case "TRIANGLE":
            ctx.moveTo(s.x, s.y - r); ctx.lineTo(s.x + r, s.y + r * 0.8); ctx.lineTo(s.x - r, s.y + r * 0.8);
            ctx.closePath();
            ctx.fill();
            break;
        default:
            ctx.strokeRect(s.x - r + 1, s.y - r + 1, 2 * r - 2, 2 * r - 2);
    }
    ctx.shadowBlur = 0;
    if (m.AnnotationCount > 0) {
        ctx.fillStyle = "#000";
        ctx.font = "bold 12px sans-serif";
        ctx.fillText(String(m.AnnotationCount), s.x + r + 3, s.y - r);
    }
}

function drawPosition(p) {
    var s = toScreen(p);
    var stale = p.Accuracy === null || p.Accuracy === undefined;
    if (!stale) {
        ctx.fillStyle = "rgba(33, 150, 243, 0.2)";
        ctx.beginPath();
        ctx.arc(s.x, s.y, Math.max(metresToPixels(p.Accuracy, p.Latitude), 8), 0, 2 * Math.PI);
        ctx.fill();
    }
    ctx.fillStyle = stale ? "#9e9e9e" : "#2196f3";
    ctx.strokeStyle = "#fff";
    ctx.lineWidth = 3;
    ctx.beginPath();
    ctx.arc(s.x, s.y, 7, 0, 2 * Math.PI);
    ctx.fill();
    ctx.stroke();
}

// Taps, drags, pinches and the wheel

function send(method, data) {
    if (typeof invokeCSharpAction === "function") {
        invokeCSharpAction(JSON.stringify({ Method: method, Data: data }));
    }
}

function onTap(x, y) {
    var marker = null, best = 16;
    state.markers.forEach(function (m) {
        var s = toScreen(m.Position), d = Math.hypot(s.x - x, s.y - y);
        if (d < best) { best = d; marker = m; }
    });
    if (marker) return send("SetSelectedMarker", { MarkerId: marker.MarkerId, ProfileId: marker.ProfileId });

    var profileId = null;
    best = 14;
    Object.keys(state.profiles).forEach(function (id) {
        var pts = state.profiles[id].map(toScreen);
        for (var i = 0; i < pts.length; i++) {
            var d = segmentDistance(x, y, pts[i], pts[Math.min(i + 1, pts.length - 1)]);
            if (d < best) { best = d; profileId = id; }
        }
    });
    if (profileId !== null) return send("SelectProfile", { ProfileId: profileId });
    if (state.selectedMarker.markerName) send("SetSelectedMarker", { MarkerId: "", ProfileId: "" });
}

function segmentDistance(x, y, a, b) {
    var dx = b.x - a.x, dy = b.y - a.y, len = dx * dx + dy * dy;
    var t = len > 0 ? clamp(((x - a.x) * dx + (y - a.y) * dy) / len, 0, 1) : 0;
    return Math.hypot(a.x + t * dx - x, a.y + t * dy - y);
}

var pointers = {};
var gesture = null;

function pointerList() {
    return Object.keys(pointers).map(function (k) { return pointers[k]; });
}

canvas.addEventListener("pointerdown", function (e) {
    canvas.setPointerCapture(e.pointerId);
    pointers[e.pointerId] = { x: e.offsetX, y: e.offsetY };
    var list = pointerList();
    gesture = {
        moved: list.length > 1,
        start: { x: e.offsetX, y: e.offsetY },
        center: project(state.lat, state.lon, state.zoom),
        zoom: state.zoom,
        spread: list.length > 1 ? Math.hypot(list[0].x - list[1].x, list[0].y - list[1].y) : 0
    };
});

canvas.addEventListener("pointermove", function (e) {
    if (!gesture || !pointers[e.pointerId]) return;
    pointers[e.pointerId] = { x: e.offsetX, y: e.offsetY };
    var list = pointerList();
    if (list.length > 1 && gesture.spread > 0) {
        var spread = Math.hypot(list[0].x - list[1].x, list[0].y - list[1].y);
        setZoomLevel(gesture.zoom + Math.log2(spread / gesture.spread));
        return;
    }
    var dx = e.offsetX - gesture.start.x, dy = e.offsetY - gesture.start.y;
    if (!gesture.moved && Math.hypot(dx, dy) < 6) return;
    gesture.moved = true;
    var c = unproject(gesture.center.x - dx, gesture.center.y - dy, gesture.zoom);
    state.lat = c.lat;
    state.lon = c.lon;
    redraw();
});

function pointerEnd(e) {
    if (!pointers[e.pointerId]) return;
    delete pointers[e.pointerId];
    if (gesture && !gesture.moved && e.type === "pointerup") onTap(e.offsetX, e.offsetY);
    gesture = null;
}

canvas.addEventListener("pointerup", pointerEnd);
canvas.addEventListener("pointercancel", pointerEnd);

canvas.addEventListener("wheel", function (e) {
    e.preventDefault();
    setZoomLevel(state.zoom - Math.sign(e.deltaY) * 0.5);
}, { passive: false });

window.addEventListener("resize", function () {
    if (state.fitOnResize) zoomToProject(); else redraw();
});

// Helpers

function validPoint(p) {
    return !!p && typeof p.Latitude === "number" && typeof p.Longitude === "number";
}

function allPoints() {
    var points = [];
    Object.keys(state.profiles).forEach(function (id) { points = points.concat(state.profiles[id]); });
    return points.concat(state.markers.map(function (m) { return m.Position; }));
}

function clamp(v, lo, hi) {
    return Math.min(Math.max(v, lo), hi);
}

redraw();
