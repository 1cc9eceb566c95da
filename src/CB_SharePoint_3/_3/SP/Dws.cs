// SOAP client proxy for SharePoint's Dws.asmx, in the form a web reference generates (document/literal, wrapped).
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace CB_SharePoint_3._3.SP.Dws
{
    [WebServiceBinding(Name = "DwsSoap", Namespace = Ns)]
    public class Dws : SoapHttpClientProtocol
    {
        private const string Ns = "http://schemas.microsoft.com/sharepoint/soap/dws/";

        [SoapDocumentMethod(Ns + "CreateFolder", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string CreateFolder(string url)
        {
            return (string)Invoke("CreateFolder", new object[] { url })[0];
        }
    }
}
