/*
 * Connects to a SharePoint site through its Copy, Dws, Lists and SiteData web services. It exposes
 * the visible libraries, their document content types and editable fields, and file upload. The
 * constructor builds all four proxies with the same credentials and optional cookies, then loads
 * the library list once, and GetLibraries returns that cached array. An upload creates any missing
 * folders on the target path, copies the file with converted field values, then sets the item's
 * content type with a Lists batch update.
 */
using CB_SharePoint.SharePoint.Online;
using CB_SharePoint_3._3.SP.Copy;
using CB_SharePoint_3._3.SP.Dws;
using CB_SharePoint_3._3.SP.Lists;
using CB_SharePoint_3._3.SP.SiteData;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Xml;

namespace CB_SharePoint.SharePoint
{
	internal class SharePointConnector
	{
		private readonly Library[] m_Libraries = new Library[0];

		private readonly bool m_Connected;

		internal bool Connected { get { return m_Connected; } }

		private readonly Uri m_Uri;

		private readonly Copy m_Copy;
		private readonly Dws m_Dws;
		private readonly Lists m_Lists;
		private readonly SiteData m_SiteData;

		internal SharePointConnector(Uri uri, string userName, string password, string domain, int timeout)
		{
			// action names the step in progress, so the wrapped exception's message shows which
			// service or call failed.
			var action = string.Empty;

			try
			{
				m_Uri = uri;

				action = "NetworkCredential: ";
				var networkCredential = new NetworkCredential(userName, password, domain);

				action = string.Empty;
				CookieContainer cookies = null;
				// A failure to get cookies from OnlineHelper is ignored; the proxies then get a
				// null CookieContainer and rely on the NetworkCredential.
				try
				{
					var onlineHelper = new OnlineHelper(m_Uri, userName, password);
					cookies = onlineHelper.CookieContainer;
				}
				catch (System.Exception)
				{
				}


				action = "Copy: ";
				// Timeout is given in seconds and converted to milliseconds, e.g. 30 becomes
				// 30000; only the Copy proxy gets it.
				m_Copy = new Copy
				{
					Url = m_Uri + "/_vti_bin/Copy.asmx",
					Credentials = networkCredential,
					CookieContainer = cookies,
					Timeout = timeout * 1000
				};

				action = "Dws: ";
				m_Dws = new Dws
				{
					Url = m_Uri + "/_vti_bin/Dws.asmx",
					Credentials = networkCredential,
					CookieContainer = cookies,
				};

				action = "Lists: ";
				m_Lists = new Lists
				{
					Url = m_Uri + "/_vti_bin/Lists.asmx",
					Credentials = networkCredential,
					CookieContainer = cookies,
				};

				action = "SiteData: ";
				m_SiteData = new SiteData
				{
					Url = m_Uri + "/_vti_bin/SiteData.asmx",
					Credentials = networkCredential,
					CookieContainer = cookies,
				};

				action = "GetListCollection: ";
				m_Libraries = LoadLibraries();

				m_Connected = true;
			}
			catch (WebException ex)
			{
				if (ex.Response != null)
				{
					var httpWebResponse = (HttpWebResponse)ex.Response;
					var code = httpWebResponse.StatusCode;

					if (code == HttpStatusCode.Forbidden)
						throw new System.Exception("Invalid user name or password.", ex);

					if (code == HttpStatusCode.NotFound)
						throw new System.Exception("No SharePoint server found at this URL.", ex);
				}
				throw new System.Exception(action + ex.Message, ex);
			}
			catch (System.Exception ex)
			{
				throw new System.Exception(action + ex.Message, ex);
			}
		}

		internal void Close()
		{
		}

		private Library[] LoadLibraries()
		{
			// Skips lists whose Hidden attribute is true and keeps only the five listed base
			// types, so Unused and unexpected values drop out. Each Library is built from the
			// Title and Name attributes. A missing Hidden or BaseType attribute throws and fails
			// the whole load.
			return m_Lists.GetListCollection().ChildNodes.Cast<XmlNode>()
				.Select(node => new { node, attributes = node.Attributes })
				.Where(e => !Convert.ToBoolean(e.attributes["Hidden"].Value))
				.Select(e => new { e, baseType = (Library.ListBaseType)Convert.ToInt32(e.attributes["BaseType"].Value) })
				.Where(e => e.baseType == Library.ListBaseType.DiscussionBoard ||
							e.baseType == Library.ListBaseType.DocumentLibrary ||
							e.baseType == Library.ListBaseType.GenericList ||
							e.baseType == Library.ListBaseType.Issue ||
							e.baseType == Library.ListBaseType.Survey)
				.Select(e => new Library(e.e.attributes["Title"].Value, e.e.attributes["Name"].Value, e.baseType))
				.ToArray();
		}

		internal Library[] GetLibraries()
		{
			return m_Libraries;
		}

		internal ContentType[] GetContentTypes(Library library)
		{
			try
			{
				// Keeps only content types whose ID begins with 0x0101, so 0x010100AB is kept and
				// 0x0100AB is not; any exception yields an empty array.
				return m_Lists.GetListContentTypes(library.Name, string.Empty).ChildNodes.Cast<XmlNode>()
					.Select(node => new { node, id = node.Attributes["ID"].Value })
					.Where(e => e.id.StartsWith("0x0101"))
					.Select(e => new ContentType(e.node.Attributes["Name"].Value, e.id))
					.ToArray();
			}
			catch (System.Exception)
			{
				return new ContentType[0];
			}
		}

		internal IndexField[] GetIndexFields(Library library, ContentType contentType)
		{
			try
			{
				// Keyed by display name, so fields come back sorted by it, and only the first
				// field with a given display name is kept.
				var fields = new SortedList<string, IndexField>();

				// Leaves out the ContentType and FileLeafRef fields and any field marked ReadOnly
				// true; a field with no ReadOnly attribute counts as writable.
				foreach (var attributes in m_Lists.GetListContentType(library.Name, contentType.Id)["Fields"].ChildNodes.Cast<XmlNode>()
						.Select(node => node.Attributes)
						.Where(attributes => "ContentType" != attributes["Name"].Value && "FileLeafRef" != attributes["Name"].Value
							&& (attributes["ReadOnly"] == null || !Convert.ToBoolean(attributes["ReadOnly"].Value))))
				{
					try
					{
						// Add throws on a duplicate key, and the IndexField constructor throws
						// when Type is not a FieldType name; in either case the field is skipped.
						fields.Add(attributes["DisplayName"].Value, new IndexField(attributes));
					}
					catch (System.Exception)
					{
						//duplicate key field name
					}
				}

				return fields.Select(kvp => kvp.Value).ToArray();
			}
			catch (System.Exception)
			{
				return new IndexField[0];
			}
		}

		internal IndexField GetContentTypeField(Library library, ContentType contentType)
		{
			try
			{
				foreach (XmlAttributeCollection attributes in m_Lists.GetListContentType(library.Name, contentType.Id)["Fields"].ChildNodes.Cast<XmlNode>()
						.Select(node => node.Attributes)
						.Where(attributes => "ContentType" == attributes["Name"].Value))
				{
					return new IndexField(attributes);
				}
			}
			catch (System.Exception) { }

			return null;
		}

		/// <summary>
		/// Converts raw index values to the form CopyIntoItems receives. Dates are parsed with
		/// dateFormat and written as yyyy-MM-dd'T'HH:mm:ss.fff. Currency is parsed in the current
		/// culture and written in the invariant one, so "12,50" under a comma-decimal culture
		/// becomes "12.50". Other types pass through unchanged.
		/// </summary>
		private static string Value(FieldType fieldType, string value, string dateFormat)
		{
			switch (fieldType)
			{
				case FieldType.DateTime:
					var date = GALRANIA.Common.Utilities.ToDate(dateFormat, value);
					return date.ToString("yyyy-MM-dd'T'HH:mm:ss.fff");
				case FieldType.Currency:
					var decimalValue = Convert.ToDecimal(value, CultureInfo.CurrentCulture);
					return decimalValue.ToString(CultureInfo.InvariantCulture);
				default:
					return value;
			}
		}

		internal string RootFolder(Library library)
		{
			var xmlNode = m_Lists.GetList(library.Name);
			var folderName = System.IO.Path.GetFileName(xmlNode.Attributes["RootFolder"].Value);
			return folderName;
		}

		internal void UploadFile(string sourceFileName, Library library, string libraryRootFolder, ContentType contentType, string sharePointFileName, IndexField[] contentTypeIndexFields, IDictionary<string, string> indexData, string dateFormat)
		{
			// Separators are unified to '/' before the directory part is split, e.g.
			// "Docs/A/B/file.pdf" gives Docs, A and B.
			var components = System.IO.Path.GetDirectoryName(sharePointFileName).Replace('\\', '/').Split('/');
			var folder = libraryRootFolder;

			// Starts at 1, skipping the first component; for the example above it ensures A under
			// the root folder, then B under root/A, and skips blank components.
			for (int n = 1; n < components.Length; n++)
			{
				var folderName = components[n].Trim();

				if (0 < folderName.Length)
				{
					if (folderName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) != -1)
					{
						throw new System.Exception(string.Format("Invalid folder name: '{0}'", folderName));
					}

					if (!GetFolder(folder, folderName))
					{
						CreateFolder(folder, folderName);

						if (!GetFolder(folder, folderName))
						{
							throw new System.Exception(string.Format("The newly created folder '{0}' does not show.", folderName));
						}
					}

					folder = string.Format("{0}/{1}", folder, folderName).Trim('/');
				}
			}

			var fields = new List<FieldInformation>();

			// Index entries are matched to fields by field ID; an entry with no matching field is
			// dropped, and the first matching field wins.
			foreach (var keyValuePair in indexData)
			{
				foreach (var indexField in contentTypeIndexFields)
				{
					if (indexField.Id == keyValuePair.Key)
					{
						var fieldType = (FieldType)Enum.Parse(typeof(FieldType), indexField.FieldType);

						fields.Add(new FieldInformation
						{
							DisplayName = indexField.Name,
							InternalName = indexField.InternalName,
							Id = new Guid(indexField.Id),
							Type = fieldType,
							Value = Value(fieldType, keyValuePair.Value, dateFormat),
						});
						break;
					}
				}
			}

			var destinationUrl = string.Format("{0}/{1}", m_Uri.ToString().Trim('/'), sharePointFileName);
			uint res = m_Copy.CopyIntoItems(sourceFileName, new string[] { destinationUrl }, fields.ToArray(), System.IO.File.ReadAllBytes(sourceFileName), out CopyResult[] copyResult);

			// A non-zero return code or a failing first per-destination result aborts the upload
			// before the content type is set.
			if (res != 0 || copyResult[0].ErrorCode != 0)
			{
				throw new System.Exception(string.Format("Error {0}, {1}: Cannot update document '{3}': {2}", res, copyResult[0].ErrorCode, copyResult[0].ErrorMessage, sharePointFileName));
			}

			// The item ID taken from the URL segments identifies the new item in a batch update
			// that sets its content type by name. Both values are XML-escaped.
			m_SiteData.GetURLSegments(destinationUrl, out string webID, out string bucketID, out string listID, out string documentItemID);
			var updates = new XmlDocument().CreateElement("Batch");
			updates.SetAttribute("OnError", "Continue");
			updates.SetAttribute("ListVersion", "1");
			updates.SetAttribute("ViewName", "");
			updates.InnerXml = string.Format("<Method ID='1' Cmd='Update'>  <Field Name='ID'>{0}</Field>  <Field Name='ContentType'>{1}</Field></Method>", System.Security.SecurityElement.Escape(documentItemID), System.Security.SecurityElement.Escape(contentType.Name));
			m_Lists.UpdateListItems(library.Name, updates);
		}

		private bool GetFolder(string containerName, string folderName)
		{
			var fullFolderName = string.Format("{0}/{1}", containerName, folderName);

			uint n = m_SiteData.EnumerateFolder(containerName, out _sFPUrl[] urls);

			// A non-zero return or a null list counts as not found; the match against
			// container/folder ignores case in the current culture.
			return n == 0 && urls != null && urls.Any(url => string.Compare(fullFolderName, url.Url, StringComparison.CurrentCultureIgnoreCase) == 0);
		}

		private void CreateFolder(string container, string folderName)
		{
			m_Dws.CreateFolder(string.Format("{0}/{1}", container, folderName));
		}
	}
}
