using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using CB.Common;
using CB_SharePoint.SharePoint;
using CB_SharePoint.SharePoint.Online;
using CB_SharePoint_3._3;
using Xunit;

/// <summary>
/// Each job of the connector, run as the host stand-in runs it, against the SharePoint server
/// stand-in started on a free port with a store folder of its own.
/// </summary>
public class ExportConnectorTests : IDisposable
{
    /// <summary>
    /// Shared by settings and assertions: IndexFieldMapping is keyed by these column IDs, and the
    /// content type is chosen by this ID.
    /// </summary>
    private const string InvoiceId = "0x010100A1B2C3D4E5F60718293A4B5C6D7E8F9001", TitleId = "{fa564e0f-0c70-4ab9-b863-0177e6ddd247}",
        DateId = "{5b1f4a2e-3c6d-4e8f-9a0b-1c2d3e4f5a6b}", AmountId = "{6c2a5b3f-4d7e-4f90-8b1c-2d3e4f5a6b7c}";
    private static readonly Guid PdfId = new Guid("{2B1F36CB-D295-45c4-85CB-11D743DFDBE4}");
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, which Dispose
    /// deletes after the server stops.
    /// </summary>
    private readonly string m_Temp = Path.Combine(Path.GetTempPath(), "sp-test-" + Guid.NewGuid().ToString("N"));
    private SharePointServer.SharePointServer m_Server;

    public ExportConnectorTests() { m_Server = Start(0); }

    public void Dispose()
    {
        m_Server.Dispose();
        Directory.Delete(m_Temp, true);
    }

    private SharePointServer.SharePointServer Start(int firstUploadDelay)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return new SharePointServer.SharePointServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.xml"), Path.Combine(m_Temp, "store"), port, firstUploadDelay);
    }

    /// <summary>
    /// The server stores a list's files under the last segment of its root folder, here Shared
    /// Documents, at the document name plus extension, such as B1/ACME/00000001.pdf.
    /// </summary>
    private string Stored(string path) { return Path.Combine(m_Temp, "store", "Shared Documents", path); }

    private string Settings(Action<SharePointSettings> change = null)
    {
        // An empty stream reads back as default settings, which are then overridden; every call
        // writes the same settings.bin and replaces the previous one.
        SharePointSettings settings = SharePointSettings.Deserialize("SharePoint", new MemoryStream());
        settings.Url = m_Server.Url;
        settings.UserName = "alice";
        settings.Password = "secret";
        settings.Library = new Library("Documents", "{3f2a6c1e-8b4d-4e6a-9c2f-1d5e7b9a0c34}", Library.ListBaseType.DocumentLibrary);
        settings.ContentType = new ContentType("Invoice", InvoiceId);
        // For batch B1, document 1 and first index value ACME, this gives B1/ACME/00000001,
        // because the pattern code reads IndexField[n] as indexValues[n - 1], here Customer.
        settings.DocumentName = "<BatchName>\"/\"<IndexField[1]>\"/\"<DocNumberWithZero[8]>";
        settings.DateFormat = "MM/DD/YYYY";
        settings.IndexFieldMapping = new Dictionary<string, string> { [TitleId] = "Title", [DateId] = "Date", [AmountId] = "Amount" };
        change?.Invoke(settings);
        string file = Path.Combine(m_Temp, "settings.bin");
        using (Stream output = File.Create(file))
            settings.Serialize("SharePoint", output);
        return file;
    }

    private static SharePointSettings Read(string file)
    {
        using (Stream input = File.OpenRead(file))
            return SharePointSettings.Deserialize("SharePoint", input);
    }

    /// <summary>A batch folder B1, each document one white page with index values "Customer;Title;Date;Amount;Type".</summary>
    private string Batch(params string[] documents)
    {
        // Always the folder B1, so a second call within one test overwrites the page and index
        // file.
        string batch = Path.Combine(m_Temp, "B1");
        Directory.CreateDirectory(batch);
        using (var page = new Bitmap(240, 120))
        {
            using (Graphics graphics = Graphics.FromImage(page))
                graphics.Clear(Color.White);
            page.Save(Path.Combine(batch, "p.png"), ImageFormat.Png);
        }
        // Every document points at the same page, p.png; the header's labels other than Pages are
        // the index fields the host and the setup dialog see.
        File.WriteAllLines(Path.Combine(batch, "index.csv"), new[] { "Pages;Customer;Title;Date;Amount;Type" }.Concat(documents.Select(values => "p.png;" + values)));
        return batch;
    }

    private string Release(string settings, params string[] documents)
    {
        var output = new StringWriter();
        Host.Program.Release(settings, Batch(documents), output);
        return output.ToString();
    }

    [Fact]
    public void SettingsRoundTripAndFallBackToDefaults()
    {
        // Timeout and ContentTypeField are moved off their defaults, so reading them back proves
        // they were written.
        SharePointSettings read = Read(Settings(settings => { settings.Timeout = 7; settings.ContentTypeField = "Type"; }));
        Assert.Equal(new object[] { m_Server.Url, "secret", 7, "Invoice", InvoiceId, "Type", "Date", "MM/DD/YYYY" },
            new object[] { read.Url, read.Password, read.Timeout, read.ContentType.Name, read.ContentType.Id, read.ContentTypeField, read.IndexFieldMapping[DateId], read.DateFormat });

        // A stream cut short resets even what was read before the failure.
        var cut = new MemoryStream(File.ReadAllBytes(Path.Combine(m_Temp, "settings.bin")).Take(60).ToArray());
        read = SharePointSettings.Deserialize("SharePoint", cut);
        Assert.Equal(new object[] { "", 100, PdfId, "<BatchName>\"/\"<DocNumberWithZero[8]>", "YYYYMMDD", 0 },
            new object[] { read.Url, read.Timeout, read.FileType, read.DocumentName, read.DateFormat, read.IndexFieldMapping.Count });
    }

    [Theory]
    [InlineData(0, 100, false)]
    [InlineData(1, 30, true)]
    public void OlderSettingsLayoutsAreRead(int version, int timeout, bool log)
    {
        var stream = new MemoryStream();
        using (var serializer = new Serializer(stream))
        {
            serializer.Write(version);
            serializer.Write("http://sp/sites/a");
            serializer.Write(true);
            serializer.Write("bob");
            serializer.WritePassword("pw");
            serializer.Write("CORP");
            // Only version 1 carries the timeout and log flag after the domain; for version 0 the
            // reader must fall back to 100 and false, as the inline data expects.
            if (version == 1)
            {
                serializer.Write(30);
                serializer.Write(true);
            }
            serializer.Write(PdfId);
            new Library("Docs", "{1}", Library.ListBaseType.DocumentLibrary).Serialize(serializer);
            serializer.Write("<BatchName>");
            new ContentType("Invoice", InvoiceId).Serialize(serializer);
            serializer.Write(1);
            serializer.Write(TitleId);
            serializer.Write("Title");
            serializer.Write("DD.MM.YYYY");
        }
        stream.Position = 0;
        SharePointSettings read = SharePointSettings.Deserialize("SharePoint", stream);
        // Neither old layout holds a content type field, so it reads back empty.
        Assert.Equal(new object[] { "http://sp/sites/a", true, "pw", "CORP", timeout, log, "Docs", "Invoice", "", "Title", "DD.MM.YYYY" },
            new object[] { read.Url, read.Connected, read.Password, read.Domain, read.Timeout, read.Log, read.Library.Name, read.ContentType.Name, read.ContentTypeField, read.IndexFieldMapping[TitleId], read.DateFormat });
    }

    /// <summary>Runs the host's setup while a timer works the dialog as a user would.</summary>
    private void Setup(string file, string batch, Action<Form> work)
    {
        Exception failure = null;
        // A Windows Forms timer ticks on this thread only while a message loop runs, which the
        // modal dialog inside Setup supplies. The first tick that finds a visible form stops the
        // timer, so the form is worked exactly once.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (sender, e) =>
        {
            Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible);
            if (form == null)
                return;
            timer.Stop();
            // A failure cancels the dialog so Setup returns instead of waiting for a user; the
            // exception is rethrown once Setup is back.
            try { work(form); }
            catch (Exception ex) { failure = ex; form.DialogResult = DialogResult.Cancel; }
        };
        timer.Start();
        Host.Program.Setup(file, batch);
        timer.Dispose();
        if (failure != null)
            throw failure;
    }

    /// <summary>
    /// Searches nested controls too; Single fails the test when the name matches no control or more
    /// than one.
    /// </summary>
    private static T Find<T>(Form form, string name) where T : Control { return (T)form.Controls.Find(name, true).Single(); }

    private static string[] Items(ComboBox box) { return box.Items.Cast<object>().Select(item => item.ToString()).ToArray(); }

    [Fact]
    public void SetupDialogConnectsAndKeepsChoicesOnOkOnly()
    {
        string file = Path.Combine(m_Temp, "setup.bin"), batch = Batch("ACME;T;01/02/2026;1;Invoice");
        Setup(file, batch, form =>
        {
            Find<TextBox>(form, "Url").Text = m_Server.Url;
            Find<TextBox>(form, "UserName").Text = "alice";
            Find<TextBox>(form, "Password").Text = "secret";
            Find<Button>(form, "Connect").PerformClick();
            ComboBox library = Find<ComboBox>(form, "Library"), contentType = Find<ComboBox>(form, "ContentType");
            // Connecting fills the library box from the server's lists; choosing a library then
            // fills the content types of that list.
            Assert.Equal(new[] { "Documents" }, Items(library));
            library.SelectedIndex = 0;
            Assert.Equal(new[] { "Document", "Invoice" }, Items(contentType));
            contentType.SelectedIndex = 1;
            Assert.Equal(new[] { "", "Customer", "Title", "Date", "Amount", "Type" }, Items(Find<ComboBox>(form, "ContentTypeField")));
            DataGridView mapping = Find<DataGridView>(form, "Mapping");
            // Rows show the content type's columns by display name; the third row, Title, is
            // mapped here to the Title index field.
            Assert.Equal(new[] { "Amount", "Document Date", "Title" }, mapping.Rows.Cast<DataGridViewRow>().Select(row => (string)row.Cells[0].Value));
            mapping.Rows[2].Cells[1].Value = "Title";
            Find<Button>(form, "OK").PerformClick();
        });
        SharePointSettings read = Read(file);
        // Columns left unmapped are stored with an empty label, and the file type stays at the PDF
        // default.
        Assert.Equal(new object[] { true, m_Server.Url, "secret", "Documents", "Invoice", "Title", "", PdfId },
            new object[] { read.Connected, read.Url, read.Password, read.Library.Name, read.ContentType.Name, read.IndexFieldMapping[TitleId], read.IndexFieldMapping[DateId], read.FileType });

        // Reopened, it reconnects so the stored choices show; Cancel drops the change.
        Setup(file, batch, form =>
        {
            Assert.Equal("Invoice", Find<ComboBox>(form, "ContentType").Text);
            Assert.Equal("Title", Find<DataGridView>(form, "Mapping").Rows[2].Cells[1].Value);
            Find<TextBox>(form, "Url").Text = "http://127.0.0.1:1/sites/other";
            Find<Button>(form, "Cancel").PerformClick();
        });
        Assert.Equal(m_Server.Url, Read(file).Url);

        // Connect's error log in a folder that takes no new file, even for root, gives up with the error.
        var logging = System.Threading.Tasks.Task.Run(() => Record.Exception(() => LogException.WriteException("/proc", new Exception("refused"))));
        Assert.True(logging.Wait(5000));
        Assert.NotNull(logging.Result);
    }

    [Fact]
    public void ExportsDocumentsIntoNewFoldersWithConvertedValues()
    {
        CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        // In German culture 1.234,5 means 1234.5, so the stored 1234.5 shows the amount was read
        // in the current culture and written in invariant form. The finally block restores the
        // thread's culture for later tests.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
        string output;
        try { output = Release(Settings(), "ACME;Offer;03/15/2026;1.234,5;", "Beta;Order;12/01/2025;7;"); }
        finally { Thread.CurrentThread.CurrentCulture = culture; }

        // Carriage returns are removed so the comparison holds for either line ending.
        Assert.Equal("Document 1: exported\nDocument 2: exported\n", output.Replace("\r", ""));
        Assert.StartsWith("%PDF-", File.ReadAllText(Stored("B1/Beta/00000002.pdf")));
        // Neither customer folder existed, so the connector created them. Fields are sorted by
        // name so their sending order doesn't matter; 03/15/2026 read as MM/DD/YYYY is stored as
        // 2026-03-15T00:00:00.000.
        XElement item = XElement.Load(Stored("B1/ACME/00000001.pdf.item.xml"));
        Assert.Equal(new[] { "Invoice", "1234.5", "2026-03-15T00:00:00.000", "Offer" },
            new[] { (string)item.Attribute("ContentType") }.Concat(item.Elements().OrderBy(field => (string)field.Attribute("Name")).Select(field => field.Value)));
    }

    [Fact]
    public void ContentTypeComesFromAnIndexField()
    {
        // Each document's Type value names its content type. Memo is not one of the list's types,
        // so only that document fails, and it leaves no file, so the type is resolved before
        // upload.
        string output = Release(Settings(settings => settings.ContentTypeField = "Type"), "ACME;A;01/02/2026;1;Document", "ACME;B;01/02/2026;2;Memo");
        Assert.Equal("Document 1: exported\nDocument 2: Content type not found: Memo\n", output.Replace("\r", ""));
        Assert.Equal("Document", (string)XElement.Load(Stored("B1/ACME/00000001.pdf.item.xml")).Attribute("ContentType"));
        Assert.False(File.Exists(Stored("B1/ACME/00000002.pdf")));
    }

    [Fact]
    public void DemoModeRefusesLargeBatchesAndStampsPages()
    {
        // Eleven documents exceed the ten-document limit, so the whole batch is refused and not
        // even the batch folder reaches the store.
        string output = Release(Settings(), Enumerable.Repeat("ACME;A;01/02/2026;1;", 11).ToArray());
        Assert.StartsWith("You are currently running in demonstration mode, only batches containing up to 10 documents or a total of 100 images can be exported.", output);
        Assert.False(Directory.Exists(Stored("B1")));

        Release(Settings(), "ACME;A;01/02/2026;1;");
        byte[] pdf = File.ReadAllBytes(Stored("B1/ACME/00000001.pdf"));
        // Finds the first JPEG start-of-image marker, FF D8, to decode the embedded page image
        // straight from the PDF bytes.
        int jpeg = Enumerable.Range(0, pdf.Length - 1).First(i => pdf[i] == 0xFF && pdf[i + 1] == 0xD8);
        using (var page = new Bitmap(new MemoryStream(pdf, jpeg, pdf.Length - jpeg)))
            Assert.Contains(Enumerable.Range(0, page.Width * page.Height).Select(p => page.GetPixel(p % page.Width, p / page.Width)),
                pixel => pixel.R > 200 && pixel.G < 80 && pixel.B < 80);
    }

    [Fact]
    public void UploadTimeoutIsLoggedAndRetriedOnceOtherFailuresRethrown()
    {
        // The server's first upload now pauses six seconds, longer than the three-second timeout
        // set below.
        m_Server.Dispose();
        m_Server = Start(6);
        string logRoot = Utilities.GetSpecialName(Utilities.SpecialName.ExportLogDirectory, "SharePoint");
        // The first upload times out and is retried. The second date, 2026-01-02, does not fit
        // MM/DD/YYYY, so parsing throws and that error is reported without a retry.
        string output = Release(Settings(settings => settings.Timeout = 3), "ACME;A;01/02/2026;1;", "ACME;B;2026-01-02;1;");

        Assert.Equal("Document 1: exported\nDocument 2: String was not recognized as a valid DateTime.\n", output.Replace("\r", ""));
        Assert.True(File.Exists(Stored("B1/ACME/00000001.pdf")));
        // Max picks the log folder with the greatest name under the log root.
        string[] log = Directory.GetFiles(Directory.GetDirectories(logRoot).Max()).Select(Path.GetFileName).ToArray();
        // Each name loses a fixed 24-character prefix and 4-character ending, leaving the event
        // text. Sorting on the full names lets the prefixes set the order, which differs from the
        // event texts' own alphabetical order.
        Assert.Equal(new[] { "Upload Timeout, reconnect and retry", "Retry succeeded", "Upload failed" }, log.OrderBy(name => name).Select(name => name.Substring(24, name.Length - 28)));
    }

    [Theory]
    [InlineData("password", "Invalid user name or password.")]
    [InlineData("site", "No SharePoint server found at this URL.")]
    [InlineData("library", "No library selected in the export setup dialog box.")]
    [InlineData("label", "Express index field 'Total', as defined in the export setup dialog box, does not exist.")]
    [InlineData("column", "Invalid 'Index Fields' mapping. See in the export setup dialog box.")]
    public void ErrorsTellTheUserWhatIsWrong(string fault, string message)
    {
        string settings = Settings(s =>
        {
            switch (fault)
            {
                case "password": s.Password = "wrong"; break;
                // The server answers only under its own site path, so another site's URL gets 404.
                case "site": s.Url = s.Url.Replace("/sites/demo", "/sites/other"); break;
                // An empty Library stands for no library chosen.
                case "library": s.Library = new Library(); break;
                case "label": s.IndexFieldMapping[AmountId] = "Total"; break;
                case "column": s.IndexFieldMapping["{00000000-0000-0000-0000-000000000001}"] = "Title"; break;
            }
        });
        Assert.Equal(message, Release(settings, "ACME;A;01/02/2026;1;").Trim());
    }

    [Fact]
    public void OnlineSignInIsOnlyForOnlineSites()
    {
        // The loopback host is not an online site, so OnlineHelper's constructor throws;
        // SharePointConnector still connects to the same URL.
        Exception refused = Assert.ThrowsAny<Exception>(() => new OnlineHelper(new Uri(m_Server.Url), "alice", "secret"));
        Assert.Equal("Not a SharePoint Online site: 127.0.0.1", refused.Message);
        Assert.True(new SharePointConnector(new Uri(m_Server.Url), "alice", "secret", "", 10).Connected);
    }

    [Fact]
    public void IdentityForTheHostAndInstaller()
    {
        var connector = new ExportConnector();
        Assert.Equal(new Guid("07f9ca4f-66a0-418b-b4c9-7d834d856008"), connector.Id);
        Assert.True(connector.IsSupported(connector.WorkingMode));
        // The CB.Id entry starts with 0, then the connector's ID, its display name and its short
        // name.
        Assert.Equal(new[] { "0", connector.Id.ToString(), "SharePoint (Server & Online)", "SharePoint" }, connector.ProductInfos(new Dictionary<string, string[]>())["CB.Id"].Take(4));
    }
}
