// Stand-in for Microsoft.Web.WebView2 (helper, not part of the real API): writes the stand-in page's output
// lines to standard output, one line per call, flushed at once, under one lock.
using System;
using System.Text;

namespace Microsoft.Web.WebView2.Core
{
    internal static class PageOutput
    {
        private static readonly object Gate = new object();

        /// <summary>
        /// Line breaks inside the text (\r\n, \n, \r) become the two characters \n, and other characters that
        /// some readers take as line ends (\v, \f, U+0085, U+2028, U+2029) become \uXXXX, so one call is one
        /// stdout line.
        /// </summary>
        internal static string OneLine(string text)
        {
            if (text == null) return "";
            StringBuilder sb = null;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                string rep = null;
                if (c == '\n' || c == '\r') rep = "\\n";
                else if (c == '\v' || c == '\f' || c == '\u0085' || c == '\u2028' || c == '\u2029') rep = "\\u" + ((int)c).ToString("x4");
                if (rep == null) { sb?.Append(c); continue; }
                if (sb == null) sb = new StringBuilder(text.Length + 8).Append(text, 0, i);
                sb.Append(rep);
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
            }
            return sb == null ? text : sb.ToString();
        }

        internal static void WriteLine(string line)
        {
            lock (Gate)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }

        /// <summary>Diagnostics of the stand-in itself (a throwing event handler) go to standard error.</summary>
        internal static void Diagnostic(string text)
        {
            lock (Gate)
            {
                Console.Error.WriteLine("webview2 stand-in: " + OneLine(text));
                Console.Error.Flush();
            }
        }
    }
}
