// Stand-in for the SOLVEpad web app (which can't be had here): the page of the Microsoft.Web.WebView2 stand-in
// (WebView2.dll, stubs/WebView2). The stand-in CoreWebView2 runs this file in a fresh Jint engine on every
// Navigate/Reload, whatever the URL. Every output line goes through __host_print, which writes it to standard
// output (one line, flushed) and to the control. Host functions given by the stand-in: __host_print(line),
// __host_postMessage(isString, text, json), __host_open(url).
var window = globalThis;

(function () {
  function print(line) { __host_print(String(line)); }

  function json(v) {
    var j;
    try { j = JSON.stringify(v); } catch (e) { j = undefined; }
    return j === undefined ? String(v) : j;
  }

  // console.log(a, b, ...) prints `console a b ...` (strings as they are, other values as JSON).
  function log() {
    var parts = [];
    for (var i = 0; i < arguments.length; i++) {
      parts.push(typeof arguments[i] === 'string' ? arguments[i] : json(arguments[i]));
    }
    print('console ' + parts.join(' '));
  }
  window.console = { log: log };

  // chrome.webview: postMessage raises WebMessageReceived in the host; the host's PostWebMessageAsString
  // reaches the 'message' listeners through __deliver, each listener getting { data: text }.
  var listeners = [];
  window.chrome = {
    webview: {
      postMessage: function (message) {
        var isString = typeof message === 'string';
        var j = JSON.stringify(message);
        __host_postMessage(isString, isString ? message : null, j === undefined ? 'null' : j);
      },
      addEventListener: function (type, listener) {
        if (type === 'message' && typeof listener === 'function' && listeners.indexOf(listener) < 0) listeners.push(listener);
      },
      __deliver: function (text) {
        var list = listeners.slice();
        for (var i = 0; i < list.length; i++) {
          try { list[i]({ data: text }); } catch (e) { print('error ' + e); }
        }
      }
    }
  };

  // window.open(url, '_blank') raises NewWindowRequested in the host (which prints `popup <url>` when no
  // handler marks it handled).
  window.open = function (url) {
    __host_open(url === undefined ? '' : String(url));
    return null;
  };

  // A minimal document: only the print footnote element, present from page load until removed.
  var elements = {};
  var footnote = {
    id: '_print_footnote',
    remove: function () {
      if (elements._print_footnote !== footnote) return;
      delete elements._print_footnote;
      print('document remove _print_footnote');
    }
  };
  elements._print_footnote = footnote;
  window.document = {
    getElementById: function (id) {
      return Object.prototype.hasOwnProperty.call(elements, id) ? elements[id] : null;
    }
  };

  // The handlers the add-in's bridges call: each prints `<handler> <JSON of its argument>`.
  var handlers = [
    'onHostTheme', 'onAddinVersion', 'onDiagnostics', 'onSwValue', 'onPropList', 'onCustomPropsStale',
    'onMeasureValues', 'onDimensionSelected', 'onDismissCard', 'onDimensionStale', 'onModelChanged',
    'onModelOpened', 'onModelClosed', 'onDimensionValue', 'onOpenResult', 'onLocateResult', 'onLinkState',
    'onSelectInactive'
  ];
  window.solvepad = {};
  handlers.forEach(function (name) {
    window.solvepad[name] = function (arg) { print(name + ' ' + json(arg)); };
  });

  // The page's own listener for strings the host posts.
  window.chrome.webview.addEventListener('message', function (event) {
    var text = String(event.data);
    print('message ' + text.substring(0, 60) + ' (' + text.length + ' chars)');
  });
})();
