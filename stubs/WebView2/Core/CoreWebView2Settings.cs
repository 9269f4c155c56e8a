// Stand-in for Microsoft.Web.WebView2.Core.CoreWebView2Settings (Microsoft.Web.WebView2 NuGet package):
// only the two settings the add-in sets; they are recorded and change nothing.
namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Settings
    {
        internal CoreWebView2Settings() { }

        public bool IsPasswordAutosaveEnabled { get; set; }

        public bool IsGeneralAutofillEnabled { get; set; } = true;
    }
}
