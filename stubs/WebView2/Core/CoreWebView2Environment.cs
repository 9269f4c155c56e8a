// Stand-in for Microsoft.Web.WebView2.Core.CoreWebView2Environment (Microsoft.Web.WebView2 NuGet package):
// no browser process; it only hands out print settings. Written from its callers in src/.
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>Stand-in browser environment. Both folders are accepted and ignored.</summary>
    public class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }

        /// <summary>Completes at once; no browser runtime is looked for and no profile is created.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }

        /// <summary>Default settings: 8.5 x 11 in portrait, 0.4 in margins, no backgrounds, no header/footer.</summary>
        public CoreWebView2PrintSettings CreatePrintSettings()
        {
            return new CoreWebView2PrintSettings();
        }
    }
}
