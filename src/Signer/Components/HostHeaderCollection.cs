using System.Net;

namespace Signer.Components
{
    /// <summary>
    /// Request headers that name the host of the address, as the browser sends them.
    /// </summary>
    public class HostHeaderCollection : WebHeaderCollection
    {
        public HostHeaderCollection(string host)
        {
            Add("Host", host);
        }
    }
}
