// Stand-in for a SharePoint 2010 server: answers, on 127.0.0.1, the SOAP operations of Lists.asmx,
// Copy.asmx, SiteData.asmx and Dws.asmx that the export connector calls, for the one site that
// site.xml describes, with Basic authentication. Uploads go into a store folder: each file at its
// path under the site, beside it its item record (ID, column values, content type) as .item.xml.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace SharePointServer
{
    public class SharePointServer : IDisposable
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private readonly HttpListener m_Listener = new HttpListener();
        private readonly XElement m_Site;
        private readonly string m_Store, m_SitePath;
        private readonly object m_Lock = new object();
        private int m_FirstUploadDelay;

        /// <summary>The site's URL, for the connector's settings.</summary>
        public string Url { get; }

        public SharePointServer(string siteFile, string store, int port, int firstUploadDelaySeconds)
        {
            m_Site = XElement.Load(siteFile);
            m_SitePath = (string)m_Site.Attribute("Path");
            m_Store = Path.GetFullPath(store);
            foreach (XElement list in m_Site.Elements("List"))
                Directory.CreateDirectory(LocalPath(RootFolder(list)));
            m_FirstUploadDelay = firstUploadDelaySeconds;
            Url = "http://127.0.0.1:" + port + m_SitePath;
            m_Listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            m_Listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: SharePointServer <store-folder> [port, 8080] [seconds the first upload is delayed, 0]");
                return;
            }
            string site = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.xml");
            var server = new SharePointServer(site, args[0], args.Length > 1 ? int.Parse(args[1]) : 8080, args.Length > 2 ? int.Parse(args[2]) : 0);
            Console.WriteLine("SharePoint stand-in at {0} (user {1}, password {2}), store {3}; Ctrl+C stops it.", server.Url,
                server.m_Site.Attribute("UserName").Value, server.m_Site.Attribute("Password").Value, server.m_Store);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose() { m_Listener.Close(); }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = m_Listener.GetContext(); }
                catch (Exception) { return; }
                new Thread(() => Answer(context)) { IsBackground = true }.Start();
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                string authorization = context.Request.Headers["Authorization"] ?? string.Empty;
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                // A request without Basic credentials gets 401 with a Basic challenge, but a wrong
                // user name or password gets 403 here, whereas IIS answers a failed Basic logon
                // with 401 as well. Any path outside the site's _vti_bin, including an uploaded
                // file's URL, gets 404, where SharePoint would serve the page or file.
                if (!authorization.StartsWith("Basic "))
                {
                    response.StatusCode = 401;
                    response.AddHeader("WWW-Authenticate", "Basic realm=\"SharePoint\"");
                }
                else if (Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))) != m_Site.Attribute("UserName").Value + ":" + m_Site.Attribute("Password").Value)
                    response.StatusCode = 403;
                else if (!path.StartsWith(m_SitePath + "/_vti_bin/", StringComparison.OrdinalIgnoreCase))
                    response.StatusCode = 404;
                else
                {
                    XElement call = XDocument.Load(context.Request.InputStream).Root.Element(Soap + "Body").Elements().First();
                    XElement reply;
                    try
                    {
                        lock (m_Lock)
                            reply = new XElement(call.Name.Namespace + (call.Name.LocalName + "Response"), Operate(call, call.Name.Namespace));
                    }
                    catch (Exception ex)
                    {
                        response.StatusCode = 500;
                        reply = new XElement(Soap + "Fault", new XElement("faultcode", "soap:Server"), new XElement("faultstring", ex.Message));
                    }
                    // The pause has no SharePoint counterpart. Interlocked.Exchange gives the
                    // configured seconds to the first CopyIntoItems only and zeroes them. The
                    // pause comes after the file and its record are saved, and outside the lock,
                    // so a client that times out and retries finds the upload already stored while
                    // other requests go on.
                    if (call.Name.LocalName == "CopyIntoItems")
                        Thread.Sleep(1000 * Interlocked.Exchange(ref m_FirstUploadDelay, 0));
                    byte[] body = Encoding.UTF8.GetBytes(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", reply)).ToString(SaveOptions.DisableFormatting));
                    response.ContentType = "text/xml; charset=utf-8";
                    response.OutputStream.Write(body, 0, body.Length);
                }
                response.Close();
            }
            catch (Exception) { response.Abort(); }
        }

        /// <summary>The operation's result and out parameters, as the children of its response.</summary>
        private object[] Operate(XElement call, XNamespace ns)
        {
            Func<string, string> parameter = name => (string)call.Element(ns + name);
            string op = call.Name.LocalName;
            switch (op)
            {
                case "GetListCollection":
                    return Result(op, ns, new XElement(ns + "Lists", m_Site.Elements("List").Select(list => ListNode(list, ns))));
                case "GetList":
                    return Result(op, ns, ListNode(List(parameter("listName")), ns));
                case "GetListContentTypes":
                    return Result(op, ns, new XElement(ns + "ContentTypes", List(parameter("listName")).Elements("ContentType")
                        .Select(contentType => new XElement(ns + "ContentType", contentType.Attributes()))));
                case "GetListContentType":
                    XElement found = List(parameter("listName")).Elements("ContentType").FirstOrDefault(contentType => (string)contentType.Attribute("ID") == parameter("contentTypeId"));
                    if (found == null)
                        throw new Exception("Content type not found: " + parameter("contentTypeId"));
                    return Result(op, ns, InNamespace(found, ns));
                case "UpdateListItems":
                    return Result(op, ns, new XElement(ns + "Results", call.Descendants().Where(element => element.Name.LocalName == "Method").Select(method => UpdateItem(List(parameter("listName")), method, ns))));
                case "CopyIntoItems":
                    XElement[] results = call.Element(ns + "DestinationUrls").Elements().Select(url => CopyIntoItem((string)url, call, ns)).ToArray();
                    return new object[] { Result(op, ns, results.Any(result => (string)result.Attribute("ErrorCode") != "Success") ? 1 : 0), new XElement(ns + "Results", results) };
                case "GetURLSegments":
                    string item = SitePath(parameter("strURL"));
                    XElement record = File.Exists(LocalPath(item) + ".item.xml") ? XElement.Load(LocalPath(item) + ".item.xml") : null;
                    return new object[] { Result(op, ns, record != null), new XElement(ns + "strListID", (string)ListOf(item)?.Attribute("Name")),
                        new XElement(ns + "strItemID", (string)record?.Attribute("ID")) };
                case "EnumerateFolder":
                    string folder = parameter("strFolderUrl").Trim('/');
                    if (!Directory.Exists(LocalPath(folder)))
                        return Result(op, ns, 1);
                    return new object[] { Result(op, ns, 0), new XElement(ns + "vUrls", new DirectoryInfo(LocalPath(folder)).GetFileSystemInfos()
                        .Where(entry => !entry.Name.EndsWith(".item.xml")).Select(entry => new XElement(ns + "_sFPUrl", new XElement(ns + "Url", folder + "/" + entry.Name),
                            new XElement(ns + "LastModified", entry.LastWriteTime), new XElement(ns + "IsFolder", entry is DirectoryInfo)))) };
                case "CreateFolder":
                    string created = SitePath(parameter("url"));
                    if (ListOf(created) == null || !Directory.Exists(Path.GetDirectoryName(LocalPath(created))))
                        return Result(op, ns, "<Error ID=\"10\">FolderNotFound</Error>");
                    Directory.CreateDirectory(LocalPath(created));
                    return Result(op, ns, "<Result/>");
                default:
                    throw new Exception("Operation not supported: " + op);
            }
        }

        private static object[] Result(string op, XNamespace ns, object content) { return new object[] { new XElement(ns + (op + "Result"), content) }; }

        private static XElement InNamespace(XElement element, XNamespace ns)
        {
            return new XElement(ns + element.Name.LocalName, element.Attributes(), element.Elements().Select(child => InNamespace(child, ns)));
        }

        private static XElement ListNode(XElement list, XNamespace ns) { return new XElement(ns + "List", list.Attributes()); }

        private static string RootFolder(XElement list) { return ((string)list.Attribute("RootFolder")).Split('/').Last(); }

        /// <summary>By title or by its GUID name, with or without braces.</summary>
        private XElement List(string name)
        {
            XElement list = m_Site.Elements("List").FirstOrDefault(l => (string)l.Attribute("Title") == name
                || string.Equals(((string)l.Attribute("Name")).Trim('{', '}'), name.Trim('{', '}'), StringComparison.OrdinalIgnoreCase));
            if (list == null)
                throw new Exception("List does not exist: " + name);
            return list;
        }

        /// <summary>The list whose root folder a site-relative path lies in, or null.</summary>
        private XElement ListOf(string sitePath)
        {
            return m_Site.Elements("List").FirstOrDefault(list => sitePath.StartsWith(RootFolder(list) + "/", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The site-relative path of an absolute or server-relative URL.</summary>
        private string SitePath(string url)
        {
            string path = Uri.UnescapeDataString(url.Contains("://") ? new Uri(url).AbsolutePath : url);
            return path.StartsWith(m_SitePath + "/", StringComparison.OrdinalIgnoreCase) ? path.Substring(m_SitePath.Length + 1) : path.TrimStart('/');
        }

        private string LocalPath(string sitePath) { return Path.Combine(m_Store, sitePath.Replace('/', Path.DirectorySeparatorChar)); }

        private XElement CopyIntoItem(string url, XElement call, XNamespace ns)
        {
            string item = SitePath(url), file = LocalPath(item);
            XElement list = ListOf(item);
            var result = new XElement(ns + "CopyResult", new XAttribute("ErrorCode", "Success"), new XAttribute("DestinationUrl", url));
            if (list == null || !Directory.Exists(Path.GetDirectoryName(file)))
            {
                result.SetAttributeValue("ErrorCode", "DestinationInvalid");
                result.SetAttributeValue("ErrorMessage", "The destination folder does not exist.");
                return result;
            }
            // A new item's ID is the count of item records in the whole store plus one, so all
            // lists share one sequence and a removed record lets a number return. SharePoint
            // numbers each list's items on their own and never reuses an ID.
            File.WriteAllBytes(file, Convert.FromBase64String((string)call.Element(ns + "Stream")));
            // An overwritten file keeps its item ID.
            int id = File.Exists(file + ".item.xml") ? (int)XElement.Load(file + ".item.xml").Attribute("ID")
                : Directory.GetFiles(m_Store, "*.item.xml", SearchOption.AllDirectories).Length + 1;
            new XElement("Item", new XAttribute("ID", id), new XAttribute("ContentType", (string)list.Element("ContentType").Attribute("Name")),
                call.Element(ns + "Fields").Elements().Select(field => new XElement("Field", new XAttribute("Name", (string)field.Attribute("InternalName")),
                    new XAttribute("Type", (string)field.Attribute("Type")), (string)field.Attribute("Value")))).Save(file + ".item.xml");
            return result;
        }

        /// <summary>Sets the content type of the item that the method's ID field names.</summary>
        private XElement UpdateItem(XElement list, XElement method, XNamespace ns)
        {
            // Only the method's ContentType field is applied, and its Cmd attribute is just
            // echoed, so New, Update and Delete act alike and other fields are dropped.
            // SharePoint's UpdateListItems instead carries out the command with every field given.
            Func<string, string> field = name => (string)method.Elements().FirstOrDefault(f => f.Name.LocalName == "Field" && (string)f.Attribute("Name") == name);
            string record = Directory.GetFiles(LocalPath(RootFolder(list)), "*.item.xml", SearchOption.AllDirectories)
                .FirstOrDefault(file => (string)XElement.Load(file).Attribute("ID") == field("ID"));
            string contentType = field("ContentType"), error = "0x00000000";
            if (record == null)
                error = "0x81020016";
            else if (contentType != null && !list.Elements("ContentType").Any(c => (string)c.Attribute("Name") == contentType))
                error = "0x80070057";
            else if (contentType != null)
            {
                XElement item = XElement.Load(record);
                item.SetAttributeValue("ContentType", contentType);
                item.Save(record);
            }
            return new XElement(ns + "Result", new XAttribute("ID", method.Attribute("ID").Value + "," + method.Attribute("Cmd").Value), new XElement(ns + "ErrorCode", error));
        }
    }
}
