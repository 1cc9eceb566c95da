// Stand-ins for the maker's CB.Common library (the settings serializers, the helpers the export
// connector calls, its message box, and the licence and activation store, which stands in for a
// licence server that never activates, so every run stays in demonstration mode), for the
// maker's CB_ProductInfo interface and for DevExpress's UserLookAndFeel.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using Kofax.Eclipse.Base;

namespace CB.Common
{
    public class Serializer : GALRANIA.Common.Serializer { public Serializer(Stream output) : base(output) { } }

    public class Deserializer : GALRANIA.Common.Deserializer { public Deserializer(Stream input) : base(input) { } }

    public static class Utilities
    {
        public enum SpecialName { ExportLogDirectory }

        public static int BatchPageCount(IBatch batch)
        {
            return Enumerable.Range(0, batch.DocumentCount).Sum(d => batch.GetDocument(d).PageCount);
        }

        /// <summary>The connector's own folder under the user's local application data.</summary>
        internal static string ConnectorFolder(string stringId)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ExportConnectors", stringId);
        }

        public static string GetSpecialName(SpecialName name, string stringId)
        {
            return Path.Combine(ConnectorFolder(stringId), "Log");
        }

        /// <summary>0 without a serial number, else 1.</summary>
        public static int LicenseLevel(IApplication application)
        {
            return string.IsNullOrEmpty(application.SerialNumber) ? 0 : 1;
        }

        public static void CreateDirectory(string folder) { Directory.CreateDirectory(folder); }
    }

    public static class SupraMessageBox
    {
        public static DialogResult Show(UserLookAndFeel lookAndFeel, string text, string caption)
        {
            return MessageBox.Show(text, caption, MessageBoxButtons.YesNo);
        }
    }

    public class ExportConnectorSettings
    {
        private readonly string m_StringId, m_SerialNumber;
        private readonly int m_LicenseLevel;

        public static ExportConnectorSettings Instance { get; private set; }
        /// <summary>Both empty: there is no activation to be had.</summary>
        public string ExpressId { get { return string.Empty; } }
        public string ActivationCode { get { return string.Empty; } }
        public bool IsExpired { get { return false; } }

        private ExportConnectorSettings(string stringId, string serialNumber, int licenseLevel)
        {
            m_StringId = stringId;
            m_SerialNumber = serialNumber;
            m_LicenseLevel = licenseLevel;
        }

        public static void CreateInstance(string stringId, string serialNumber, int licenseLevel)
        {
            Instance = new ExportConnectorSettings(stringId, serialNumber, licenseLevel);
        }

        /// <summary>The licence server stand-in refuses every activation.</summary>
        public bool CheckActivated() { return false; }

        public void Save()
        {
            string folder = Utilities.ConnectorFolder(m_StringId);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Licence.txt"), m_SerialNumber + Environment.NewLine + m_LicenseLevel + Environment.NewLine);
        }
    }
}

namespace DevExpress.LookAndFeel
{
    public class UserLookAndFeel
    {
        public static readonly UserLookAndFeel Default = new UserLookAndFeel();
    }
}

namespace CB_ProductInfo
{
    public interface ICbProductInfo
    {
        System.Collections.Generic.IDictionary<string, string[]> ProductInfos(System.Collections.Generic.IDictionary<string, string[]> parameters);
    }
}
