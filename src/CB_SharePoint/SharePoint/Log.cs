/*
 * Writes text logs into a fresh numbered subdirectory of a root folder, one file per call, named
 * by timestamp and function name; a null or empty root turns logging off.
 */
using System.IO;

namespace CB_SharePoint.SharePoint
{
	public class Log
	{
		private readonly bool m_Log;
		private readonly string m_Root = string.Empty;
		private readonly string m_LogDir = string.Empty;

		public string Dir
		{
			get { return m_LogDir; }
		}

		internal Log(string root)
		{
			m_Log = !string.IsNullOrEmpty(root);

			if (m_Log)
			{
				m_Root = root;
				Directory.CreateDirectory(root);

				// Probes 000, 001 and so on and takes the first name that does not exist yet, so
				// each Log instance gets its own directory.
				for (int n = 0; ; n++)
				{
					m_LogDir = Path.Combine(root, string.Format("{0:D3}", n));

					if (!Directory.Exists(m_LogDir))
					{
						Directory.CreateDirectory(m_LogDir);
						break;
					}
				}
			}
		}

		private string FileName(string functionName)
		{
			return Path.Combine(m_LogDir, string.Format("{0} {1}.txt", System.DateTime.Now.ToString("MM-dd-yyyy HH.mm.ss.fff"), functionName));
		}

		internal void Write(string functionName, string content)
		{
			if (m_Log)
			{
				using (var logFile = File.AppendText(FileName(functionName)))
				{
					logFile.WriteLine(content);
				}
			}
		}
	}
}
