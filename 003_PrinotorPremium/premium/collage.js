// The collage builder's drag-to-move (Premium's CollageTool): a selected photo ([data-pan] holds its index)
// is dragged within its frame; the picture follows the pointer, and on release the new focus goes back
// through SetFocus(index, fx, fy), each a fraction of the photo.
(function () {
    "use strict";
    var tool = null, drag = null;

    // The part of the photo the frame shows, as Collage.CropFor works it out.
    function crop(cell, fx, fy) {
        var box = cell.getBoundingClientRect(), photo = parseFloat(cell.dataset.ap) || 1.5, frame = box.width / box.height;
        var zoom = Math.min(Math.max(parseFloat(cell.dataset.zoom) || 1, 1), 4), w = 1, h = 1;
        if (photo > frame) w = frame / photo; else h = photo / frame;
        w /= zoom; h /= zoom;
        return { x: Math.min(Math.max(fx - w / 2, 0), 1 - w), y: Math.min(Math.max(fy - h / 2, 0), 1 - h), w: w, h: h, box: box };
    }
    function clamp(v, span) { return Math.min(Math.max(v, span / 2), 1 - span / 2); }

    function down(e) {
        var cell = e.target.closest && e.target.closest("[data-pan]");
        if (!tool || !cell || e.button !== 0) return;
        var c = crop(cell, parseFloat(cell.dataset.fx), parseFloat(cell.dataset.fy));
        drag = { cell: cell, img: cell.querySelector("img"), x: e.clientX, y: e.clientY,
                 fx: clamp(c.x + c.w / 2, c.w), fy: clamp(c.y + c.h / 2, c.h), c: c, moved: false };
        cell.setPointerCapture(e.pointerId);
        e.preventDefault();
    }
    function move(e) {
        if (!drag) return;
        var c = drag.c;
        drag.nx = clamp(drag.fx - (e.clientX - drag.x) / c.box.width * c.w, c.w);
        drag.ny = clamp(drag.fy - (e.clientY - drag.y) / c.box.height * c.h, c.h);
        drag.moved = true;
        if (drag.img) {
            drag.img.style.left = (-(drag.nx - c.w / 2) / c.w * 100) + "%";
            drag.img.style.top = (-(drag.ny - c.h / 2) / c.h * 100) + "%";
        }
    }
    function up() {
        if (!drag) return;
        var d = drag;
        drag = null;
        if (!d.moved || !tool) return;
        // The click that ends a drag isn't one: it would take the photo's selection off.
        var swallow = function (ev) { ev.stopPropagation(); };
        window.addEventListener("click", swallow, true);
        setTimeout(function () { window.removeEventListener("click", swallow, true); }, 0);
        try { tool.invokeMethodAsync("SetFocus", parseInt(d.cell.dataset.pan, 10), d.nx, d.ny).catch(function () { }); } catch (e) { }
    }

    window.prinotorCollage = {
        attach: function (ref) {
            if (!tool) {
                document.addEventListener("pointerdown", down);
                document.addEventListener("pointermove", move);
                document.addEventListener("pointerup", up);
                document.addEventListener("pointercancel", up);
            }
            tool = ref;
        }
    };
})();
