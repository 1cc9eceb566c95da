/*
 * Exports each document of a job to a SharePoint document library as one converted file with
 * mapped metadata. The host calls StartRelease first, which loads license state, checks settings,
 * picks the file type converter and calls Connect. StartBatch then applies the demonstration-mode
 * limits. Release(IDocument) runs once per document: it converts the document to a temporary file,
 * builds the server path and metadata, and uploads it, reconnecting and retrying once on a
 * timeout. EndRelease closes the connection and the temporary directory. The fields set in
 * StartRelease and Connect are shared state that Release depends on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CB;
using CB.Common;
using DevExpress.LookAndFeel;
using Kofax.Eclipse.Base;
using CB_SharePoint.SharePoint;
using CB_ProductInfo;

namespace CB_SharePoint_3._3 {
    /// <summary>
    /// Id does not read this class-level attribute; it reads the GuidAttribute of the assembly.
    /// </summary>
    [Guid("0F7311C6-FF6E-46b0-9130-3E9B9421FEFD"), ComVisible(true)]
    public class ExportConnector : IReleaseScript2, ICbProductInfo
    {
        /// <summary>
        /// Demonstration-mode limits checked in StartBatch. A batch with more than 10 documents or
        /// more than 100 pages in total is refused; exactly 10 documents and 100 pages still pass.
        /// </summary>
        private const int MaxiDocuments = 10;
        private const int MaxiPages = 100;
        /// <summary>
        /// Set in StartRelease from the license check. When false, StartBatch enforces the limits
        /// above and Release wraps each document in a StampedDocument.
        /// </summary>
        private bool m_Activated;
        private SharePointSettings m_Settings;
        private string m_LibraryRootFolder;
        private IDocumentOutputConverter m_FileTypeConverter;
        private IBatch m_Batch;
        private DateTime m_ExportStart;
        /// <summary>
        /// Rebuilt for each document in Release; it holds that document's index values, in index
        /// order, for evaluating the document name.
        /// </summary>
        private List<string> m_IndexFieldValues;
        private IIndexField[] m_IndexFields;
        /// <summary>
        /// Index fields of the fixed content type. Connect fills this only when no ContentTypeField
        /// is configured; otherwise Release looks the fields up for each document.
        /// </summary>
        private IndexField[] m_ContentTypeIndexFields;
        /// <summary>
        /// Content types of the library. Connect loads them only when ContentTypeField is set, and
        /// Release searches them by name.
        /// </summary>
        private ContentType[] m_ContentTypes;
        private SharePointConnector m_Connector;
        /// <summary>
        /// Created on the first upload failure in Release and reused after that.
        /// </summary>
        private Log m_Log;

        internal static string StringId { get {return "SharePoint"; } }
        /// <summary>
        /// Returns the value of the assembly-level GuidAttribute from the assembly that defines the
        /// runtime type, so that attribute must be present.
        /// </summary>
        public Guid Id { get { return new Guid(((GuidAttribute)Attribute.GetCustomAttribute(Assembly.GetAssembly(GetType()), typeof(GuidAttribute), false)).Value);} }
        public string Name { get { return "SharePoint (Server & Online)"; } }
        public string Description { get { return "Export to SharePoint"; } }
        /// <summary>
        /// Only job mode is supported: whole documents go to Release(IDocument), and the page-level
        /// callbacks below throw.
        /// </summary>
        public ReleaseMode WorkingMode { get { return ReleaseMode.Job; } }
        public bool IsSupported(ReleaseMode mode) { return mode == WorkingMode; }
        /// <summary>
        /// Replaces m_Settings entirely. SerializeSettings and Setup dereference m_Settings, so
        /// this must run before either of them.
        /// </summary>
        public void DeserializeSettings(Stream input) { m_Settings = SharePointSettings.Deserialize(StringId, input);}
        public void SerializeSettings(Stream output) { m_Settings.Serialize(StringId, output);}

        /// <summary>
        /// Records the batch and the export start time, which Release passes to document name
        /// evaluation, then applies demonstration mode when not activated. Returns null as the
        /// batch handle.
        /// </summary>
        public object StartBatch(IBatch batch)
        {
            m_Batch = batch;
            m_ExportStart = DateTime.Now;
            if (!m_Activated)
            {
                // The expiry notice is put in front of both the limit error and the confirmation
                // prompt.
                string msg = ExportConnectorSettings.Instance.IsExpired ? "Your Activation Code has expired. " : "";

                // Example: 11 documents, or 10 documents with 101 pages in total, exceed the
                // limits and abort the batch with an exception.
                if (MaxiDocuments < batch.DocumentCount || MaxiPages < CB.Common.Utilities.BatchPageCount(batch))
                {
                    string msg1 = string.Format("You are currently running in demonstration mode, only batches containing up to {0} documents or a total of {1} images can be exported." + Environment.NewLine +
                                                "Please delete some documents or images and try again.", MaxiDocuments, MaxiPages);
                    // The activation hint is added only when an ExpressId is present.
                    string msg2 = string.IsNullOrEmpty(ExportConnectorSettings.Instance.ExpressId) ? "" : Environment.NewLine +
                                                "To switch the selected export connector to production mode, click 'Activate...' in the export setup dialog.";
                    throw new Exception(msg + msg1 + msg2);
                }
                else
                {
                    string msg1 = string.Format("Do you want to export batch {0}?", batch.Name);
                    // The prompt appears only when an activation code exists, and any answer other
                    // than Yes aborts the batch. Without an activation code, a batch within the
                    // limits exports with no prompt.
                    if (!string.IsNullOrEmpty(ExportConnectorSettings.Instance.ActivationCode) &&
                        DialogResult.Yes != CB.Common.SupraMessageBox.Show (UserLookAndFeel.Default, msg + "You are currently running in demonstration mode, a stamp may be applied to some or all images." + Environment.NewLine + Environment.NewLine + msg1, Name))
                        throw new Exception("Export cancelled by user.");
                }
            }

            return null;
        }

        public void Release(IDocument nullFieldDocument)
        {
            // The host document is wrapped in NoNullFieldDocument, and a StampedDocument layer
            // goes on top when not activated, so the converter sees the stamped version.
            IDocument nnDoc = new NoNullFieldDocument(nullFieldDocument);
            IDocument doc = m_Activated ? nnDoc : new StampedDocument(nnDoc);
            // Convert document to given file and type
            string sFile = TempDirectory.NewShortFileName("." + ((IExporter)m_FileTypeConverter).DefaultExtension);
            m_FileTypeConverter.Convert(doc, sFile);
            try
            {
                m_IndexFieldValues = new List<string>();
                // Index values are collected by position for the name template; any failure while
                // reading them is reported as an invalid document name.
                for (int f = 0; f < doc.IndexDataCount; f++)
                {
                    string value = doc.GetIndexDataValue(f);
                    m_IndexFieldValues.Add(value);
                }
            }
            catch (Exception) { throw new Exception("Invalid document name."); }

            string serverpath;
            try
            {
                // Example: root folder "Root", a template that evaluates to "Batch1/0001", and
                // extension "pdf" give "Root/Batch1/0001.pdf".
                serverpath = m_LibraryRootFolder + "/" + EvaluateDocumentName.Instance.Evaluate(m_Settings.DocumentName, m_Batch.Name, m_ExportStart, doc.Number, doc.PageCount, DateTime.Now, m_IndexFieldValues) + "." + ((IExporter)m_FileTypeConverter).DefaultExtension;
            }
            catch (Exception) { throw new Exception("Invalid document name."); }
            Dictionary<string,string>indexFields = new Dictionary<string, string>();
            // Each key is a SharePoint field Id and each value a job index field label. Entries
            // with an empty label are skipped, and a null document value leaves that field out of
            // the upload.
            foreach (KeyValuePair<string, string> pair in m_Settings.IndexFieldMapping)
                if (!string.IsNullOrEmpty(pair.Value))
                {
                    string value = doc.GetIndexDataValue(pair.Value);
                    if (value != null)
                        indexFields.Add(pair.Key, value);
                }
            IndexField[] ctIndexFields = m_ContentTypeIndexFields;
            ContentType ct = m_Settings.ContentType;
            // With a content type field configured, each document picks its content type by the
            // exact name held in that index field. The field list for that type is then fetched,
            // and the mapping checked again, for every document.
            if (!string.IsNullOrEmpty(m_Settings.ContentTypeField))
            {
                string contentTypeName = doc.GetIndexDataValue(m_Settings.ContentTypeField);
                ct = m_ContentTypes.FirstOrDefault(contentType => contentType.Name == contentTypeName);
                if (ct == null) {
                    throw new Exception("Content type not found: " + contentTypeName);
                }
                ctIndexFields = CheckContentTypeIndexFields(ct);
            }
            // start times the first upload and is later reset to time the reconnect and retry for
            // the log.
            DateTime start = DateTime.Now;
            FileInfo file = new FileInfo(sFile);
            long length = file.Length;
            try
            {
                m_Connector.UploadFile(sFile, m_Settings.Library, m_LibraryRootFolder, ct, serverpath, ctIndexFields, indexFields, m_Settings.DateFormat);
            }
            catch (Exception exce)
            {
                // The log folder is resolved and the Log created only on the first failure.
                if (m_Log == null) {
                    string folder = Utilities.GetSpecialName(Utilities.SpecialName.ExportLogDirectory, StringId);
                    m_Log = new Log(folder);
                }
                // Only an exception whose message contains the timeout text is retried. Any other
                // failure is logged and rethrown unchanged.
                if (!exce.Message.Contains("The operation has timed out")) {
                    m_Log.Write("Upload failed", FormatSpan(DateTime.Now - start) + ": " + exce.GetType() + ", " + exce.Message);
                    throw;
                }
                else {
                    m_Log.Write("Upload Timeout, reconnect and retry", FormatSpan(DateTime.Now - start) + ": " + exce.GetType() + ", " + exce.Message);
                    // phase records which retry step failed, so the log entry names it.
                    string phase;
                    try {
                        // Closing the timed-out connection can itself fail; that failure is logged
                        // and ignored so the reconnect still runs.
                        m_Connector.Close( );
                    }catch (Exception ex) {
                        m_Log.Write("Close failed", ex.Message); // Ignore
                    }
                    phase = "Reconnect";
                    start = DateTime.Now;
                    try {
                        // Connect replaces m_Connector and reloads the root folder and content
                        // type data before the single re-upload; if that succeeds, the method
                        // returns normally.
                        Connect();
                        phase = "Re-upload";
                        m_Connector.UploadFile(sFile, m_Settings.Library, m_LibraryRootFolder, ct, serverpath, ctIndexFields, indexFields, m_Settings.DateFormat);
                        m_Log.Write("Retry succeeded", FormatSpan(DateTime.Now - start));
                        return;
                    }catch (Exception ex) {
                        m_Log.Write(phase + " failed", FormatSpan(DateTime.Now - start) + ": " + ex.GetType() + ", " + ex.Message);
                    }
                    // Rethrows the original timeout exception; the exception from the retry is
                    // only logged.
                    throw; // Giving up.
                }
            }
        }
        /// <summary>
        /// Example: 1 h 2 min 3.045 s gives "1:02:03.045". Whole days are not shown.
        /// </summary>
        private static string FormatSpan(TimeSpan span) {
            return string.Format("{0}:{1:00}:{2:00}.{3:000}", span.Hours, span.Minutes, span.Seconds, span.Milliseconds);
        }

        /// <summary>
        /// Page-level callbacks are not expected in job mode, so each of these throws with the
        /// connector name.
        /// </summary>
        public object StartDocument(IDocument doc)
        {
            throw new Exception(string.Format("Multipage connector is called like a single-page one: {0}", Name));
        }

        public void Release(IPage page)
        {
            throw new Exception(string.Format("Multipage connector is called like a single-page one: {0}", Name));
        }

        public void EndDocument(IDocument doc, object handle, ReleaseResult result)
        {
            throw new Exception(string.Format("Multipage connector is called like a single-page one: {0}", Name));
        }

        public void EndBatch(IBatch batch, object handle, ReleaseResult result)
        {
        }

        /// <summary>
        /// Closes and clears the connector if one is open. The finally block closes the temporary
        /// directory even when Close throws.
        /// </summary>
        public void EndRelease(object handle, ReleaseResult result)
        {
            try
            {
                if (m_Connector != null)
                {
                    m_Connector.Close();
                    m_Connector = null;
                }
            }
            finally
            {
                TempDirectory.Close();
            }
        }

        public void Setup(System.Collections.Generic.IList<IExporter> exporters, IJob job, System.Collections.Generic.IDictionary<string, string> releaseData, IApplication licenseData)
        {
            // Delegates to the settings object, which shows the setup dialog.
            m_Settings.Setup(StringId, exporters, job, releaseData, licenseData);
        }

        /// <summary>
        /// Clears the connection, converter and content type list so that StartRelease and Connect
        /// rebuild them.
        /// </summary>
        public void CustomizeSettings(System.Collections.Generic.IList<IExporter> exporters, IJob job, IApplication licenseData)
        {
            m_Connector = null;
            m_FileTypeConverter = null;
            m_ContentTypes = null;
        }

        /// <summary>
        /// Order matters: license state and m_IndexFields are set before Connect, which reads
        /// m_IndexFields, and the temporary directory is opened before Release creates files in it.
        /// </summary>
        public object StartRelease(System.Collections.Generic.IList<IExporter> exporters, IIndexField[] indexFields, IDictionary<string, string> releaseData, IApplication licenseData)
        {
            ExportConnectorSettings.CreateInstance(StringId, licenseData.SerialNumber, Utilities.LicenseLevel (licenseData));
            m_Activated = ExportConnectorSettings.Instance.CheckActivated();
            m_IndexFields = indexFields;
             TempDirectory.Open(StringId, 709999999);
             // An empty library name, document name or content type name stops the release before
             // any connection is made.
             if (string.Empty == m_Settings.Library.Name)
                 throw new Exception("No library selected in the export setup dialog box.");
             if (string.Empty == m_Settings.DocumentName)
                 throw new Exception("No document name defined in the export setup dialog box.");
             if (string.Empty == m_Settings.ContentType.Name)
                 throw new Exception("No contentType selected in the export setup dialog box.");

             // The converter is the exporter whose Id equals the configured FileType. If none
             // matches, or the match is not an IDocumentOutputConverter, the release fails.
             foreach (IExporter exporter in exporters)
                 if (exporter.Id == m_Settings.FileType)
                {
                    m_FileTypeConverter = exporter as IDocumentOutputConverter;
                    break;
                }
             if (m_FileTypeConverter == null)
                 throw new Exception("Cannot find file type converter.");
             // Returns true as the release handle once the connection succeeds.
             Connect();
             return true;
        }

        /// <summary>
        /// Builds a new connection from the stored settings and caches the library root folder. It
        /// then prepares for one of two modes: a content type per document (the type list is
        /// loaded) or one fixed type (its fields are checked now).
        /// </summary>
        private void Connect() {
            m_Connector = new SharePointConnector(new Uri(m_Settings.Url), m_Settings.UserName, m_Settings.Password, m_Settings.Domain, m_Settings.Timeout);
            m_LibraryRootFolder = m_Connector.RootFolder(m_Settings.Library);
            // Any failure after connecting closes the new connection before the exception
            // propagates.
            try {
                if (!string.IsNullOrEmpty(m_Settings.ContentTypeField)) { // Means: Automatically get value
                    // The configured field must match the Label of one of the job's index fields.
                    IIndexField indexField = m_IndexFields.FirstOrDefault(field => field.Label == m_Settings.ContentTypeField);
					if (indexField == null)
						throw new Exception ("Express index field '" + m_Settings.ContentTypeField + "', as defined for the content type in the export setup dialog box, does not exist.");
                    // Read in list of content types
                    m_ContentTypes = m_Connector.GetContentTypes(m_Settings.Library);
                }
                else
                    m_ContentTypeIndexFields = CheckContentTypeIndexFields(m_Settings.ContentType);
            }
            catch { m_Connector.Close(); throw; }
        }

        /// <summary>
        /// Fetches the SharePoint fields of the given content type and checks each non-empty
        /// mapping entry. The key must equal the Id of one fetched field, and the value the Label
        /// of one job index field. The first mismatch throws; otherwise the fetched fields are
        /// returned.
        /// </summary>
        private IndexField[] CheckContentTypeIndexFields(ContentType contentType) {
            IndexField[] ctIndexFields = m_Connector.GetIndexFields(m_Settings.Library, contentType);
            foreach (KeyValuePair<string, string> kvp in m_Settings.IndexFieldMapping)
                if (!string.IsNullOrEmpty(kvp.Value)) {
                    if (ctIndexFields.All(indexField => indexField.Id != kvp.Key))
                        throw new Exception("Invalid 'Index Fields' mapping. See in the export setup dialog box.");
                    if (m_IndexFields.All(indexField => indexField.Label != kvp.Value))
                        throw new Exception("Express index field '" + kvp.Value + "', as defined in the export setup dialog box, does not exist.");
                }
            return ctIndexFields;
        }

        /// <summary>
        /// The older interface overloads are not supported and throw when called.
        /// </summary>
        public void Setup(System.Collections.Generic.IList<IExporter> exporters, IIndexField[] indexFields, System.Collections.Generic.IDictionary<string, string> releaseData)
        {
            throw new Exception("Obsolete method is called: Setup() v1.0");
        }

        public object StartRelease(System.Collections.Generic.IList<IExporter> exporters, IIndexField[] indexFields, System.Collections.Generic.IDictionary<string, string> releaseData)
        {
            throw new Exception("Obsolete method is called: StartRelease() v1.0");
        }
        /// <summary>
        /// Ignores parameters and returns three entries: CB.Id with the identity values, CB.Exp.Bin
        /// with the dependent assembly, and CB.Exp.Bin.DelIfLast with this module.
        /// </summary>
        public IDictionary<string, string[]> ProductInfos(IDictionary<string, string[]> parameters)
        {
            IDictionary<string, string[]> result = new Dictionary<string, string[]>();

            // Slot 0 is the literal "0", followed by the id, display name, string id, assembly
            // version and two category strings.
            string[] uid = new string[] { "0", Id.ToString(), Name, StringId, // 0, 1, 2, 3
                                        Assembly.GetAssembly(GetType()).GetName().Version.ToString(),   // 4
                                        "Kofax Express,Export Connectors", "Kofax Express,3.3", // 5, 6
                                        };
            result.Add("CB.Id", uid);

            string[] dependentFiles = new string[] { "Microsoft.IdentityModel.dll"};
            result.Add("CB.Exp.Bin", dependentFiles);

            // there are only a limited set of release scripts that need this module as dependent file. here there is only one.
            string[] deleteIfLastFiles = new string[] { "CB_ProductInfo.dll" };
            result.Add("CB.Exp.Bin.DelIfLast", deleteIfLastFiles);

            return result;
        }
    }
}
