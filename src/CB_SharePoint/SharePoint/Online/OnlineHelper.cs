/*
 * Gets the SharePoint Online sign-in cookies in two steps, all inside the constructor. First it
 * posts a WS-Trust issue request with the user name and password to the Microsoft sign-in service
 * and takes the binary security token out of the SOAP reply. Then it posts that token to the
 * site's sign-in form and checks that FedAuth and rtFa have landed in CookieContainer. A finished
 * instance therefore holds both cookies; each failure along the way throws instead.
 */
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

namespace CB_SharePoint.SharePoint.Online
{
	/// <summary>
	/// Signs in to a SharePoint Online site and keeps its FedAuth and rtFa cookies. Any other site
	/// throws at once, before anything is sent.
	/// </summary>
	internal class OnlineHelper
	{
		private const string StsUrl = "https://login.microsoftonline.com/extSTS.srf";

		/// <summary>
		/// Placeholder {0} is the user name, {1} the password and {2} the site address the token
		/// applies to. The template holds no other braces, which string.Format would read as
		/// placeholders.
		/// </summary>
		private const string TokenRequest = "<s:Envelope xmlns:s='http://www.w3.org/2003/05/soap-envelope' xmlns:a='http://www.w3.org/2005/08/addressing'><s:Header>"
			+ "<a:Action s:mustUnderstand='1'>http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Issue</a:Action>"
			+ "<a:ReplyTo><a:Address>http://www.w3.org/2005/08/addressing/anonymous</a:Address></a:ReplyTo><a:To s:mustUnderstand='1'>" + StsUrl + "</a:To>"
			+ "<o:Security s:mustUnderstand='1' xmlns:o='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd'>"
			+ "<o:UsernameToken><o:Username>{0}</o:Username><o:Password>{1}</o:Password></o:UsernameToken></o:Security></s:Header>"
			+ "<s:Body><t:RequestSecurityToken xmlns:t='http://schemas.xmlsoap.org/ws/2005/02/trust'>"
			+ "<wsp:AppliesTo xmlns:wsp='http://schemas.xmlsoap.org/ws/2004/09/policy'><a:EndpointReference><a:Address>{2}</a:Address></a:EndpointReference></wsp:AppliesTo>"
			+ "<t:KeyType>http://schemas.xmlsoap.org/ws/2005/05/identity/NoProofKey</t:KeyType><t:RequestType>http://schemas.xmlsoap.org/ws/2005/02/trust/Issue</t:RequestType>"
			+ "<t:TokenType>urn:oasis:names:tc:SAML:1.0:assertion</t:TokenType></t:RequestSecurityToken></s:Body></s:Envelope>";

		/// <summary>
		/// Receives the cookies the site sets in reply to the token POST.
		/// </summary>
		internal CookieContainer CookieContainer { get; } = new CookieContainer();

		internal OnlineHelper(Uri uri, string userName, string password)
		{
			// The suffix test ignores case, so team.SharePoint.com passes; any other host fails
			// before the credentials are sent anywhere.
			if (!uri.Host.EndsWith(".sharepoint.com", StringComparison.OrdinalIgnoreCase))
				throw new Exception("Not a SharePoint Online site: " + uri.Host);

			// Each value is XML-escaped before formatting, so a password a<b&c goes into the
			// envelope as a&lt;b&amp;c.
			var reply = HttpWrapper.Post(StsUrl, string.Format(TokenRequest, SecurityElement.Escape(userName), SecurityElement.Escape(password), SecurityElement.Escape(uri.ToString())));
			// local-name() finds the element whatever namespace prefix the reply uses.
			var token = reply.SelectSingleNode("//*[local-name()='BinarySecurityToken']");
			if (token == null)
			{
				var fault = reply.SelectSingleNode("//*[local-name()='Fault']");
				// When no token came, the text of a SOAP Fault becomes the message if the reply
				// has one.
				throw new Exception(fault != null ? fault.InnerText : "The sign-in service sent no security token.");
			}

			// TrimEnd avoids a double slash when the site URL ends in '/'.
			var request = (HttpWebRequest)WebRequest.Create(uri.ToString().TrimEnd('/') + "/_forms/default.aspx?wa=wsignin1.0");
			request.Method = "POST";
			request.ContentType = "application/x-www-form-urlencoded";
			request.CookieContainer = CookieContainer;
			// With redirects off, a redirect reply comes back as it is, the cookies it sets are
			// kept, and the page it points to is not fetched.
			request.AllowAutoRedirect = false;
			// The token text is the whole form body, not a name=value pair.
			var body = Encoding.UTF8.GetBytes(token.InnerText);
			using (Stream requestStream = request.GetRequestStream())
				requestStream.Write(body, 0, body.Length);
			// Only the cookies matter; the response body is discarded.
			request.GetResponse().Close();

			var cookies = CookieContainer.GetCookies(uri);
			if (cookies["FedAuth"] == null || cookies["rtFa"] == null)
				throw new Exception("The site set no FedAuth and rtFa cookies.");
		}
	}
}
