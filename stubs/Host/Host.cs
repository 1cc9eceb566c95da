// Stand-in for the capture host that loads the export connector: "setup" runs its setup dialog
// and stores its settings, "release" exports a batch folder through it as the host does. A batch
// folder holds page images and index.csv: "Pages;" and the index field labels, then a line per
// document: its page files joined by "+", then its index values.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Kofax.Eclipse.Base;

namespace Host
{
    public static class Program
    {
        private static readonly IList<IExporter> Exporters = new IExporter[] { new PdfConverter() };

        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length != 3 || (args[0] != "setup" && args[0] != "release"))
            {
                Console.WriteLine("Usage: Host setup|release <settings-file> <batch-folder>");
                return 2;
            }
            return args[0] == "setup" ? Setup(args[1], args[2]) : Release(args[1], args[2], Console.Out);
        }

        private static IReleaseScript2 Load(string settingsFile)
        {
            var script = (IReleaseScript2)Activator.CreateInstance(Type.GetType("CB_SharePoint_3._3.ExportConnector, CB_SharePoint_3", true));
            using (Stream input = File.Exists(settingsFile) ? File.OpenRead(settingsFile) : (Stream)new MemoryStream())
                script.DeserializeSettings(input);
            return script;
        }

        public static int Setup(string settingsFile, string batchFolder)
        {
            IReleaseScript2 script = Load(settingsFile);
            script.Setup(Exporters, new Batch(batchFolder), new Dictionary<string, string>(), new Application());
            using (Stream output = File.Create(settingsFile))
                script.SerializeSettings(output);
            return 0;
        }

        /// <summary>Prints a line per document, and the connector's message when a call throws.</summary>
        public static int Release(string settingsFile, string batchFolder, TextWriter output)
        {
            IReleaseScript2 script = Load(settingsFile);
            var batch = new Batch(batchFolder);
            ReleaseResult result = ReleaseResult.Succeeded;
            object handle = null;
            try
            {
                handle = script.StartRelease(Exporters, batch.IndexFields, new Dictionary<string, string>(), new Application());
                object batchHandle = script.StartBatch(batch);
                for (int d = 0; d < batch.DocumentCount; d++)
                    try
                    {
                        script.Release(batch.GetDocument(d));
                        output.WriteLine("Document {0}: exported", d + 1);
                    }
                    catch (Exception ex)
                    {
                        result = ReleaseResult.Failed;
                        output.WriteLine("Document {0}: {1}", d + 1, ex.Message);
                    }
                script.EndBatch(batch, batchHandle, result);
            }
            catch (Exception ex)
            {
                result = ReleaseResult.Failed;
                output.WriteLine(ex.Message);
            }
            finally
            {
                script.EndRelease(handle, result);
            }
            return result == ReleaseResult.Succeeded ? 0 : 1;
        }
    }

    public class Application : IApplication { public string SerialNumber => "HOST-STAND-IN-0001"; }

    public class IndexField : IIndexField { public string Label { get; set; } }

    public class Page : IPage
    {
        private readonly string m_File;
        public Page(string file) { m_File = file; }
        public Image GetImage() { return new Bitmap(m_File); }
    }

    public class Document : IDocument
    {
        private readonly Batch m_Batch;
        private readonly string[] m_Pages, m_Values;

        public Document(Batch batch, int number, string line)
        {
            m_Batch = batch;
            Number = number;
            string[] cells = line.Split(';');
            m_Pages = cells[0].Split('+').Select(page => Path.Combine(batch.Folder, page.Trim())).ToArray();
            m_Values = cells.Skip(1).ToArray();
        }

        public int Number { get; }
        public int PageCount => m_Pages.Length;
        public IPage GetPage(int index) { return new Page(m_Pages[index]); }
        public int IndexDataCount => m_Batch.IndexFields.Length;
        public string GetIndexDataValue(int index) { return index >= 0 && index < m_Values.Length ? m_Values[index] : null; }
        public string GetIndexDataValue(string label) { return GetIndexDataValue(Array.FindIndex(m_Batch.IndexFields, field => field.Label == label)); }
    }

    /// <summary>A batch folder, named as the batch; also the job whose index fields index.csv names.</summary>
    public class Batch : IBatch, IJob
    {
        private readonly Document[] m_Documents;

        public Batch(string folder)
        {
            Folder = Path.GetFullPath(folder);
            string[] lines = File.ReadAllLines(Path.Combine(Folder, "index.csv")).Where(line => line.Trim().Length > 0).ToArray();
            IndexFields = lines[0].Split(';').Skip(1).Select(label => new IndexField { Label = label }).ToArray();
            m_Documents = lines.Skip(1).Select((line, d) => new Document(this, d + 1, line)).ToArray();
        }

        public string Folder { get; }
        public string Name => Path.GetFileName(Folder.TrimEnd(Path.DirectorySeparatorChar));
        public IIndexField[] IndexFields { get; }
        public int DocumentCount => m_Documents.Length;
        public IDocument GetDocument(int index) { return m_Documents[index]; }
    }

    /// <summary>Stand-in for the host's PDF renderer: one JPEG image a page.</summary>
    public class PdfConverter : IExporter, IDocumentOutputConverter
    {
        public Guid Id => new Guid("{2B1F36CB-D295-45c4-85CB-11D743DFDBE4}");
        public string Name => "PDF (image only)";
        public string DefaultExtension => "pdf";

        public void Convert(IDocument document, string fileName)
        {
            var offsets = new List<long>();
            using (var pdf = new FileStream(fileName, FileMode.Create))
            {
                void Write(byte[] bytes) { pdf.Write(bytes, 0, bytes.Length); }
                void Object(string dictionary, byte[] stream)
                {
                    offsets.Add(pdf.Position);
                    Write(Encoding.ASCII.GetBytes(offsets.Count + " 0 obj\n" + dictionary + (stream == null ? "" : "\nstream\n")));
                    if (stream != null)
                    {
                        Write(stream);
                        Write(Encoding.ASCII.GetBytes("\nendstream"));
                    }
                    Write(Encoding.ASCII.GetBytes("\nendobj\n"));
                }
                Write(Encoding.ASCII.GetBytes("%PDF-1.4\n"));
                Object("<< /Type /Catalog /Pages 2 0 R >>", null);
                Object("<< /Type /Pages /Count " + document.PageCount + " /Kids [" + string.Join(" ", Enumerable.Range(0, document.PageCount).Select(p => (3 + 3 * p) + " 0 R")) + "] >>", null);
                for (int p = 0; p < document.PageCount; p++)
                    using (Image image = document.GetPage(p).GetImage())
                    using (var jpeg = new MemoryStream())
                    {
                        image.Save(jpeg, ImageFormat.Jpeg);
                        string size = string.Format("{0:0} {1:0}", image.Width * 72 / image.HorizontalResolution, image.Height * 72 / image.VerticalResolution);
                        byte[] content = Encoding.ASCII.GetBytes(size.Replace(" ", " 0 0 ") + " 0 0 cm /Im0 Do");
                        Object("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + size + "] /Resources << /XObject << /Im0 " + (4 + 3 * p) + " 0 R >> >> /Contents " + (5 + 3 * p) + " 0 R >>", null);
                        Object("<< /Type /XObject /Subtype /Image /Width " + image.Width + " /Height " + image.Height + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + jpeg.Length + " >>", jpeg.ToArray());
                        Object("<< /Length " + content.Length + " >>", content);
                    }
                long xref = pdf.Position;
                Write(Encoding.ASCII.GetBytes("xref\n0 " + (offsets.Count + 1) + "\n0000000000 65535 f \n" + string.Concat(offsets.Select(offset => offset.ToString("D10") + " 00000 n \n"))
                    + "trailer\n<< /Size " + (offsets.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n"));
            }
        }
    }
}
