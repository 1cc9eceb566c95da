/*
 * Holds the connection, file type, library, naming, content type and index field mapping settings
 * of the SharePoint connector, and moves them between a binary stream and the setup dialog. The
 * private constructor reads any of three stream versions and falls back to defaults when reading
 * fails. Serialize always writes the newest layout. Setup copies the values into the dialog and
 * copies them back only when the user confirms with OK. ExportConnector holds one instance and
 * reads its fields directly during release.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CB.Common;
using CB_SharePoint.SharePoint;
using CB_SharePoint_3._3.Dialogs;
using System.Linq;
using Kofax.Eclipse.Base;
using System.Windows.Forms;

namespace CB_SharePoint_3._3
{
    class SharePointSettings
    {
        /// <summary>
        /// Passed to the setup dialog when it is shown, updated from the dialog on OK, and saved
        /// with the other settings.
        /// </summary>
        internal bool Connected = false;
        /// <summary>
        /// Password is written and read through the serializer's password methods, not as a plain
        /// string.
        /// </summary>
        internal string Url = string.Empty, UserName = string.Empty, Password = string.Empty, Domain = string.Empty;
        /// <summary>
        /// Defaults to 100 for version 0 streams and when reading fails; passed unchanged to the
        /// SharePoint connection.
        /// </summary>
        internal int Timeout;
        internal bool Log = false;
        internal Guid FileType = Guid.Empty;
        internal Library Library = new Library();
        internal string DocumentName = string.Empty;
        internal ContentType ContentType = new ContentType ();
        internal string ContentTypeField = string.Empty;
        /// <summary>
        /// Key is a SharePoint field Id and value a job index field label; an empty value means the
        /// field is not mapped.
        /// </summary>
        internal Dictionary<string, string> IndexFieldMapping = new Dictionary<string, string>();
        internal string DateFormat = string.Empty;

        private SharePointSettings(string stringId, System.IO.Stream input)
        {
            using (Deserializer deserializer = new Deserializer(input))
            {
                // These defaults are set before reading because version 0 has no Timeout or Log,
                // so those fields keep these values.
                IndexFieldMapping = new Dictionary<string, string>();
                Timeout = 100;
                Log = false;
                try
                {
                    // Version 0 has no Timeout, Log or ContentTypeField; version 1 has no
                    // ContentTypeField; version 2 has all of them. Each case reads fields in the
                    // same order Serialize writes them.
                    int serializationVersionUsed = deserializer.ReadInt32();
                    switch (serializationVersionUsed)
                    {
                        case 0: 
                            Url = deserializer.ReadString();
                            Connected = deserializer.ReadBoolean();
                            UserName = deserializer.ReadString();
                            Password = deserializer.ReadPassword();
                            Domain = deserializer.ReadString ();
                            FileType = deserializer.ReadGuid();
                            Library = new Library(deserializer);
                            DocumentName = deserializer.ReadString();
                            ContentType = new ContentType(deserializer);

                            // A count comes before the key/value pairs. A count of zero or below
                            // reads no pairs, and a duplicate key throws, which sends reading to
                            // the fallback below.
                            int numSet = deserializer.ReadInt32();
                            while (--numSet >= 0)
                                IndexFieldMapping.Add(deserializer.ReadString(), deserializer.ReadString());
                            DateFormat = deserializer.ReadString();
                            break;
                        case 1: 
                            Url = deserializer.ReadString();
                            Connected = deserializer.ReadBoolean();
                            UserName = deserializer.ReadString();
                            Password = deserializer.ReadPassword();
                            Domain = deserializer.ReadString ();
                            Timeout = deserializer.ReadInt32();
                            Log = deserializer.ReadBoolean();
                            FileType = deserializer.ReadGuid();
                            Library = new Library(deserializer);
                            DocumentName = deserializer.ReadString();
                            ContentType = new ContentType(deserializer);

                            int numSet1 = deserializer.ReadInt32();
                            while (--numSet1 >= 0)
                                IndexFieldMapping.Add(deserializer.ReadString(), deserializer.ReadString());
                            DateFormat = deserializer.ReadString();
                            break;
                        case 2: 
                            Url = deserializer.ReadString();
                            Connected = deserializer.ReadBoolean();
                            UserName = deserializer.ReadString();
                            Password = deserializer.ReadPassword();
                            Domain = deserializer.ReadString ();
                            Timeout = deserializer.ReadInt32();
                            Log = deserializer.ReadBoolean();
                            FileType = deserializer.ReadGuid();
                            Library = new Library(deserializer);
                            DocumentName = deserializer.ReadString();
                            ContentType = new ContentType(deserializer);
                            ContentTypeField = deserializer.ReadString();
                            int numSet2 = deserializer.ReadInt32();
                            while (--numSet2 >= 0)
                                IndexFieldMapping.Add(deserializer.ReadString(), deserializer.ReadString());
                            DateFormat = deserializer.ReadString();
                            break;
                        // An unknown version throws into the catch below, like any read error.
                        default: throw new Exception(stringId + ": Deserialization: Unexpected version.");
                    }
                }
                catch (Exception)
                {
                    // Any read error replaces every field with defaults instead of passing the
                    // error on, overwriting fields already read, so a damaged or empty stream
                    // gives an unconfigured settings object.
                    Url = string.Empty;
                    Connected = false;
                    UserName = string.Empty;
                    Password = string.Empty;
                    Domain = string.Empty;
                    Timeout = 100;
                    Log = false;
                    FileType = new Guid("{2B1F36CB-D295-45c4-85CB-11D743DFDBE4}");
                    Library = new Library();
                    DocumentName = "<BatchName>\"/\"<DocNumberWithZero[8]>";
                    ContentType = new ContentType();
                    ContentTypeField = string.Empty;
                    IndexFieldMapping = new Dictionary<string, string>();
                    DateFormat = "YYYYMMDD";
                }
            }
        }

        /// <summary>
        /// Wraps the private constructor; errors raised inside its try block become defaults rather
        /// than exceptions.
        /// </summary>
        internal static SharePointSettings Deserialize(string stringId, Stream input)
        {
            return new SharePointSettings(stringId, input);
        }

        /// <summary>
        /// Always writes version 2, and the order of writes must match case 2 of the constructor
        /// for saved settings to read back correctly.
        /// </summary>
        internal void Serialize(string stringId, System.IO.Stream output)
        {
            using (Serializer serializer = new Serializer(output))
            {
                serializer.Write(2);
                serializer.Write(Url);
                serializer.Write(Connected);
                serializer.Write(UserName);
                serializer.WritePassword(Password);
                serializer.Write(Domain);
                serializer.Write(Timeout);
                serializer.Write(Log);
                serializer.Write(FileType);
                Library.Serialize(serializer);
                serializer.Write(DocumentName);
                ContentType.Serialize(serializer);
                serializer.Write(ContentTypeField);
                serializer.Write(IndexFieldMapping.Count);
                foreach (KeyValuePair<string, string> indexFieldSetting in IndexFieldMapping)
                {
                    serializer.Write(indexFieldSetting.Key);
                    serializer.Write(indexFieldSetting.Value);
                }
                serializer.Write(DateFormat);
            }
        }

        internal void Setup(string stringId, System.Collections.Generic.IList<IExporter> exporters, IJob job, System.Collections.Generic.IDictionary<string, string> releaseData, IApplication licenseData)
        {
            // The license settings instance is created again and saved before the dialog opens.
            ExportConnectorSettings.CreateInstance (stringId, licenseData.SerialNumber, Utilities.LicenseLevel (licenseData));
            ExportConnectorSettings.Instance.Save ();
            // The dialog starts from the current values; Log goes in through its constructor and
            // Connected through ShowDialog.
            SetupDialog setupDialog = new SetupDialog(Log, exporters, job, releaseData, licenseData) {
                Url = this.Url, UserName = this.UserName, Password = this.Password, Domain = this.Domain, Timeout = this.Timeout,
                FileType = this.FileType, Library = this.Library, DocumentName = this.DocumentName,
                ContentType = this.ContentType, ContentTypeField = this.ContentTypeField,
                IndexFieldMapping = IndexFieldMapping, DateFormat = this.DateFormat};
            
            // Values are copied back only when the dialog returns OK; any other result assigns
            // nothing back.
            if (DialogResult.OK == setupDialog.ShowDialog(Connected))
            {
                this.Url = setupDialog.Url;
                this.Connected = setupDialog.Connected;
                this.UserName = setupDialog.UserName;
                this.Password = setupDialog.Password;
                this.Domain = setupDialog.Domain;
                this.Timeout = setupDialog.Timeout;
                this.Log = setupDialog.Log;
                this.FileType = setupDialog.FileType;
                this.Library = setupDialog.Library;
                this.DocumentName = setupDialog.DocumentName;
                this.ContentType = setupDialog.ContentType;
                this.ContentTypeField = setupDialog.ContentTypeField;
                this.IndexFieldMapping = setupDialog.IndexFieldMapping;
                this.DateFormat = setupDialog.DateFormat;
            }
        }
    }
}
