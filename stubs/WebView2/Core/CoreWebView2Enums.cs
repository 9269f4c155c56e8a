// Stand-in for the Microsoft.Web.WebView2.Core enums CoreWebView2PrintOrientation and
// CoreWebView2CapturePreviewImageFormat (Microsoft.Web.WebView2 NuGet package).
namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PrintOrientation
    {
        Portrait = 0,
        Landscape = 1,
    }

    public enum CoreWebView2CapturePreviewImageFormat
    {
        Png = 0,
        Jpeg = 1,
    }
}
