// Stand-in for the maker's CB library: the export's temp folder, the document wrappers that fill
// empty index values and stamp demo pages, and the document name patterns.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Kofax.Eclipse.Base;

namespace CB
{
    public static class TempDirectory
    {
        private static string s_Folder;
        private static int s_Count;

        public static void Open(string stringId, int key)
        {
            s_Folder = Path.Combine(Path.GetTempPath(), stringId + key + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(s_Folder);
        }

        public static string NewShortFileName(string extension)
        {
            return Path.Combine(s_Folder, (++s_Count).ToString("X8") + extension);
        }

        public static void Close()
        {
            if (s_Folder != null && Directory.Exists(s_Folder))
                Directory.Delete(s_Folder, true);
            s_Folder = null;
        }
    }

    /// <summary>Passes a document on; its index values read as empty instead of null.</summary>
    public class NoNullFieldDocument : IDocument
    {
        protected readonly IDocument m_Document;

        public NoNullFieldDocument(IDocument document) { m_Document = document; }
        public int Number { get { return m_Document.Number; } }
        public int PageCount { get { return m_Document.PageCount; } }
        public virtual IPage GetPage(int index) { return m_Document.GetPage(index); }
        public int IndexDataCount { get { return m_Document.IndexDataCount; } }
        public string GetIndexDataValue(int index) { return m_Document.GetIndexDataValue(index) ?? string.Empty; }
        public string GetIndexDataValue(string label) { return m_Document.GetIndexDataValue(label) ?? string.Empty; }
    }

    /// <summary>Passes a document on with a red "DEMO" drawn in strokes across each page image.</summary>
    public class StampedDocument : NoNullFieldDocument
    {
        public StampedDocument(IDocument document) : base(document) { }

        public override IPage GetPage(int index) { return new StampedPage(m_Document.GetPage(index)); }

        private class StampedPage : IPage
        {
            // The letters D, E, M and O as strokes in a 4 x 6 cell each.
            private static readonly float[][] s_Strokes = {
                new float[] { 0, 0, 0, 6, 2, 6, 3, 5, 3, 1, 2, 0, 0, 0 },
                new float[] { 8, 0, 5, 0, 5, 6, 8, 6 }, new float[] { 5, 3, 7, 3 },
                new float[] { 10, 6, 10, 0, 11.5f, 3, 13, 0, 13, 6 },
                new float[] { 15, 0, 18, 0, 18, 6, 15, 6, 15, 0 } };
            private readonly IPage m_Page;

            internal StampedPage(IPage page) { m_Page = page; }

            public Image GetImage()
            {
                Image image = m_Page.GetImage();
                Bitmap bitmap = new Bitmap(image.Width, image.Height);
                bitmap.SetResolution(image.HorizontalResolution, image.VerticalResolution);
                float unit = image.Width / 24f;
                using (Graphics graphics = Graphics.FromImage(bitmap))
                using (Pen pen = new Pen(Color.Red, unit / 2))
                {
                    graphics.DrawImage(image, 0, 0, image.Width, image.Height);
                    foreach (float[] stroke in s_Strokes)
                    {
                        PointF[] points = new PointF[stroke.Length / 2];
                        for (int p = 0; p < points.Length; p++)
                            points[p] = new PointF((stroke[2 * p] + 3) * unit, (stroke[2 * p + 1] + 2) * unit);
                        graphics.DrawLines(pen, points);
                    }
                }
                image.Dispose();
                return bitmap;
            }
        }
    }

    /// <summary>
    /// Document name patterns: literals in double quotes and tags in angle brackets, such as
    /// &lt;BatchName&gt;"/"&lt;DocNumberWithZero[8]&gt;, which gives B1/00000003.
    /// </summary>
    public class EvaluateDocumentName
    {
        public static readonly EvaluateDocumentName Instance = new EvaluateDocumentName();
        private static readonly Regex s_Part = new Regex("\\G\\s*(?:\"([^\"]*)\"|<(\\w+)(?:\\[(\\d+)\\])?>)");

        public string Evaluate(string pattern, string batchName, DateTime exportStart, int docNumber, int pageCount, DateTime now, IList<string> indexValues)
        {
            string name = string.Empty;
            int position = 0;
            for (Match match = s_Part.Match(pattern); match.Success; match = match.NextMatch())
            {
                position = match.Index + match.Length;
                int n = match.Groups[3].Success ? int.Parse(match.Groups[3].Value) : 0;
                switch (match.Groups[1].Success ? "\"" : match.Groups[2].Value)
                {
                    case "\"": name += match.Groups[1].Value; break;
                    case "BatchName": name += batchName; break;
                    case "DocNumber": name += docNumber; break;
                    case "DocNumberWithZero": name += docNumber.ToString("D" + n); break;
                    case "PageCount": name += pageCount; break;
                    case "IndexField": name += indexValues[n - 1]; break;
                    case "ExportDate": name += exportStart.ToString("yyyyMMdd", CultureInfo.InvariantCulture); break;
                    case "Date": name += now.ToString("yyyyMMdd", CultureInfo.InvariantCulture); break;
                    case "Time": name += now.ToString("HHmmss", CultureInfo.InvariantCulture); break;
                    default: throw new FormatException("Unknown tag: " + match.Value.Trim());
                }
            }
            if (pattern.Substring(position).Trim().Length > 0)
                throw new FormatException("Invalid document name pattern at: " + pattern.Substring(position));
            return name;
        }
    }
}
