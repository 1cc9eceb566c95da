// Stand-in for the maker's GALRANIA.Common library: a binary settings serializer pair over a
// stream (the stream stays open) and the host's date formats.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace GALRANIA.Common
{
    public class Serializer : IDisposable
    {
        private readonly BinaryWriter m_Writer;

        public Serializer(Stream output) { m_Writer = new BinaryWriter(output, Encoding.UTF8, true); }
        public void Write(int value) { m_Writer.Write(value); }
        public void Write(string value) { m_Writer.Write(value); }
        public void Write(bool value) { m_Writer.Write(value); }
        public void Write(Guid value) { m_Writer.Write(value.ToByteArray()); }
        /// <summary>Kept out of plain sight in the stream, not encrypted.</summary>
        public void WritePassword(string value) { Write(Convert.ToBase64String(Encoding.UTF8.GetBytes(value))); }
        public void Dispose() { m_Writer.Dispose(); }
    }

    public class Deserializer : IDisposable
    {
        private readonly BinaryReader m_Reader;

        public Deserializer(Stream input) { m_Reader = new BinaryReader(input, Encoding.UTF8, true); }
        public int ReadInt32() { return m_Reader.ReadInt32(); }
        public string ReadString() { return m_Reader.ReadString(); }
        public bool ReadBoolean() { return m_Reader.ReadBoolean(); }
        public Guid ReadGuid() { return new Guid(m_Reader.ReadBytes(16)); }
        public string ReadPassword() { return Encoding.UTF8.GetString(Convert.FromBase64String(ReadString())); }
        public void Dispose() { m_Reader.Dispose(); }
    }

    public static class Utilities
    {
        /// <summary>
        /// Reads a date in a host format such as YYYYMMDD, MM/DD/YYYY or DD.MM.YYYY; throws when the
        /// value does not fit it.
        /// </summary>
        public static DateTime ToDate(string format, string value)
        {
            return DateTime.ParseExact(value.Trim(), format.Replace('Y', 'y').Replace('D', 'd'), CultureInfo.InvariantCulture);
        }
    }
}
