// Subtitles on the player's <video> (Premium's subtitle menu): one WebVTT track at a time, shown at once.
(function () {
    "use strict";
    var p = window.prinotor = window.prinotor || {};
    function clear(video) {
        if (!video) return;
        Array.prototype.slice.call(video.querySelectorAll("track[data-prinotor]")).forEach(function (t) { t.remove(); });
    }
    p.subs = {
        show: function (video, url, label, language) {
            if (!video) return;
            clear(video);
            var track = document.createElement("track");
            track.dataset.prinotor = "";
            track.kind = "subtitles";
            track.label = label || "Subtitles";
            if (language) track.srclang = language;
            track.src = url;
            track.default = true;
            video.appendChild(track);
            track.track.mode = "showing";
        },
        clear: clear
    };
})();
