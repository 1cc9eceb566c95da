/*
 * Sends GET or POST requests to a URL, optionally with network credentials, and parses the
 * response body as an XML document. Both Get and Post build an HttpWebRequest without keep-alive
 * and pass it to XmlReply. XmlReply opens the response, loads it as XML with DTDs ignored and no
 * resolver, and returns the parsed document. The overloads without credentials pass a null user
 * name and password.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.XPath;

namespace CB_SharePoint.SharePoint
{
    internal class HttpWrapper
    {
        private const int ChunkSize = 1048576;

        internal static XmlDocument Get(string command)
        {
            return Get(command, null, null);
        }

        internal static XmlDocument Get(string command, string userName, string password)
        {
            var request = (HttpWebRequest)WebRequest.Create(command);

            // A null user name leaves Credentials unset; the password is used only together with a
            // user name.
            if (userName != null)
                request.Credentials = new NetworkCredential(userName, password);

            request.KeepAlive = false;
            request.ContentType = "text/xml";
            request.Method = "GET";
            request.Headers["X-IDCRL_ACCEPTED"] = "t";

            return XmlReply(request);
        }

        private static XmlDocument XmlReply(HttpWebRequest request)
        {
            using (WebResponse webResponse = request.GetResponse())
            {
                using (Stream responseStream = webResponse.GetResponseStream())
                {
                    using (var reader = new XmlTextReader(responseStream))
                    {
                        // Ignoring DTDs and clearing both resolvers stops the parser from fetching
                        // external entities or documents that the reply refers to.
                        reader.DtdProcessing = DtdProcessing.Ignore;
                        reader.XmlResolver = null;

                        var xmlReply = new XmlDocument();
                        xmlReply.XmlResolver = null;

                        try
                        {
                            xmlReply.Load(reader);
                        }
                        catch (System.Exception)
                        {
                            // Any parse failure comes out as this one message, without the
                            // original exception attached.
                            throw new System.Exception("Invalid xml server reply.");
                        }

                        return xmlReply;
                    }
                }
            }
        }

        internal static XmlDocument Post(string command, string xmlRequest)
        {
            return Post(command, xmlRequest, null, null);
        }

        internal static XmlDocument Post(string command, string xmlRequest, string userName, string password)
        {
            // ContentLength below uses the UTF-8 byte count, not the string length; for example
            // "é" is one character but two bytes.
            var rawRequest = new UTF8Encoding().GetBytes(xmlRequest);

            var request = (HttpWebRequest)WebRequest.Create(command);

            if (userName != null)
                request.Credentials = new NetworkCredential(userName, password);

            request.KeepAlive = false;
            request.ContentType = "application/soap+xml; type=entry";
            request.Method = "POST";
            request.ContentLength = rawRequest.Length;

            using (Stream requestStream = request.GetRequestStream())
                requestStream.Write(rawRequest, 0, rawRequest.Length);

            return XmlReply(request);
        }
    }
}
