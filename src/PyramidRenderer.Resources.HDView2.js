// Tiled image pyramid viewer: reads the pyramid definition file (pyramid.xml) and shows
// its tiles level by level, with zoom to the neighbouring level and panning.
var HDView = (function () {
  "use strict";

  function View(pyramidUrl, viewport) {
    this.viewport = viewport;
    this.baseUrl = pyramidUrl.substring(0, pyramidUrl.lastIndexOf("/") + 1);
    this.pyramid = null;
    this.level = 0;
    this.offsetX = 0;
    this.offsetY = 0;
    viewport.style.overflow = "hidden";
    this.image = document.createElement("div");
    this.image.style.position = "absolute";
    this.image.style.overflow = "hidden";
    viewport.appendChild(this.image);
    this.listen();
  }

  View.prototype.setPyramid = function (doc) {
    var set = doc.getElementsByTagName("imageset")[0];
    var number = function (name) { return parseInt(set.getAttribute(name), 10); };
    var p = {
      url: set.getAttribute("url"),
      levels: number("levels"),
      width: number("width"),
      height: number("height"),
      tileWidth: number("tileWidth"),
      tileHeight: number("tileHeight"),
      step: number("step") || 2
    };
    var sub = (set.getAttribute("subRect") || "").split(" ").map(Number);
    p.subRect = sub.length === 4 ? sub : [0, 0, p.width, p.height];
    this.pyramid = p;
    // Start with the whole image at the top level, centred in the viewport.
    this.level = 0;
    var f = this.factor();
    this.offsetX = (this.viewport.clientWidth - (p.subRect[2] - p.subRect[0]) / f) / 2 - p.subRect[0] / f;
    this.offsetY = (this.viewport.clientHeight - (p.subRect[3] - p.subRect[1]) / f) / 2 - p.subRect[1] / f;
    this.render();
  };

  // Full-resolution pixels per pixel of the current level.
  View.prototype.factor = function () {
    return Math.pow(this.pyramid.step, this.pyramid.levels - 1 - this.level);
  };

  View.prototype.tileUrl = function (column, row) {
    return this.baseUrl + this.pyramid.url
      .replace("{l}", this.level).replace("{c}", column).replace("{r}", row);
  };

  View.prototype.render = function () {
    var p = this.pyramid, f = this.factor();
    var left = p.subRect[0] / f, top = p.subRect[1] / f;
    var width = (p.subRect[2] - p.subRect[0]) / f, height = (p.subRect[3] - p.subRect[1]) / f;
    var style = this.image.style;
    style.left = (this.offsetX + left) + "px";
    style.top = (this.offsetY + top) + "px";
    style.width = width + "px";
    style.height = height + "px";
    this.image.innerHTML = "";

    // Only the tiles of the sub-rectangle that are inside the viewport.
    var viewLeft = Math.max(left, -this.offsetX), viewTop = Math.max(top, -this.offsetY);
    var viewRight = Math.min(left + width, this.viewport.clientWidth - this.offsetX);
    var viewBottom = Math.min(top + height, this.viewport.clientHeight - this.offsetY);
    for (var c = Math.floor(viewLeft / p.tileWidth); c * p.tileWidth < viewRight; c++) {
      for (var r = Math.floor(viewTop / p.tileHeight); r * p.tileHeight < viewBottom; r++) {
        var tile = document.createElement("img");
        tile.style.position = "absolute";
        tile.style.left = (c * p.tileWidth - left) + "px";
        tile.style.top = (r * p.tileHeight - top) + "px";
        tile.onerror = function () { this.style.display = "none"; };
        tile.src = this.tileUrl(c, r);
        this.image.appendChild(tile);
      }
    }
  };

  // Moves to the neighbouring level (direction +1 in, -1 out), keeping the viewport centre.
  View.prototype.zoom = function (direction, x, y) {
    var p = this.pyramid;
    if (!p) return;
    var level = this.level + direction;
    if (level < 0 || level > p.levels - 1) return;
    if (x === undefined) { x = this.viewport.clientWidth / 2; y = this.viewport.clientHeight / 2; }
    var ratio = direction > 0 ? p.step : 1 / p.step;
    this.offsetX = x - (x - this.offsetX) * ratio;
    this.offsetY = y - (y - this.offsetY) * ratio;
    this.level = level;
    this.render();
  };

  View.prototype.listen = function () {
    var self = this, drag = null;
    this.viewport.addEventListener("mousedown", function (e) {
      drag = { x: e.clientX, y: e.clientY };
      e.preventDefault();
    });
    window.addEventListener("mousemove", function (e) {
      if (!drag || !self.pyramid) return;
      self.offsetX += e.clientX - drag.x;
      self.offsetY += e.clientY - drag.y;
      drag = { x: e.clientX, y: e.clientY };
      self.render();
    });
    window.addEventListener("mouseup", function () { drag = null; });
    this.viewport.addEventListener("wheel", function (e) {
      var box = self.viewport.getBoundingClientRect();
      self.zoom(e.deltaY < 0 ? 1 : -1, e.clientX - box.left, e.clientY - box.top);
      e.preventDefault();
    });
  };

  return {
    load: function (pyramidUrl, viewport) {
      var view = new View(pyramidUrl, viewport);
      var request = new XMLHttpRequest();
      request.open("GET", pyramidUrl);
      request.onload = function () {
        view.setPyramid(request.responseXML || new DOMParser().parseFromString(request.responseText, "text/xml"));
      };
      request.send();
      return view;
    }
  };
})();
