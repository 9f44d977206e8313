using System;
using System.ServiceModel;
using System.Windows.Browser;
using SilverlightCRMHelper.Model;

namespace SilverlightCRMHelper
{
    public static class SilverlightUtility
    {
        /// <summary>
        /// A client for the organization service of the CRM server whose page hosts the app: the
        /// part of the page's address before /WebResources/ names the server and organization.
        /// </summary>
        public static OrganizationServiceClient GetSoapService()
        {
            string page = HtmlPage.Document.DocumentUri.AbsoluteUri;
            Uri serviceUrl = new Uri(page.Substring(0, page.IndexOf("/WebResources/", StringComparison.OrdinalIgnoreCase)) +
                "/XRMServices/2011/Organization.svc/web");

            BasicHttpBinding binding = new BasicHttpBinding(Uri.UriSchemeHttps == serviceUrl.Scheme ?
                BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.TransportCredentialOnly);
            binding.MaxReceivedMessageSize = Int32.MaxValue;
            return new OrganizationServiceClient(binding, new EndpointAddress(serviceUrl));
        }
    }
}
