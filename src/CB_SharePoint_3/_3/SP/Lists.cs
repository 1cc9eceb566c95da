// SOAP client proxy for SharePoint's Lists.asmx, in the form a web reference generates (document/literal, wrapped).
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;

namespace CB_SharePoint_3._3.SP.Lists
{
    /// <summary>
    /// There is no constructor; Url must be set before any call.
    /// </summary>
    [WebServiceBinding(Name = "ListsSoap", Namespace = Ns)]
    public class Lists : SoapHttpClientProtocol
    {
        private const string Ns = "http://schemas.microsoft.com/sharepoint/soap/";

        /// <summary>
        /// Each method returns the raw XML node of the result element; no types are generated for
        /// the list data, so callers read it through the DOM.
        /// </summary>
        [SoapDocumentMethod(Ns + "GetListCollection", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode GetListCollection()
        {
            // The operation takes no parameters, hence the empty argument array.
            return (XmlNode)Invoke("GetListCollection", new object[0])[0];
        }

        [SoapDocumentMethod(Ns + "GetList", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode GetList(string listName)
        {
            return (XmlNode)Invoke("GetList", new object[] { listName })[0];
        }

        [SoapDocumentMethod(Ns + "GetListContentTypes", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode GetListContentTypes(string listName, string contentTypeId)
        {
            // contentTypeId is sent exactly as given.
            return (XmlNode)Invoke("GetListContentTypes", new object[] { listName, contentTypeId })[0];
        }

        [SoapDocumentMethod(Ns + "GetListContentType", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode GetListContentType(string listName, string contentTypeId)
        {
            return (XmlNode)Invoke("GetListContentType", new object[] { listName, contentTypeId })[0];
        }

        /// <summary>
        /// updates travels as an XmlNode, so the serializer writes it into the request as it is,
        /// and the caller decides its whole shape.
        /// </summary>
        [SoapDocumentMethod(Ns + "UpdateListItems", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode UpdateListItems(string listName, XmlNode updates)
        {
            // Index 0 of Invoke's array is the operation's single return value.
            return (XmlNode)Invoke("UpdateListItems", new object[] { listName, updates })[0];
        }
    }
}
