// Stand-in for Microsoft.Web.WebView2.Core.CoreWebView2PrintSettings (Microsoft.Web.WebView2 NuGet package).
// Sizes and margins are in inches, as in WebView2.
using System;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2PrintSettings
    {
        private double _pageWidth = 8.5, _pageHeight = 11;
        private double _marginTop = 0.4, _marginBottom = 0.4, _marginLeft = 0.4, _marginRight = 0.4;

        /// <summary>Made by CoreWebView2Environment.CreatePrintSettings (or internally for a null settings argument).</summary>
        internal CoreWebView2PrintSettings() { }

        /// <summary>Recorded only; PageWidth and PageHeight alone give the PDF page size.</summary>
        public CoreWebView2PrintOrientation Orientation { get; set; } = CoreWebView2PrintOrientation.Portrait;

        public double PageWidth { get => _pageWidth; set => _pageWidth = Positive(value, nameof(PageWidth)); }
        public double PageHeight { get => _pageHeight; set => _pageHeight = Positive(value, nameof(PageHeight)); }
        public double MarginTop { get => _marginTop; set => _marginTop = NotNegative(value, nameof(MarginTop)); }
        public double MarginBottom { get => _marginBottom; set => _marginBottom = NotNegative(value, nameof(MarginBottom)); }
        public double MarginLeft { get => _marginLeft; set => _marginLeft = NotNegative(value, nameof(MarginLeft)); }
        public double MarginRight { get => _marginRight; set => _marginRight = NotNegative(value, nameof(MarginRight)); }

        /// <summary>Recorded only (the stand-in PDF has a plain white page).</summary>
        public bool ShouldPrintBackgrounds { get; set; }

        /// <summary>Recorded only (the stand-in PDF never has a header or footer).</summary>
        public bool ShouldPrintHeaderAndFooter { get; set; }

        private static double Positive(double v, string name)
        {
            if (!(v > 0) || double.IsInfinity(v)) throw new ArgumentException("The value must be greater than zero.", name);
            return v;
        }

        private static double NotNegative(double v, string name)
        {
            if (!(v >= 0) || double.IsInfinity(v)) throw new ArgumentException("The value must not be negative.", name);
            return v;
        }
    }
}
