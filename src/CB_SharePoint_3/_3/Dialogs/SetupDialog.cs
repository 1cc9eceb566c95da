/*
 * Builds the export setup form in code and exposes each setting through a property that the caller
 * reads and writes. Until Connect succeeds, the library and content type lists hold only the
 * stored choice and the mapping grid is empty, so IndexFieldMapping returns the stored dictionary.
 * Connect creates a SharePointConnector and refills the libraries. Choosing a library then loads
 * its content types, and choosing a content type loads its columns into the grid; each refill
 * keeps the earlier selection by id. ShowDialog(bool) can reconnect before the form opens, so the
 * stored choices show against live server data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CB.Common;
using CB_SharePoint.SharePoint;
using Kofax.Eclipse.Base;

namespace CB_SharePoint_3._3.Dialogs
{
    /// <summary>
    /// The export setup, laid out in code. Libraries, content types and their columns come from the
    /// server after Connect; until then the stored choices stand alone in their lists.
    /// </summary>
    class SetupDialog : Form
    {
        private readonly TextBox m_Url = new TextBox(), m_UserName = new TextBox(), m_Password = new TextBox { UseSystemPasswordChar = true },
            m_Domain = new TextBox(), m_DocumentName = new TextBox();
        /// <summary>
        /// A stored Timeout outside 1 to 86400 makes the setter throw ArgumentOutOfRangeException.
        /// </summary>
        private readonly NumericUpDown m_Timeout = new NumericUpDown { Minimum = 1, Maximum = 86400 };
        private readonly CheckBox m_Log = new CheckBox { Text = "Write a log" };
        private readonly ComboBox m_Library = DropDownList(), m_ContentType = DropDownList(), m_ContentTypeField = DropDownList(), m_FileType = DropDownList();
        /// <summary>
        /// Editable, unlike the other lists: the five patterns are offered, and any typed format is
        /// what DateFormat returns.
        /// </summary>
        private readonly ComboBox m_DateFormat = new ComboBox();
        private readonly DataGridView m_Mapping = new DataGridView { AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, Height = 160 };
        /// <summary>
        /// The job's index field labels behind an empty first entry, which stands for no field.
        /// With index fields Name and Date this is '', 'Name', 'Date'.
        /// </summary>
        private readonly string[] m_Labels;
        /// <summary>
        /// Mapping kept while the grid is empty, and carried over when the grid is refilled for
        /// another content type.
        /// </summary>
        private Dictionary<string, string> m_IndexFieldMapping = new Dictionary<string, string>();
        /// <summary>
        /// Null until Connect succeeds; it gates the loading of content types and columns, and is
        /// what Connected reports.
        /// </summary>
        private SharePointConnector m_Connector;

        internal SetupDialog(bool log, IList<IExporter> exporters, IJob job, IDictionary<string, string> releaseData, IApplication licenseData)
        {
            Text = "SharePoint export setup";
            ClientSize = new System.Drawing.Size(520, 600);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            m_Log.Checked = log;
            m_Labels = new[] { string.Empty }.Concat(job.IndexFields.Select(field => field.Label)).ToArray();
            m_ContentTypeField.Items.AddRange(m_Labels);
            m_FileType.FormattingEnabled = true;
            // The list holds IExporter objects; Format shows their Name instead of ToString.
            m_FileType.Format += (sender, e) => e.Value = ((IExporter)e.ListItem).Name;
            // Only document output converters are offered, and none is preselected; the FileType
            // setter picks one later.
            Fill(m_FileType, exporters.Where(exporter => exporter is IDocumentOutputConverter), exporter => false);
            m_DateFormat.Items.AddRange(new object[] { "YYYYMMDD", "MM/DD/YYYY", "DD.MM.YYYY", "DD/MM/YYYY", "YYYY-MM-DD" });
            m_Mapping.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "SharePoint column", ReadOnly = true });
            // The column's items must include every value a cell gets, otherwise the grid raises
            // DataError; LoadColumns only writes labels taken from m_Labels.
            var labelColumn = new DataGridViewComboBoxColumn { HeaderText = "Index field" };
            labelColumn.Items.AddRange(m_Labels);
            m_Mapping.Columns.Add(labelColumn);
            var connect = new Button { Text = "Connect", AutoSize = true };
            connect.Click += (sender, e) => Connect();
            // These handlers chain: filling the library list selects an item, which loads the
            // content types, and their selection loads the columns.
            m_Library.SelectedIndexChanged += (sender, e) => LoadContentTypes();
            m_ContentType.SelectedIndexChanged += (sender, e) => LoadColumns();

            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Each tuple is control name, label text and control; the two-column table fills row
            // by row, label first, then control.
            foreach (var row in new (string, string, Control)[] { ("Url", "Site URL", m_Url), ("UserName", "User name", m_UserName), ("Password", "Password", m_Password),
                ("Domain", "Domain", m_Domain), ("Timeout", "Timeout (seconds)", m_Timeout), ("Log", "", m_Log), ("Connect", "", connect),
                ("Library", "Library", m_Library), ("ContentType", "Content type", m_ContentType), ("ContentTypeField", "Content type from field", m_ContentTypeField),
                ("FileType", "File type", m_FileType), ("DocumentName", "Document name", m_DocumentName), ("DateFormat", "Date format", m_DateFormat),
                ("Mapping", "Columns", m_Mapping) })
            {
                row.Item3.Name = row.Item1;
                // Buttons keep their own width; every other control stretches across the second
                // column.
                row.Item3.Dock = row.Item3 is Button ? DockStyle.Left : DockStyle.Fill;
                table.Controls.Add(new Label { Text = row.Item2, AutoSize = true, Anchor = AnchorStyles.Left });
                table.Controls.Add(row.Item3);
            }
            var ok = new Button { Name = "OK", Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Name = "Cancel", Text = "Cancel", DialogResult = DialogResult.Cancel };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(8) };
            // The right-to-left flow puts Cancel at the right edge and OK to its left.
            buttons.Controls.AddRange(new Control[] { cancel, ok });
            Controls.Add(table);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        internal string Url { get => m_Url.Text; set => m_Url.Text = value; }
        internal string UserName { get => m_UserName.Text; set => m_UserName.Text = value; }
        internal string Password { get => m_Password.Text; set => m_Password.Text = value; }
        internal string Domain { get => m_Domain.Text; set => m_Domain.Text = value; }
        internal int Timeout { get => (int)m_Timeout.Value; set => m_Timeout.Value = value; }
        internal bool Log => m_Log.Checked;
        internal bool Connected => m_Connector != null;
        internal string DocumentName { get => m_DocumentName.Text; set => m_DocumentName.Text = value; }
        internal string DateFormat { get => m_DateFormat.Text; set => m_DateFormat.Text = value; }

        internal Guid FileType
        {
            // Guid.Empty when nothing is selected.
            get => m_FileType.SelectedItem is IExporter exporter ? exporter.Id : Guid.Empty;
            // An id with no matching exporter gives null, which clears the selection.
            set => m_FileType.SelectedItem = m_FileType.Items.Cast<IExporter>().FirstOrDefault(exporter => exporter.Id == value);
        }

        internal Library Library
        {
            // A new Library stands in when nothing is selected, so the getter always returns an
            // object.
            get => m_Library.SelectedItem as Library ?? new Library();
            // Before Connect the list holds just the stored library, selected; a value with an
            // empty Name leaves the list empty.
            set => Fill(m_Library, new[] { value }.Where(library => library.Name.Length > 0), library => true);
        }

        internal ContentType ContentType
        {
            get => m_ContentType.SelectedItem as ContentType ?? new ContentType();
            // Same rule as Library: a named content type becomes the only entry and is selected.
            set => Fill(m_ContentType, new[] { value }.Where(contentType => contentType.Name.Length > 0), contentType => true);
        }

        internal string ContentTypeField { get => m_ContentTypeField.SelectedItem as string ?? string.Empty; set => m_ContentTypeField.SelectedItem = value; }

        /// <summary>SharePoint column id to index field label, blank when unmapped.</summary>
        internal Dictionary<string, string> IndexFieldMapping
        {
            // With an empty grid (not connected, or no content type chosen) the stored dictionary
            // comes back. Otherwise the grid decides, keyed by the column id in each row's Tag, so
            // ids of columns that are not shown drop out.
            get => m_Mapping.Rows.Count == 0 ? m_IndexFieldMapping
                : m_Mapping.Rows.Cast<DataGridViewRow>().ToDictionary(row => (string)row.Tag, row => row.Cells[1].Value as string ?? string.Empty);
            // Only stored; the grid takes it up on the next LoadColumns.
            set => m_IndexFieldMapping = value;
        }

        /// <summary>Reconnects first when the stored settings were connected, so the stored choices show.</summary>
        internal DialogResult ShowDialog(bool connected)
        {
            // Skipped for an empty URL, because new Uri would reject it and Connect would only
            // show an error.
            if (connected && Url.Length > 0)
                Connect();
            return ShowDialog();
        }

        private static ComboBox DropDownList() { return new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }; }

        /// <summary>
        /// Selects each item the predicate accepts, so the last match wins; after Clear, no match
        /// leaves nothing selected.
        /// </summary>
        private static void Fill<T>(ComboBox box, IEnumerable<T> items, Func<T, bool> selected)
        {
            box.Items.Clear();
            foreach (T item in items)
            {
                box.Items.Add(item);
                if (selected(item))
                    box.SelectedItem = item;
            }
        }

        private void Connect()
        {
            // Cleared first, so a failed attempt leaves the dialog unconnected and the load
            // handlers do nothing.
            m_Connector = null;
            try
            {
                Cursor = Cursors.WaitCursor;
                m_Connector = new SharePointConnector(new Uri(Url), UserName, Password, Domain, Timeout);
                string id = Library.Id;
                Fill(m_Library, m_Connector.GetLibraries(), library => library.Id == id);
            }
            catch (Exception ex)
            {
                // The exception goes to the connector's log folder only when logging is checked;
                // the message box shows either way.
                if (Log)
                    LogException.WriteException(Utilities.GetSpecialName(Utilities.SpecialName.ExportLogDirectory, ExportConnector.StringId), ex);
                MessageBox.Show(ex.Message, Text);
            }
            finally { Cursor = Cursors.Default; }
        }

        private void LoadContentTypes()
        {
            // Before Connect, or with no library selected, nothing loads and the stored content
            // type stays.
            if (m_Connector == null || m_Library.SelectedItem == null)
                return;
            // Taken before Fill clears the list; if the new library lacks this content type, none
            // is selected.
            string id = ContentType.Id;
            Fill(m_ContentType, m_Connector.GetContentTypes(Library), contentType => contentType.Id == id);
        }

        /// <summary>
        /// Lists the content type's columns with their mapped labels, and offers the choice of the
        /// content type per document only when the content type has a ContentType column.
        /// </summary>
        private void LoadColumns()
        {
            if (m_Connector == null)
                return;
            // Saves the grid's mapping before its rows go, so a column id that was mapped to
            // 'Name' is mapped to 'Name' again when it appears under the next content type.
            m_IndexFieldMapping = IndexFieldMapping;
            m_Mapping.Rows.Clear();
            if (m_ContentType.SelectedItem == null)
                return;
            m_ContentTypeField.Enabled = m_Connector.GetContentTypeField(Library, ContentType) != null;
            // Index 0 is the blank label, so a disabled choice reads back as an empty string.
            if (!m_ContentTypeField.Enabled)
                m_ContentTypeField.SelectedIndex = 0;
            foreach (IndexField field in m_Connector.GetIndexFields(Library, ContentType))
            {
                string label;
                // A column id with no stored mapping leaves label null.
                m_IndexFieldMapping.TryGetValue(field.Id, out label);
                // A stored label the job no longer has falls back to blank. Rows.Add returns the
                // new row's index, and that row's Tag keeps the column id that IndexFieldMapping
                // keys on.
                m_Mapping.Rows[m_Mapping.Rows.Add(field.Name, m_Labels.Contains(label) ? label : string.Empty)].Tag = field.Id;
            }
        }
    }
}
