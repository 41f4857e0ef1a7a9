// Stand-in for the WCF client types the geocode proxy is built with: plain holders, nothing is sent.
using System;

namespace System.ServiceModel
{
    public enum BasicHttpSecurityMode
    {
        None,
        Transport
    }

    public class BasicHttpBinding
    {
        public BasicHttpBinding(BasicHttpSecurityMode securityMode)
        {
            SecurityMode = securityMode;
        }

        public BasicHttpSecurityMode SecurityMode { get; private set; }
    }

    public class EndpointAddress
    {
        public EndpointAddress(string uri)
        {
            Uri = new Uri(uri);
        }

        public Uri Uri { get; private set; }
    }
}
