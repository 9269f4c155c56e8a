// Stand-in for Microsoft.Web.WebView2.Core.CoreWebView2PrintSettings (Microsoft.Web.WebView2 NuGet package).
// Sizes and margins are in inches, as in WebView2.
namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2PrintSettings
    {
        /// <summary>Made by CoreWebView2Environment.CreatePrintSettings (or internally for a null settings argument).</summary>
        internal CoreWebView2PrintSettings() { }

        /// <summary>Landscape swaps PageWidth and PageHeight on the PDF page.</summary>
        public CoreWebView2PrintOrientation Orientation { get; set; } = CoreWebView2PrintOrientation.Portrait;

        public double PageWidth { get; set; } = 8.5;
        public double PageHeight { get; set; } = 11;
        public double MarginTop { get; set; } = 0.4;
        public double MarginBottom { get; set; } = 0.4;
        public double MarginLeft { get; set; } = 0.4;
        public double MarginRight { get; set; } = 0.4;

        /// <summary>Recorded only (the stand-in PDF has a plain white page).</summary>
        public bool ShouldPrintBackgrounds { get; set; }

        /// <summary>Recorded only (the stand-in PDF never has a header or footer).</summary>
        public bool ShouldPrintHeaderAndFooter { get; set; }
    }
}
