/*
 * Writes diagnostic records to text files named by timestamp in a log folder, so each call gets a
 * new file unless two calls fall in the same millisecond. Both entry points get a writer from
 * WriteHeader, which creates the folder, opens the file and writes a header; they then add their
 * body and dispose the writer. WriteXml writes an XML document one tag per line, and
 * WriteException writes an exception and its inner exceptions level by level.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using CB.Common;
using System.Globalization;

namespace CB_SharePoint_3._3
{
    // Stores a log file per exception.
    class LogException
    {
        /// <summary>
        /// Line breaks become LF and a break goes between adjacent tags, so
        /// "&lt;a&gt;&lt;b/&gt;&lt;/a&gt;" is written as the lines "&lt;a&gt;", "&lt;b/&gt;" and
        /// "&lt;/a&gt;", followed by a closing separator.
        /// </summary>
        internal static void WriteXml(string logFolder, System.Xml.XmlDocument document)
        {
            using (StreamWriter sw = WriteHeader(logFolder))
            {
                foreach (string line in document.InnerXml.Replace("\r\n", "\n").Replace("><", ">\n<").Split('\n'))
                    sw.WriteLine(line);
                sw.WriteLine("=====================================================");
            }
        }
        /// <summary>
        /// A null exception writes only the header and the closing separator.
        /// </summary>
        internal static void WriteException(string logFolder, System.Exception exc)
        {
            using (StreamWriter sw = WriteHeader(logFolder))
            {
                WriteExceptionInformation(sw, exc, 0);
            }
        }
        /// <summary>
        /// The file name follows yyyy-MM-dd HH-mm-ss-fff.txt in invariant culture. The loop retries
        /// the same name, 50 ms apart, and gives up with the error of the tenth try. The caller must
        /// dispose the returned writer.
        /// </summary>
        private static StreamWriter WriteHeader(string logFolder)
        {
            DateTime now = DateTime.Now;
            Utilities.CreateDirectory(logFolder);
            string now_str;
            StreamWriter streamWriter;
            int tries = 0;
            while (true)
            {
                try
                {
                    now_str = now.ToString("yyyy-MM-dd HH-mm-ss-fff", CultureInfo.InvariantCulture);
                    // AppendText adds to any existing file of that name, so two calls in the same
                    // millisecond share one file.
                    streamWriter = File.AppendText(Path.Combine(logFolder, now_str + ".txt"));
                }
                catch (Exception) { if (++tries == 10) throw; System.Threading.Thread.Sleep(50); continue; }
                break;
            }
            AssemblyName assname = Assembly.GetAssembly(typeof(LogException)).GetName();
            // Header: a dashed separator, the literal "1", the assembly name and version, and the
            // timestamp also used as the file name.
            streamWriter.WriteLine("-----------------------------------------------------");
            streamWriter.WriteLine("1");
            streamWriter.WriteLine("{0} {1}", assname.Name, assname.Version);
            streamWriter.WriteLine(now_str);
            return streamWriter;
        }
        /// <summary>
        /// Writes one block per exception and recurses into InnerException with the level raised by
        /// one. The null at the end of the chain writes the closing separator, so an exception with
        /// one inner exception gives levels 0 and 1, then the separator.
        /// </summary>
        private static void WriteExceptionInformation(StreamWriter writer, Exception exc, int innerLevel)
        {
            if (exc == null)
            {
                writer.WriteLine("=====================================================");
                return;
            }
            writer.WriteLine("========== Exception Information, level({0}) ==========", innerLevel);
            writer.WriteLine("Message:   \t{0}", exc.Message);
            writer.WriteLine("Type:      \t{0}", exc.GetType());
            writer.WriteLine("Source:    \t{0}", exc.Source);
            writer.WriteLine("TargetSite:\t{0}", exc.TargetSite);
            writer.WriteLine("StackTrace:\t{0}", exc.StackTrace);
            WriteExceptionInformation(writer, exc.InnerException, ++innerLevel);
        }
    }
}
