// Prinotor's page script: the functions the Blazor components call through IJSRuntime ("prinotor.…"),
// and the two the markup calls itself (privateLock, remotePrompt). Each does the plain thing its caller needs.
(function () {
    "use strict";
    var p = window.prinotor = window.prinotor || {};

    // A call back into .NET that may find the circuit gone: that is not an error worth a console line.
    function call(ref, method) {
        var args = Array.prototype.slice.call(arguments, 2);
        try { return ref.invokeMethodAsync.apply(ref, [method].concat(args)).catch(function () { }); } catch (e) { return null; }
    }
    function typing(e) {
        var t = e.target;
        return t && (t.isContentEditable || /^(INPUT|TEXTAREA|SELECT)$/.test(t.tagName));
    }

    // ---- Downloads: the browser fetches the URL as a file.
    p.download = function (url) {
        var a = document.createElement("a");
        a.href = url;
        a.download = "";
        a.style.display = "none";
        document.body.appendChild(a);
        a.click();
        a.remove();
    };

    // ---- The player: the dock's <video> and <audio>. Each remembers the URL it was given, which OnTime sends
    // back so the dock can tell a stale report from the current one.
    p.attachPlayer = function (el, ref) {
        if (!el || el._prinotor) return;
        el._prinotor = true;
        var last = 0;
        function report(force) {
            if (!el.dataset.src) return;
            var d = isFinite(el.duration) ? el.duration : null;
            call(ref, "OnTime", el.currentTime || 0, d, force, el.dataset.src);
        }
        el.addEventListener("timeupdate", function () {
            var now = Date.now();
            if (now - last < 1000) return;
            last = now;
            report(false);
        });
        el.addEventListener("pause", function () { report(true); });
        el.addEventListener("ended", function () { if (el.dataset.src) call(ref, "OnEnded"); });
        el.addEventListener("error", function () { if (el.dataset.src) call(ref, "OnError"); });
    };
    p.start = function (el, url, startAt, autoplay) {
        if (!el) return;
        el.dataset.src = url;
        el.src = url;
        if (startAt > 0) {
            el.addEventListener("loadedmetadata", function seek() {
                el.removeEventListener("loadedmetadata", seek);
                try { el.currentTime = startAt; } catch (e) { }
            });
        }
        if (autoplay) {
            var played = el.play();
            if (played && played.catch) played.catch(function () { });
        }
    };
    p.clear = function (el) {
        if (!el) return;
        delete el.dataset.src;
        el.pause();
        if (el.hasAttribute("src")) {
            el.removeAttribute("src");
            el.load();
        }
    };
    p.time = function (el) { return el ? el.currentTime || 0 : 0; };
    p.sceneSeek = function (el, seconds) {
        if (!el) return;
        el.currentTime = seconds;
        if (el.paused) { var played = el.play(); if (played && played.catch) played.catch(function () { }); }
    };
    p.initPlayerEscape = function (ref) {
        p._escape = ref;
        if (p._escapeWired) return;
        p._escapeWired = true;
        document.addEventListener("keydown", function (e) {
            if (e.key !== "Escape" || typing(e) || !p._escape) return;
            if (document.querySelector(".modal-backdrop, .viewer, .slideshow, .editor")) return;
            call(p._escape, "OnEscape");
        });
    };
    // The browser's own cast / AirPlay (the Remote Playback API), when it has it.
    p.remoteWatch = function (video, audio, ref) {
        p._remote = { video: video, audio: audio };
        if (video && video.remote && video.remote.watchAvailability) {
            video.remote.watchAvailability(function (available) { call(ref, "OnRemoteAvailable", !!available); })
                .catch(function () { });
        } else if (video && window.WebKitPlaybackTargetAvailabilityEvent) {
            video.addEventListener("webkitplaybacktargetavailabilitychanged", function (e) {
                call(ref, "OnRemoteAvailable", e.availability === "available");
            });
        }
    };
    p.remotePrompt = function (which) {
        var el = p._remote && p._remote[which];
        if (!el) return;
        if (el.remote && el.remote.prompt) el.remote.prompt().catch(function () { });
        else if (el.webkitShowPlaybackTargetPicker) el.webkitShowPlaybackTargetPicker();
    };
    p.initBackToTop = function () {
        if (document.querySelector(".back-to-top")) return;
        var b = document.createElement("button");
        b.className = "back-to-top icon-btn";
        b.title = "Back to the top";
        b.textContent = "↑";
        b.onclick = function () { window.scrollTo({ top: 0, behavior: "smooth" }); };
        document.body.appendChild(b);
        window.addEventListener("scroll", function () { b.classList.toggle("on", window.scrollY > 800); }, { passive: true });
    };

    // ---- Adding files from this computer: the dialog's <input type=file>, sent one file at a time to
    // POST /upload/{ticket}?i=&name=&modified= (UploadEndpoints).
    var sending = null;
    p.upload = {
        watch: function (input, ref) {
            if (!input) return;
            input.onchange = function () {
                var files = Array.prototype.map.call(input.files || [], function (f, i) {
                    return { index: i, name: f.name, size: f.size };
                });
                call(ref, "Picked", files);
            };
        },
        send: function (input, ticket, indexes, ref) {
            var files = input ? input.files || [] : [];
            var failed = [], done = 0, n = 0, lastTell = 0;
            sending = { stopped: false, xhr: null };
            var me = sending;
            return new Promise(function (resolve) {
                function next() {
                    if (me.stopped || n >= indexes.length) {
                        sending = null;
                        resolve({ stopped: me.stopped, failed: failed });
                        return;
                    }
                    var i = indexes[n++], f = files[i];
                    if (!f) { next(); return; }
                    call(ref, "Sending", n, done);
                    var form = new FormData();
                    form.append("file", f, f.name);
                    var xhr = me.xhr = new XMLHttpRequest();
                    xhr.open("POST", "upload/" + encodeURIComponent(ticket) + "?i=" + i + "&name=" + encodeURIComponent(f.name)
                        + "&modified=" + (f.lastModified || 0));
                    xhr.upload.onprogress = function (e) {
                        var now = Date.now();
                        if (now - lastTell < 250) return;
                        lastTell = now;
                        call(ref, "Sending", n, done + e.loaded);
                    };
                    xhr.onload = function () {
                        if (xhr.status < 200 || xhr.status >= 300) failed.push(f.name);
                        done += f.size;
                        next();
                    };
                    xhr.onerror = function () { failed.push(f.name); done += f.size; next(); };
                    xhr.onabort = function () { next(); };
                    xhr.send(form);
                }
                next();
            });
        },
        stop: function () {
            if (!sending) return;
            sending.stopped = true;
            if (sending.xhr) sending.xhr.abort();
        },
        clear: function (input) { if (input) input.value = ""; }
    };

    // ---- Profiles: POST /profile/pick {profile, pin} sets the cookie, then the page starts again as that
    // profile. A refusal comes back as the text to show; success as null.
    p.pickProfile = function (profile, pin) {
        return fetch("profile/pick", {
            method: "POST",
            headers: { "Content-Type": "application/json" },
            body: JSON.stringify({ profile: profile, pin: pin })
        }).then(function (r) {
            if (r.ok) { location.href = document.baseURI; return null; }
            return r.json().then(function (j) { return (j && j.error) || "That didn't work. Try again."; },
                function () { return "That didn't work. Try again."; });
        }, function () { return "Prinotor isn't answering. Try again."; });
    };
    p.leaveProfile = function () {
        return fetch("profile/leave", { method: "POST" }).then(function () { location.href = document.baseURI; });
    };

    // ---- Theme: the same key the head script of App.razor reads before anything is drawn.
    p.getTheme = function () { return document.documentElement.dataset.theme || "dark"; };
    p.setTheme = function (theme) {
        document.documentElement.dataset.theme = theme;
        try { localStorage.setItem("prinotor.theme", theme); } catch (e) { }
    };

    // ---- Private Prinotor: activity keeps it open (it stops when unused for a while); Lock stops it and goes
    // back to the normal Prinotor's Private page.
    p.privateMode = function (homeUrl) {
        p._home = homeUrl;
        if (p._privateWired) return;
        p._privateWired = true;
        var last = 0;
        function active() {
            var now = Date.now();
            if (now - last < 30000) return;
            last = now;
            fetch("private-mode/active", { method: "POST" }).catch(function () { });
        }
        ["pointerdown", "keydown", "wheel", "touchstart"].forEach(function (n) { document.addEventListener(n, active, { passive: true }); });
        active();
    };
    p.privateLock = function () {
        var home = p._home;
        fetch("private-mode/lock", { method: "POST" }).catch(function () { }).then(function () {
            if (home) location.href = home + "private";
        });
    };
    // "/" then "p" opens the vault's passcode sheet.
    p.initVaultShortcut = function (ref) {
        p._vault = ref;
        if (p._vaultWired) return;
        p._vaultWired = true;
        var slashAt = 0;
        document.addEventListener("keydown", function (e) {
            if (typing(e) || e.ctrlKey || e.metaKey || e.altKey) return;
            if (e.key === "/") { slashAt = Date.now(); return; }
            if ((e.key === "p" || e.key === "P") && Date.now() - slashAt < 1500 && p._vault) {
                slashAt = 0;
                e.preventDefault();
                call(p._vault, "Open");
            }
        });
    };

    // ---- Grids of tiles: how many columns fit, told to .NET as SetColumns(cols, rowHeight) whenever the width
    // changes. opts (the card grids) carries the card widths to choose from and the one in use.
    function tileWidth(opts) {
        if (!opts || !opts.widths) return 180;
        return opts.widths[Math.max(0, Math.min(opts.at || 0, opts.widths.length - 1))];
    }
    p.photoGrid = {
        attach: function (el, ref, gap, opts) {
            if (!el) return;
            p.photoGrid.detach(el);
            gap = gap || 0;
            var sent = "";
            function measure() {
                var w = el.clientWidth;
                if (!w) { call(ref, "SetColumns", -1, -1); return; }
                var tile = tileWidth(opts);
                var cols = Math.max(1, Math.floor((w + gap) / (tile + gap)));
                el.style.setProperty("--cols", cols);
                var row = el.querySelector(".photo-row, .card-row");
                var h = Math.round(row ? row.offsetHeight + gap : (w - gap * (cols - 1)) / cols + gap);
                var key = cols + ":" + h;
                if (key === sent) return;
                sent = key;
                call(ref, "SetColumns", cols, h);
            }
            el._grid = new ResizeObserver(function () { measure(); });
            el._grid.observe(el);
            measure();
        },
        // The scrubber's labels: kept with the grid for anything that wants them.
        labels: function (el, anchors, rows, count) {
            if (el) el._labels = { anchors: anchors, rows: rows, count: count };
        },
        detach: function (el) {
            if (el && el._grid) { el._grid.disconnect(); el._grid = null; }
        }
    };
    p.scrubber = {
        set: function (list, tips, markers) { if (list) list._scrubber = { tips: tips, markers: markers }; },
        detach: function (list) { if (list) list._scrubber = null; }
    };

    // ---- The slideshow's video slide and its seek bar (.slide-seek: .seek-cur, range input, .seek-dur).
    function clock(s) {
        s = Math.max(0, Math.floor(s || 0));
        var m = Math.floor(s / 60), h = Math.floor(m / 60), ss = ("0" + (s % 60)).slice(-2);
        return h ? h + ":" + ("0" + (m % 60)).slice(-2) + ":" + ss : m + ":" + ss;
    }
    p.slideVideo = function (video, seek) {
        if (!video || !seek) return;
        var range = seek.querySelector("input[type=range]"), cur = seek.querySelector(".seek-cur"), dur = seek.querySelector(".seek-dur");
        function show() {
            var d = isFinite(video.duration) ? video.duration : 0;
            if (range && d) range.value = Math.round(video.currentTime / d * 1000);
            if (cur) cur.textContent = clock(video.currentTime);
            if (dur) dur.textContent = clock(d);
        }
        video.addEventListener("timeupdate", show);
        video.addEventListener("loadedmetadata", show);
        if (range) range.oninput = function () {
            if (isFinite(video.duration)) video.currentTime = range.value / 1000 * video.duration;
        };
    };
    p.slideVideoSeek = function (video, seconds) {
        if (video) video.currentTime = Math.max(0, (video.currentTime || 0) + seconds);
    };
    p.slideVideoPause = function (video, paused) {
        if (!video) return;
        if (paused) video.pause();
        else { var played = video.play(); if (played && played.catch) played.catch(function () { }); }
    };
    p.fullscreen = function (el) {
        if (el && el.requestFullscreen && !document.fullscreenElement) el.requestFullscreen().catch(function () { });
    };
    p.exitFullscreen = function () {
        if (document.fullscreenElement && document.exitFullscreen) document.exitFullscreen().catch(function () { });
    };

    // ---- The guided tour: the spot goes round the element a stop points at, the card beside it; arrow keys
    // and Escape work the tour's own buttons.
    p.tour = {
        init: function (ref) {
            p.tour.done();
            p._tourKeys = function (e) {
                if (typing(e)) return;
                if (e.key === "ArrowRight" || e.key === "Enter") { e.preventDefault(); call(ref, "Next"); }
                else if (e.key === "ArrowLeft") { e.preventDefault(); call(ref, "Back"); }
                else if (e.key === "Escape") { e.preventDefault(); call(ref, "Close"); }
            };
            document.addEventListener("keydown", p._tourKeys);
        },
        place: function (selector) {
            var spot = document.getElementById("tour-spot"), card = document.getElementById("tour-card");
            var target = null;
            try { target = selector ? document.querySelector(selector) : null; } catch (e) { }
            var r = target && target.getBoundingClientRect();
            if (!spot || !card) return;
            if (!r || !r.width) {
                spot.style.display = "none";
                card.classList.add("center");
                card.style.left = card.style.top = "";
                return;
            }
            target.scrollIntoView({ block: "nearest" });
            r = target.getBoundingClientRect();
            spot.style.display = "block";
            spot.style.left = (r.left - 6) + "px";
            spot.style.top = (r.top - 6) + "px";
            spot.style.width = (r.width + 12) + "px";
            spot.style.height = (r.height + 12) + "px";
            card.classList.remove("center");
            var w = card.offsetWidth || 340, h = card.offsetHeight || 200;
            var left = r.right + 16 + w < innerWidth ? r.right + 16 : Math.max(8, r.left - 16 - w);
            var top = Math.min(Math.max(8, r.top), innerHeight - h - 8);
            card.style.left = left + "px";
            card.style.top = top + "px";
        },
        done: function () {
            if (p._tourKeys) document.removeEventListener("keydown", p._tourKeys);
            p._tourKeys = null;
        }
    };

    // ---- Small layout helpers.
    p.helpJoin = function () { };   // the help grid is a plain CSS grid; nothing to measure
    p.showNotice = function (id) {
        var el = document.getElementById(id);
        if (!el) return;
        el.scrollIntoView({ block: "nearest", behavior: "smooth" });
        el.classList.add("flash");
        setTimeout(function () { el.classList.remove("flash"); }, 1500);
    };
    p.scrollBottom = function (el) { if (el) el.scrollTop = el.scrollHeight; };

    // ---- The editor's paint layer (<canvas class="editor-paint"> over the photo). A stroke's points and radius
    // are fractions of the canvas (x and radius of its width, y of its height), so they fit the photo at any size.
    function paintState(canvas) {
        return canvas._paint || (canvas._paint = { on: false, brush: 0.04, strokes: [] });
    }
    function paintDraw(canvas) {
        var s = paintState(canvas), w = canvas.clientWidth, h = canvas.clientHeight;
        if (canvas.width !== w || canvas.height !== h) { canvas.width = w; canvas.height = h; }
        var g = canvas.getContext("2d");
        g.clearRect(0, 0, w, h);
        g.strokeStyle = g.fillStyle = "rgba(236, 72, 153, 0.45)";
        g.lineCap = g.lineJoin = "round";
        s.strokes.forEach(function (st) {
            g.lineWidth = st.radius * w * 2;
            g.beginPath();
            st.points.forEach(function (pt, i) { if (i) g.lineTo(pt.x * w, pt.y * h); else g.moveTo(pt.x * w, pt.y * h); });
            if (st.points.length === 1) g.lineTo(st.points[0].x * w + 0.1, st.points[0].y * h);
            g.stroke();
        });
    }
    p.paintAttach = function (canvas) {
        if (!canvas || canvas._paintWired) return;
        canvas._paintWired = true;
        var s = paintState(canvas), drawing = null;
        canvas.style.pointerEvents = s.on ? "auto" : "none";
        function at(e) {
            var r = canvas.getBoundingClientRect();
            return { x: (e.clientX - r.left) / r.width, y: (e.clientY - r.top) / r.height };
        }
        canvas.addEventListener("pointerdown", function (e) {
            if (!s.on) return;
            canvas.setPointerCapture(e.pointerId);
            drawing = { points: [at(e)], radius: s.brush };
            s.strokes.push(drawing);
            paintDraw(canvas);
        });
        canvas.addEventListener("pointermove", function (e) {
            if (!drawing) return;
            drawing.points.push(at(e));
            paintDraw(canvas);
        });
        ["pointerup", "pointercancel"].forEach(function (n) { canvas.addEventListener(n, function () { drawing = null; }); });
        new ResizeObserver(function () { paintDraw(canvas); }).observe(canvas);
    };
    p.paintSet = function (canvas, on, brush) {
        if (!canvas) return;
        var s = paintState(canvas);
        s.on = !!on;
        s.brush = brush;
        canvas.style.pointerEvents = s.on ? "auto" : "none";
    };
    p.paintStrokes = function (canvas) { return canvas ? paintState(canvas).strokes : []; };
    p.paintUndo = function (canvas) { if (canvas) { paintState(canvas).strokes.pop(); paintDraw(canvas); } };
    p.paintClear = function (canvas) { if (canvas) { paintState(canvas).strokes = []; paintDraw(canvas); } };
})();
