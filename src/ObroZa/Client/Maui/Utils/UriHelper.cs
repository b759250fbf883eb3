/*
 * Small network and URI helpers: a best-effort lookup of this machine's IP address and a joiner
 * that glues URL segments with exactly one slash between them.
 */
using ObroZa.Shared.Dtos;
using System;
using System.Linq;
using System.Net;

namespace ObroZa.Client.Maui.Utils
{
    public static class UriHelper
    {
        public static string GetIpAddress()
        {
            string ipAddress;
            try
            {
                var hostName = Dns.GetHostName();
                // The first address resolved for the machine's own host name is returned, which
                // may be IPv4 or IPv6; an empty array makes addresses[0] throw, which falls into
                // the catch.
                var addresses = Dns.GetHostAddresses(hostName);

                if (addresses != null)
                {
                    ipAddress = addresses[0].ToString();
                }
                else
                {
                    ipAddress = string.Empty;
                }
                return ipAddress;
            }
            catch
            {
                // Any lookup failure returns this fixed address instead of throwing.
                return "4.2.2.4";
            }
        }

        public static string CombineUri(params string[] uriParts)
        {
            string uri = string.Empty;
            if (uriParts != null && uriParts.Count() > 0)
            {
                char[] trims = new char[] { '\\', '/' };
                uri = (uriParts[0] ?? string.Empty).TrimEnd(trims);
                for (int i = 1; i < uriParts.Count(); i++)
                {
                    uri = string.Format("{0}/{1}", uri.TrimEnd(trims), (uriParts[i] ?? string.Empty).TrimStart(trims));
                }
            }
            return uri;
        }


    }
}
