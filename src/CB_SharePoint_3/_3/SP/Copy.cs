// SOAP client proxy for SharePoint's Copy.asmx, in the form a web reference generates (document/literal, wrapped).
using System;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace CB_SharePoint_3._3.SP.Copy
{
    /// <summary>
    /// There is no constructor here; Url, inherited from SoapHttpClientProtocol, must be set before
    /// a call, and Invoke posts to it.
    /// </summary>
    [WebServiceBinding(Name = "CopySoap", Namespace = Copy.Ns)]
    public class Copy : SoapHttpClientProtocol
    {
        /// <summary>
        /// Internal rather than private, so the XmlType attributes of the other types in this
        /// namespace can use it.
        /// </summary>
        internal const string Ns = "http://schemas.microsoft.com/sharepoint/soap/";

        /// <summary>
        /// In wrapped literal style the SOAPAction is Ns plus the method name, and each parameter
        /// becomes a child element named after it, so the parameter names must not change.
        /// </summary>
        [SoapDocumentMethod(Ns + "CopyIntoItems", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public uint CopyIntoItems(string SourceUrl, string[] DestinationUrls, FieldInformation[] Fields, [XmlElement(DataType = "base64Binary")] byte[] Stream, out CopyResult[] Results)
        {
            // Invoke returns the return value first and then the out parameters in order, so index
            // 0 is the uint result and index 1 is Results.
            object[] results = Invoke("CopyIntoItems", new object[] { SourceUrl, DestinationUrls, Fields, Stream });
            Results = (CopyResult[])results[1];
            return (uint)results[0];
        }
    }

    /// <summary>
    /// XmlAttribute puts each value in an attribute of the element, not in a child element.
    /// </summary>
    [XmlType(Namespace = Copy.Ns)]
    public class FieldInformation
    {
        [XmlAttribute] public FieldType Type;
        [XmlAttribute] public string DisplayName;
        [XmlAttribute] public string InternalName;
        [XmlAttribute] public Guid Id;
        [XmlAttribute] public string Value;
    }

    [XmlType(Namespace = Copy.Ns)]
    public class CopyResult
    {
        /// <summary>
        /// Enums are serialized by member name, so these names are the values on the wire.
        /// </summary>
        [XmlAttribute] public CopyErrorCode ErrorCode;
        [XmlAttribute] public string ErrorMessage;
        [XmlAttribute] public string DestinationUrl;
    }

    /// <summary>
    /// Reordering the members changes nothing on the wire; renaming one breaks the mapping to the
    /// service's strings.
    /// </summary>
    [XmlType(Namespace = Copy.Ns)]
    public enum CopyErrorCode { Success, DestinationInvalid, DestinationMWS, SourceInvalid, DestinationCheckedOut, InvalidUrl, Unknown }

    [XmlType(Namespace = Copy.Ns)]
    public enum FieldType
    {
        Invalid, Integer, Text, Note, DateTime, Counter, Choice, Lookup, Boolean, Number, Currency, URL, Computed, Threading, Guid,
        MultiChoice, GridChoice, Calculated, File, Attachments, User, Recurrence, CrossProjectLink, ModStat, AllDayEvent, Error
    }
}
