// SOAP client proxy for SharePoint's SiteData.asmx, in the form a web reference generates (document/literal, wrapped).
using System;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace CB_SharePoint_3._3.SP.SiteData
{
    /// <summary>
    /// There is no constructor; Url must be set before any call.
    /// </summary>
    [WebServiceBinding(Name = "SiteDataSoap", Namespace = SiteData.Ns)]
    public class SiteData : SoapHttpClientProtocol
    {
        /// <summary>
        /// Internal so that the XmlType attribute of _sFPUrl can use it; a private constant would
        /// not be visible there.
        /// </summary>
        internal const string Ns = "http://schemas.microsoft.com/sharepoint/soap/";

        [SoapDocumentMethod(Ns + "GetURLSegments", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public bool GetURLSegments(string strURL, out string strWebID, out string strBucketID, out string strListID, out string strItemID)
        {
            // The reply values come back as return value, strWebID, strBucketID, strListID,
            // strItemID, the same order as the out parameters.
            object[] results = Invoke("GetURLSegments", new object[] { strURL });
            strWebID = (string)results[1];
            strBucketID = (string)results[2];
            strListID = (string)results[3];
            strItemID = (string)results[4];
            return (bool)results[0];
        }

        [SoapDocumentMethod(Ns + "EnumerateFolder", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public uint EnumerateFolder(string strFolderUrl, out _sFPUrl[] vUrls)
        {
            // Index 0 is the uint return value, index 1 the vUrls array.
            object[] results = Invoke("EnumerateFolder", new object[] { strFolderUrl });
            vUrls = (_sFPUrl[])results[1];
            return (uint)results[0];
        }
    }

    /// <summary>
    /// With no XmlAttribute marks, these fields are serialized as child elements, unlike the
    /// attributes of Copy's FieldInformation.
    /// </summary>
    [XmlType(Namespace = SiteData.Ns)]
    public class _sFPUrl
    {
        public string Url;
        public DateTime LastModified;
        public bool IsFolder;
    }
}
