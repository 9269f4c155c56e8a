// Stand-in for Microsoft.Web.WebView2 (helper, not part of the real API): writes the one-page PDF that the
// stand-in CoreWebView2.PrintToPdfAsync produces: page size from the print settings, the page's output lines
// in Helvetica inside the margins (long lines wrapped, lines past the bottom margin left out).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Microsoft.Web.WebView2.Core
{
    internal static class MinimalPdf
    {
        private const double FontSize = 9;
        private const double Leading = 11;

        // Helvetica advance widths (1/1000 em) for characters 32..126, from the standard font metrics.
        private static readonly short[] HelveticaWidths =
        {
            278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278, // space .. /
            556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556, // 0 .. ?
            1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778, // @ .. O
            667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556, // P .. _
            333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556, // ` .. o
            556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584,      // p .. ~
        };

        internal static byte[] Build(IList<string> lines, CoreWebView2PrintSettings s)
        {
            // Landscape turns the PageWidth x PageHeight sheet on its side, as the browser engine does.
            bool landscape = s.Orientation == CoreWebView2PrintOrientation.Landscape;
            double w = (landscape ? s.PageHeight : s.PageWidth) * 72, h = (landscape ? s.PageWidth : s.PageHeight) * 72;
            double left = s.MarginLeft * 72, right = w - s.MarginRight * 72;
            double top = h - s.MarginTop * 72, bottom = s.MarginBottom * 72;

            var content = new StringBuilder();
            content.Append("BT\n/F1 ").Append(Num(FontSize)).Append(" Tf\n").Append(Num(Leading)).Append(" TL\n");
            double baseline = top - FontSize;
            content.Append(Num(left)).Append(' ').Append(Num(baseline)).Append(" Td\n");
            double maxWidth = right - left;
            // Descenders reach about 0.21 em below the baseline; the last line must stay above the bottom margin.
            if (maxWidth > 0)
            {
                foreach (string line in lines)
                {
                    foreach (string piece in Wrap(ToWinAnsi(line), maxWidth))
                    {
                        if (baseline - 0.21 * FontSize < bottom) goto done;
                        content.Append('(').Append(Escape(piece)).Append(") Tj T*\n");
                        baseline -= Leading;
                    }
                }
            }
        done:
            content.Append("ET\n");
            string stream = content.ToString();

            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + Num(w) + " " + Num(h) + "] " +
                    "/Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Length " + stream.Length.ToString(CultureInfo.InvariantCulture) + " >>\nstream\n" + stream + "endstream",
                "<< /Producer (SOLVEpad WebView2 stand-in) >>",
            };

            var pdf = new StringBuilder();
            pdf.Append("%PDF-1.4\n%\u00E2\u00E3\u00CF\u00D3\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length); // every character is one byte (all are <= U+00FF)
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append('\n');
            pdf.Append("0000000000 65535 f \n");
            foreach (int o in offsets) pdf.Append(o.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R /Info 6 0 R >>\n");
            pdf.Append("startxref\n").Append(xref).Append("\n%%EOF\n");

            string all = pdf.ToString();
            var bytes = new byte[all.Length];
            for (int i = 0; i < all.Length; i++) bytes[i] = (byte)all[i];
            return bytes;
        }

        private static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>Characters outside Latin-1 and control characters become '?', so every character is one WinAnsi byte.</summary>
        private static string ToWinAnsi(string text)
        {
            var sb = new StringBuilder(text ?? "");
            for (int i = 0; i < sb.Length; i++)
            {
                char c = sb[i];
                if (c < 0x20 || (c >= 0x7F && c < 0xA0) || c > 0xFF) sb[i] = '?';
            }
            return sb.ToString();
        }

        private static double Width(char c)
        {
            double units = c >= 32 && c <= 126 ? HelveticaWidths[c - 32] : 1000;
            return units * FontSize / 1000;
        }

        private static IEnumerable<string> Wrap(string line, double maxWidth)
        {
            if (line.Length == 0) { yield return ""; yield break; }
            int start = 0;
            while (start < line.Length)
            {
                double width = 0;
                int end = start;
                while (end < line.Length && width + Width(line[end]) <= maxWidth) { width += Width(line[end]); end++; }
                if (end == start) yield break; // not even one character fits
                yield return line.Substring(start, end - start);
                start = end;
            }
        }

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
    }
}
