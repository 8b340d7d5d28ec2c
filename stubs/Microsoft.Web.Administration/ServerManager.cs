// Stand-in for IIS's Microsoft.Web.Administration (Windows-only, not served by NuGet): only the members
// that EPGModule calls. It reads the sites and their bindings from the applicationHost.config-style
// file that the APPLICATIONHOST_CONFIG environment variable names.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class ServerManager : IDisposable
    {
        public readonly List<Site> Sites;

        public ServerManager()
        {
            XDocument config = XDocument.Load(Environment.GetEnvironmentVariable("APPLICATIONHOST_CONFIG"));
            Sites = config.Descendants("site").Select(site => new Site
            {
                Id = (long)site.Attribute("id"),
                Bindings = site.Descendants("binding").Select(binding => new Binding
                {
                    Protocol = (string)binding.Attribute("protocol"),
                    CertificateHash = FromHex((string)binding.Attribute("certificateHash")),
                    CertificateStoreName = (string)binding.Attribute("certificateStoreName")
                }).ToList()
            }).ToList();
        }

        private static byte[] FromHex(string hex)
        {
            if (hex == null)
            {
                return null;
            }
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            }
            return bytes;
        }

        public void Dispose()
        {
        }
    }

    public sealed class Site
    {
        public long Id;
        public List<Binding> Bindings;
    }

    public sealed class Binding
    {
        public string Protocol;
        public byte[] CertificateHash;
        public string CertificateStoreName;
    }
}
