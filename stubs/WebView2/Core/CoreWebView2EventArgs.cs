// Stand-in for the Microsoft.Web.WebView2.Core event-argument classes CoreWebView2NavigationCompletedEventArgs,
// CoreWebView2WebMessageReceivedEventArgs and CoreWebView2NewWindowRequestedEventArgs (Microsoft.Web.WebView2 NuGet package).
using System;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _asString;

        internal CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson, string asString)
        {
            WebMessageAsJson = webMessageAsJson;
            _asString = asString;
        }

        /// <summary>The message as JSON: a posted string arrives quoted ("\"pull:mass\""), an object as its JSON text.</summary>
        public string WebMessageAsJson { get; }

        /// <summary>The posted string; throws ArgumentException when the page posted something other than a string.</summary>
        public string TryGetWebMessageAsString()
        {
            if (_asString == null)
                throw new ArgumentException("The web message is not a string; read WebMessageAsJson instead.");
            return _asString;
        }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri)
        {
            Uri = uri;
        }

        /// <summary>The URL passed to window.open, made absolute against the page URL when it was relative.</summary>
        public string Uri { get; }

        /// <summary>Left false, the stand-in "opens a pop-up": it prints the line `popup &lt;url&gt;`.</summary>
        public bool Handled { get; set; }
    }
}
