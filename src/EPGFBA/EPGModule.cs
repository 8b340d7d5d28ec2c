/*
 * Restores the HTTP Authorization header at the start of each request from five encrypted cookies.
 * Init hooks BeginRequest, whose handler calls DecodeCredentialCookies. That method reads the
 * cadata, cadataKey, cadataIV, cadataSig and cadataTTL cookies and gets the site's certificates
 * from the IIS https binding and a configured thumbprint. For each certificate it RSA-decrypts an
 * AES key and IV, checks an encrypted expiry block, and then decrypts the header value.
 * Certificates are cached in static fields after the first successful lookup, guarded by a
 * double-checked lock. Any failure is written to the event log and answered with a 302 to the
 * logoff page.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.DirectoryServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Web.Administration;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Security.Cryptography;
using System.Xml.Serialization;
using EPGFBA;
using MWSassF;
using MWExceptionHandling;
using Logger;

namespace EPGFBA
{
    /// <summary>
    /// ASP.NET may create one module instance per HttpApplication instance, so the certificate
    /// cache is kept in static fields that every instance in the AppDomain shares.
    /// </summary>
    public class EPGModule : IHttpModule
    {
        #region initialization
        /// <summary>
        /// Shared by GetSslCertificate and GetSslCertificates and set only after a lookup returns
        /// something. Once true, neither method queries IIS again, so a changed binding or
        /// certificate is only picked up when the AppDomain restarts.
        /// </summary>
        static bool bSslCertificateLoaded = false;
        /// <summary>
        /// Serializes the first load so that concurrent first requests do not all enumerate IIS
        /// sites and certificate stores.
        /// </summary>
        static object objLock = new object();
        /// <summary>
        /// Cache filled by GetSslCertificate; stays null until a lookup succeeds.
        /// </summary>
        static X509Certificate2 WebSiteSSLCertificate;
        /// <summary>
        /// Cache filled by GetSslCertificates; this is the list DecodeCredentialCookies tries in
        /// order.
        /// </summary>
        static List<X509Certificate2> listWebSiteSSLCertificates;
        #endregion
        #region IHTTPmodule interface
        /// <summary>
        /// Nothing to release per instance; the cached certificates are static and outlive each
        /// module instance.
        /// </summary>
        public void Dispose()
        {
        }
        /// <summary>
        /// Only BeginRequest is subscribed here, so all the work of this module happens in
        /// OnBeginRequest.
        /// </summary>
        public void Init(HttpApplication application)
        {
            application.BeginRequest += new EventHandler(OnBeginRequest);
            Logger.SingletonLogger.Instance.Log(Logger.LoggingLevel.Error, "{0} ", "OwaGuradModule Initialized");
        }
        #endregion

        public EPGModule()
        {
        }
        #region Init
        private void OnEndRequest(Object sender, EventArgs e)
        {
        }
        #endregion
        #region OnBeginRequest functions
        /// <summary>
        /// BeginRequest fires before AuthenticateRequest in the ASP.NET pipeline, so a header
        /// restored here is in place when authentication runs.
        /// </summary>
        private void OnBeginRequest(Object sender, EventArgs e)
        {
            HttpApplication httpApplication = (HttpApplication)sender;
            DecodeCredentialCookies(httpApplication);
        }

        /// <summary>
        /// Maps the request's IIS site ID to its Site in ServerManager. It takes the certificate
        /// hash and store name from the first https binding that has both, then scans that
        /// LocalMachine store for a certificate whose hash matches byte for byte. Returns null when
        /// INSTANCE_ID is missing or not an integer, when no site has that ID, or when no
        /// certificate matches.
        /// </summary>
        private static X509Certificate2 GetWebsiteCertificate(HttpRequest httpRequest)
        {
            int instanceNumber;

            X509Certificate2 websiteCert = null; // We will return this one if we didn't find a certificate

            // INSTANCE_ID holds the numeric IIS site ID, for example "1", which is compared with
            // Site.Id below.
            string strInstanceNumber = httpRequest.ServerVariables["INSTANCE_ID"];
            if (!string.IsNullOrEmpty(strInstanceNumber) && Int32.TryParse(strInstanceNumber, out instanceNumber))
            {
                byte[] certHash = null;
                string certStoreName = null;

                //Get the certificate from the site bindings

                using (ServerManager serverManager = new ServerManager())
                {
                    Site site = null;
                    foreach (Site siteIter in serverManager.Sites)
                    {
                        if (siteIter.Id == instanceNumber)
                        {
                            site = siteIter;
                            Logger.SingletonLogger.Instance.Log(Logger.LoggingLevel.Error, "{0} {1}", "GetWebsiteCertificate find site Index", instanceNumber);
                            break;
                        }
                    }

                    if (site != null)
                    {
                        // Stops at the first https binding carrying both a hash and a store name;
                        // bindings for other protocols are ignored.
                        foreach (Binding iterBindings in site.Bindings)
                        {
                            if (iterBindings.Protocol == "https")
                            {
                                certHash = iterBindings.CertificateHash;
                                certStoreName = iterBindings.CertificateStoreName;
                                if ((null != certHash) && (null != certStoreName))
                                {
                                    Logger.SingletonLogger.Instance.Log(Logger.LoggingLevel.Error, "{0} {1}", "GetWebsiteCertificate find https Certificate name ", certStoreName);
                                    break;
                                }
                            }
                        }
                        if ((null != certHash) || (null != certStoreName))
                        {
                            // Get the certificate store for the website. This works on local machine,
                            // We might have to actually impersonate a Windows user, if the website was on
                            // another machine like a file server
                            X509Store certStore = new X509Store(certStoreName, StoreLocation.LocalMachine);

                            // OpenExistingOnly makes Open throw if the named store does not exist
                            // instead of creating an empty one.
                            certStore.Open(OpenFlags.OpenExistingOnly);
                            try
                            {
                                var certCollection = certStore.Certificates.GetEnumerator();
                                // The loop ends as soon as websiteCert is set, so only the first
                                // matching certificate in store order is returned.
                                while (certCollection.MoveNext()&& websiteCert==null)
                                {
                                    var cert = certCollection.Current;
                                    byte[] certHashCheck = cert.GetCertHash();
                                    // Lengths are compared first so the byte loop cannot index
                                    // past either array; a SHA-1 hash, for example, is 20 bytes on
                                    // both sides.
                                    if (certHashCheck.Length == certHash.Length)
                                    {
                                        bool match = true;
                                        for (int i = 0; i < certHashCheck.Length; i++)
                                        {
                                            if (certHashCheck[i] != certHash[i])
                                            {
                                                match = false;
                                                break;
                                            }
                                        }
                                        if (match)
                                        {
                                            websiteCert = cert;
                                            Logger.SingletonLogger.Instance.Log(Logger.LoggingLevel.Error, "{0} {1} Certificate name {2}", "GetWebsiteCertificate found matching certificate in store  ", certStoreName, websiteCert.FriendlyName);
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                // Closed in finally so the store handle is released even if
                                // enumeration or GetCertHash throws.
                                certStore.Close();                                
                            }
                            if (websiteCert == null)
                            {
                                Logger.SingletonLogger.Instance.Log(Logger.LoggingLevel.Error, "{0} ", "GetWebsiteCertificate didn't find an SSL certificate");
                            }
                        }
                    }
                }
            }

            return websiteCert;
        }



        /// <summary>
        /// Works like GetWebsiteCertificate but collects up to two certificates from the binding's
        /// store. A certificate is added when its Thumbprint equals the thumbprint from
        /// OGUtility.GetThumbPrintCert, or else when its hash equals the binding hash. Each step is
        /// recorded as trace info in errDetails. The list is returned empty rather than null when
        /// nothing is found.
        /// </summary>
        private static List<X509Certificate2> GetWebsiteCertificates(HttpRequest httpRequest,ref MWErrorDetails errDetails)
        {
            int instanceNumber;

            List<X509Certificate2> websiteCertList = new List<X509Certificate2>(); // We will return this one empty if we didn't find a certificate
            string thumbprint = "";
            if (OGUtility.GetThumbPrintCert(ref thumbprint, ref errDetails))
            {
                // Drops everything up to and including the first colon, so "name:AB12" becomes
                // "AB12". A colon at index 0 is left in place because indexOf must be greater than
                // 0.
                int indexOf = thumbprint.IndexOf(':');
                if (indexOf > 0)
                {
                    thumbprint = thumbprint.Remove(0, indexOf + 1);
                }
                errDetails.AddTraceInfo("Thumbprint", thumbprint);
            }

            string strInstanceNumber = httpRequest.ServerVariables["INSTANCE_ID"];
			if (!string.IsNullOrEmpty(strInstanceNumber) && Int32.TryParse(strInstanceNumber, out instanceNumber))
            {
                byte[] certHash = null;
                string certStoreName = null;

                //Get the certificate from the site bindings

                using (ServerManager serverManager = new ServerManager())
                {
                    Site site = null;
                    foreach (Site siteIter in serverManager.Sites)
                    {
                        if (siteIter.Id == instanceNumber)
                        {
                            site = siteIter;
                            errDetails.AddTraceInfo("GetWebsiteCertificate find site Index", instanceNumber.ToString());
                            Logger.SingletonLogger.Instance.Log(Logger.LoggingLevel.Info, "{0} {1}", "GetWebsiteCertificate find site Index", instanceNumber);
                            break;
                        }
                    }

                    if (site != null)
                    {
                        foreach (Binding iterBindings in site.Bindings)
                        {
                            if (iterBindings.Protocol == "https")
                            {
                                certHash = iterBindings.CertificateHash;
                                certStoreName = iterBindings.CertificateStoreName;
                                if ((null != certHash) && (null != certStoreName))
                                {
                                    errDetails.AddTraceInfo("GetWebsiteCertificate find https Certificate name", certStoreName);
                                    Logger.SingletonLogger.Instance.Log(Logger.LoggingLevel.Error, "{0} {1}", "GetWebsiteCertificate find https Certificate name ", certStoreName);
                                    break;
                                }
                            }
                        }
                        if ((null != certHash) || (null != certStoreName))
                        {
                            // Get the certificate store for the website. This works on local machine,
                            // We might have to actually impersonate a Windows user, if the website was on
                            // another machine like a file server
                            X509Store certStore = new X509Store(certStoreName, StoreLocation.LocalMachine);

                            certStore.Open(OpenFlags.OpenExistingOnly);
                            try
                            {
                                var certCollection = certStore.Certificates.GetEnumerator();
                                // Stops after two entries. Because the hash test sits in the else
                                // branch, a certificate that matches both the thumbprint and the
                                // hash is added only once.
                                while (certCollection.MoveNext() && websiteCertList.Count()<2)
                                {
                                    var cert = certCollection.Current;
                                    // Plain string equality, which is case-sensitive, so the
                                    // configured value must match the store's Thumbprint text
                                    // exactly.
                                    if (thumbprint == cert.Thumbprint)
                                    {
                                        websiteCertList.Add(cert);
                                        errDetails.AddTraceInfo("Thumbprint Match Certificate name", certStoreName);
                                        errDetails.AddTraceInfo("FriendlyName", cert.FriendlyName);
                                        errDetails.AddTraceInfo("Thumbprint", cert.Thumbprint);
                                        Logger.SingletonLogger.Instance.Log(Logger.LoggingLevel.Error, "{0} {1} Certificate name {2}, Thumbprint {3}", "GetWebsiteCertificate found signing matching certificate in store", certStoreName, cert.FriendlyName, cert.Thumbprint);
                                    }
                                    else
                                    {
                                        byte[] certHashCheck = cert.GetCertHash();
                                        if (certHashCheck.Length == certHash.Length)
                                        {
                                            bool match = true;
                                            for (int i = 0; i < certHashCheck.Length; i++)
                                            {
                                                if (certHashCheck[i] != certHash[i])
                                                {
                                                    match = false;
                                                    break;
                                                }
                                            }
                                            if (match)
                                            {
                                                websiteCertList.Add(cert);
                                                errDetails.AddTraceInfo("Hash match Certificate name", certStoreName);
                                                errDetails.AddTraceInfo("FriendlyName", cert.FriendlyName);
                                                Logger.SingletonLogger.Instance.Log(Logger.LoggingLevel.Error, "{0} {1} Certificate name {2}", "GetWebsiteCertificate found matching certificate in store  ", certStoreName, cert.FriendlyName);
                                            }
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                certStore.Close();
                            }
                            // An empty result is recorded as an error but still returned;
                            // GetSslCertificates turns it into an exception.
                            if (websiteCertList.Count()==0)
                            {
                                errDetails.AddAditionalError("GetWebsiteCertificates didn't find an SSL certificate", "EMPTY");
                                Logger.SingletonLogger.Instance.Log(Logger.LoggingLevel.Error, "{0} ", "GetWebsiteCertificates didn't find an SSL certificate");
                            }                            
                        }
                    }
                }
            }

            return websiteCertList;
        }
         

        /// <summary>
        /// Lazily loads the single site certificate with double-checked locking. When a load fails
        /// the flag stays false, so the next request tries again. If nothing is cached, it throws
        /// "Missing Certicate".
        /// </summary>
        private static X509Certificate2 GetSslCertificate(HttpRequest httpRequest)
        {
            // The unlocked read is the fast path once loaded; the second check inside the lock
            // stops a thread that waited on the lock from loading again.
            if (bSslCertificateLoaded == false)
            {
                lock (objLock)
                {
                    if (bSslCertificateLoaded == false)
                    {
                        X509Certificate2 tmpx509Certificate2 = GetWebsiteCertificate(httpRequest);
                        if (tmpx509Certificate2 != null)
                        {
                            WebSiteSSLCertificate = tmpx509Certificate2;
                            bSslCertificateLoaded = true;
                        }
                        else
                        {
                            Logger.SingletonLogger.Instance.Log(Logger.LoggingLevel.Error, "{0} ", "GetSslCertificate got NULL X509Certificate2");
                        }
                    }
                }
            }

            if (WebSiteSSLCertificate == null)
            {
                throw new Exception("Missing Certicate");
            }

            return WebSiteSSLCertificate;
        }


        /// <summary>
        /// List version of GetSslCertificate, used by DecodeCredentialCookies. A failed or empty
        /// load is logged, added to errDetails and retried on the next call. An empty cache throws,
        /// and DecodeCredentialCookies' outer catch turns that into a redirect.
        /// </summary>
        private static List<X509Certificate2> GetSslCertificates(HttpRequest httpRequest, ref MWErrorDetails errDetails)
        {
            if (bSslCertificateLoaded == false)
            {
                lock (objLock)
                {
                    if (bSslCertificateLoaded == false)
                    {
                        List<X509Certificate2> tmpx509Certificate2List = GetWebsiteCertificates(httpRequest,ref errDetails);
                        if (tmpx509Certificate2List != null && tmpx509Certificate2List.Count()>0)
                        {
                            listWebSiteSSLCertificates =tmpx509Certificate2List;
                            bSslCertificateLoaded = true;
                        }
                        else
                        {
                            Logger.SingletonLogger.Instance.Log(Logger.LoggingLevel.Error, "{0} ", "GetSslCertificates got NULL X509Certificate2 or empty list");
                            errDetails.AddAditionalError("GetSslCertificates","got NULL X509Certificate2 or empty list");
                        }
                    }
                }
            }

            // Reached on every call, including after a failed load in this call, so the caller
            // always gets a non-empty list or an exception.
            if (listWebSiteSSLCertificates == null || listWebSiteSSLCertificates.Count() == 0)
            {
                Logger.SingletonLogger.Instance.Log(Logger.LoggingLevel.Error, "{0} ", "GetSslCertificates got NULL X509Certificate2 or empty list throw an exception because can not decode credentials");
                errDetails.AddAditionalError("GetSslCertificates", " throw an exception because can not decode credentials");
                throw new Exception("Missing Certicate");
            }

            return listWebSiteSSLCertificates;
        }


        /// <summary>
        /// Reads the five cookies in a fixed order and stops at the first missing one, so
        /// errDetails names only the first absent cookie. The ref values for cookies after it keep
        /// whatever the caller passed in.
        /// </summary>
        private Boolean CollectCookies(HttpRequest httpRequest, ref string sCadataCookie, ref string sCadataKey, ref string sCadataIVCookie, ref string sCadataSigCookie, ref string sCadataTTLCookie,ref MWErrorDetails errDetails)
        {
            bool bOk = true;

            bOk = CollectCookie(httpRequest, "cadata", ref sCadataCookie, ref errDetails);
            if (bOk == true) bOk = CollectCookie(httpRequest, "cadataKey", ref sCadataKey, ref errDetails);
            if (bOk == true) bOk = CollectCookie(httpRequest, "cadataIV", ref sCadataIVCookie, ref errDetails);
            if (bOk == true) bOk = CollectCookie(httpRequest, "cadataSig", ref sCadataSigCookie, ref errDetails);
            if (bOk == true) bOk = CollectCookie(httpRequest, "cadataTTL", ref sCadataTTLCookie, ref errDetails);

            return bOk;
        }


        /// <summary>
        /// Returns false when the cookie is absent or its Value is null, recording the name in
        /// errDetails; otherwise it copies the value out and traces the name as found.
        /// </summary>
        private Boolean CollectCookie(HttpRequest httpRequest, string sCookieName, ref string sCookieVal, ref MWErrorDetails errDetails)
        {
            Boolean bOk = true;
            if (httpRequest.Cookies[sCookieName] != null && httpRequest.Cookies[sCookieName].Value != null)
            {
                sCookieVal = httpRequest.Cookies[sCookieName].Value;
                errDetails.AddTraceInfo(sCookieName, "found");
            }
            else
            {
                Logger.SingletonLogger.Instance.Log(Logger.LoggingLevel.Error, "{0} DecodeCredentialCookies {1} not found or EMPTY", sCookieName);
                errDetails.AddAditionalError(sCookieName, "not found or EMPTY");
                bOk = false;
            }
            return bOk;
        }



        /// <summary>
        /// Drives the whole restore for one request. It collects the cookies and gets the
        /// certificate list, then tries each certificate until one decrypts the Authorization
        /// header. bOK is reset for each certificate, so after the loop it reflects only the last
        /// certificate attempted; success breaks out with bOK true. Any false result leads to an
        /// event log entry and a redirect to the logoff page.
        /// </summary>
        private void DecodeCredentialCookies(HttpApplication httpApplication)
        {
            HttpContext httpContext = httpApplication.Context;
            HttpRequest httpRequest = httpContext.Request;
            MWErrorDetails errDetails = new MWErrorDetails();
            Boolean bOK = true;
            try
            {
                #region Decrypt & Encrypt encrypted cookies
                // Read data from cookies
                string sCadataCookie = null;
                string sCadataKey = null;
                string sCadataIVCookie = null;
                string sCadataSigCookie = null;
                string sCadataTTLCookie = null;

                bOK = CollectCookies(httpRequest, ref sCadataCookie, ref sCadataKey, ref sCadataIVCookie, ref sCadataSigCookie, ref sCadataTTLCookie, ref errDetails);
                if (bOK == true && sCadataCookie != null && sCadataKey != null && sCadataIVCookie != null && sCadataSigCookie != null && sCadataTTLCookie != null)
                {
                    // Throws when no certificate can be found; the outer catch at the bottom
                    // handles it, so the loop below always sees at least one certificate.
                    var listX509Certificate2 = GetSslCertificates(httpRequest, ref errDetails);
                    foreach (X509Certificate2 x509Certificate2 in listX509Certificate2)
                    {
                        // Returns null when the certificate has no RSA private key, for example a
                        // certificate imported without its key.
                        RSA privateKeyRSA = x509Certificate2.GetRSAPrivateKey();
                        // Reset per certificate so a failure with a previous certificate does not
                        // stop this one from being tried.
                        bOK = true;
                        if (privateKeyRSA == null)
                        {
                            errDetails.AddAditionalError("No RSA private key for certificate", x509Certificate2.Thumbprint);
                            bOK = false;
                            // Moves on to the next certificate; if this was the last one, bOK
                            // stays false and the request is redirected.
                            continue;
                        }

                        try
                        {
                            errDetails.AddTraceInfo("Friendly Name", x509Certificate2.FriendlyName);
                            errDetails.AddTraceInfo("ThumbPrint", x509Certificate2.Thumbprint);
                            errDetails.AddTraceInfo("Valid To", x509Certificate2.GetExpirationDateString());

                            #region decode cookies trying all certificates on the server
                            try
                            {
                                byte[] btDecodedCadata = Convert.FromBase64String(sCadataKey);
                                byte[] btDecodedCadataIV = Convert.FromBase64String(sCadataIVCookie);
                                Logger.SingletonLogger.Instance.Log(Logger.LoggingLevel.Info, "{0} ", "DecodeCredentialCookies privateKeyRSA Decrypt btDecodedCadata");
                                // OAEP with SHA-1 padding. Decrypting with the wrong certificate's
                                // key throws CryptographicException, which the catch below turns
                                // into a try with the next certificate.
                                byte[] btDecryptedCadata = privateKeyRSA.Decrypt(btDecodedCadata, RSAEncryptionPadding.OaepSHA1);
                                Logger.SingletonLogger.Instance.Log(Logger.LoggingLevel.Info, "{0} ", "DecodeCredentialCookies privateKeyRSA Decrypt btDecodedCadataIV");
                                byte[] btDecryptedCadataIV = privateKeyRSA.Decrypt(btDecodedCadataIV, RSAEncryptionPadding.OaepSHA1);

                                // Decrypted key and IV, now can be used to decrypt auth header
                                using (AesCryptoServiceProvider aesCypher = new AesCryptoServiceProvider())
                                {
                                    // The Key setter accepts only 16, 24 or 32 bytes and the IV
                                    // must be 16 bytes. Other lengths throw
                                    // CryptographicException, handled like a failed RSA decrypt.
                                    aesCypher.Key = btDecryptedCadata;
                                    aesCypher.IV = btDecryptedCadataIV;

                                    //Decrypt TTL
                                    using (ICryptoTransform decryptor2 = aesCypher.CreateDecryptor())
                                    {
                                        byte[] btDecodedCadataTTL = Convert.FromBase64String(sCadataTTLCookie);
                                        byte[] btCadataTTLFinalBlock = null;
                                        try
                                        {
                                            // A wrong key usually surfaces here as a padding
                                            // CryptographicException; bOK is set false and the
                                            // header is not attempted with this certificate.
                                            btCadataTTLFinalBlock = decryptor2.TransformFinalBlock(btDecodedCadataTTL, 0, btDecodedCadataTTL.Length);
                                        }
                                        catch (System.Security.Cryptography.CryptographicException ce)
                                        {
                                            Logger.SingletonLogger.Instance.Log(Logger.LoggingLevel.Error, "{0}  {1}", "DecodeCredentialCookies  TransformFinalBlock decrypting sCadataTTLCookie ", ce.Message);
                                            MWErrorHandler errorPageHelper = new MWErrorHandler();
                                            errDetails.AddAditionalError("CryptographicException decrypting sCadataTTLCookie", "thrown");
                                            errorPageHelper.GeneralException(ce, ref errDetails);
                                            bOK = false;
                                        }
                                        catch (System.FormatException fe)
                                        {
                                            MWErrorHandler errorPageHelper = new MWErrorHandler();
                                            errDetails.AddAditionalError("FormatException sCadataTTLCookie", "thrown");
                                            errorPageHelper.GeneralException(fe, ref errDetails);
                                            bOK = false;
                                        }
                                        // The decrypted block is read as 8 bytes of DateTime ticks
                                        // (machine byte order, little-endian on Windows) followed
                                        // by one flags byte. A block shorter than 9 bytes throws
                                        // an exception that none of the inner handlers catch, so
                                        // it ends processing at the outer catch.
                                        if (bOK == true)
                                        {
                                            //Read TTL 64Bit followed by Flags 8Bit
                                            Int64 i64AuthBeyondTimeOut = BitConverter.ToInt64(btCadataTTLFinalBlock, 0);
                                            // 9th byte is Flags
                                            int iFlags = btCadataTTLFinalBlock[8];
                                            // Stored in HttpContext.Items, so the flags are
                                            // visible to later code in this request only.
                                            HttpContext.Current.Items["Flags"] = iFlags;
                                            // Ticks are 100-nanosecond units since 0001-01-01 UTC;
                                            // 864000000000 ticks is one day. A value outside
                                            // DateTime's range throws ArgumentOutOfRangeException,
                                            // which goes to the outer catch.
                                            DateTime dtAuthBeyondTimeOut = new DateTime(i64AuthBeyondTimeOut, DateTimeKind.Utc);
                                            DateTime dtUtcNow = DateTime.UtcNow;
                                            // Only an expiry strictly earlier than now fails; an
                                            // expiry equal to UtcNow still passes.
                                            if (dtAuthBeyondTimeOut < dtUtcNow)
                                            {
                                                errDetails.AddAditionalError("Cookies timeout", "reached");
                                                errDetails.AddAditionalError(" TimeOut Time: ", dtAuthBeyondTimeOut.ToLongDateString() + " " + dtAuthBeyondTimeOut.ToLongTimeString());
                                                errDetails.AddAditionalError(" UtcNow Time: ", dtUtcNow.ToLongDateString() + " " + dtUtcNow.ToLongTimeString());
                                                Logger.SingletonLogger.Instance.Log(Logger.LoggingLevel.Error, "{0} {1} {2} {3}  {4} {5} {6}\tQS:{7}", "DecodeCredentialCookies ",
                                                    " LoginTimeout  440 - POST  TimeOut Time: ",
                                                    dtAuthBeyondTimeOut.ToLongDateString(), dtAuthBeyondTimeOut.ToLongTimeString(),
                                                    " UtcNow Time:",
                                                    dtUtcNow.ToLongDateString(), dtUtcNow.ToLongTimeString(),
                                                    httpRequest.QueryString.ToString());
                                                bOK = false;
                                            }
                                        }
                                    }

                                    // A fresh decryptor is created with the same key and IV, so
                                    // the header ciphertext is decrypted from the IV independently
                                    // of the TTL block.
                                    if (bOK == true)
                                    {
                                        // Decrypt Auth header now
                                        using (ICryptoTransform decryptor = aesCypher.CreateDecryptor())
                                        {
                                            byte[] btCadataFinalBlock = null;
                                            try
                                            {
                                                byte[] btDecodedCadataCat = Convert.FromBase64String(sCadataCookie);
                                                btCadataFinalBlock = decryptor.TransformFinalBlock(btDecodedCadataCat, 0, btDecodedCadataCat.Length);
                                                // Encoding.Unicode is UTF-16 little-endian, so the
                                                // plaintext must have been encoded that way; for
                                                // example, "Basic abc" would occupy 18 bytes.
                                                string CadataDecrypted = Encoding.Unicode.GetString(btCadataFinalBlock);
                                                // Writing to Request.Headers works only in the IIS
                                                // integrated pipeline; elsewhere it throws
                                                // PlatformNotSupportedException, which reaches the
                                                // outer catch.
                                                httpRequest.Headers["Authorization"] = CadataDecrypted;
                                                errDetails.AddTraceInfo("Authorization", "Restored");
                                                // Leaves the certificate loop with bOK still true,
                                                // so no redirect follows.
                                                break;
                                            }
                                            catch (System.Security.Cryptography.CryptographicException ce)
                                            {
                                                Logger.SingletonLogger.Instance.Log(Logger.LoggingLevel.Error, "{0}  {1}", "DecodeCredentialCookies  CryptographicException decrypting AES symetric Auth header", ce.Message);
                                                MWErrorHandler errorPageHelper = new MWErrorHandler();
                                                errDetails.AddAditionalError("CryptographicException decrypting AES symetric Auth header", "thrown");
                                                errorPageHelper.GeneralException(ce, ref errDetails);
                                                bOK = false;
                                            }
                                            catch (System.FormatException ce)
                                            {
                                                Logger.SingletonLogger.Instance.Log(Logger.LoggingLevel.Error, "{0}  {1}", "DecodeCredentialCookies  FormatException AES symetric Auth header", ce.Message);
                                                MWErrorHandler errorPageHelper = new MWErrorHandler();
                                                errDetails.AddAditionalError("FormatException AES symetric Auth header", "thrown");
                                                errorPageHelper.GeneralException(ce, ref errDetails);
                                                bOK = false;
                                            }
                                        }
                                    }
                                }
                            }
                            catch (System.Security.Cryptography.CryptographicException ce)
                            {
                                Logger.SingletonLogger.Instance.Log(Logger.LoggingLevel.Error, "{0}  {1}", "DecodeCredentialCookies CryptographicException decrypting cadata and CadataIV", ce.Message);
                                MWErrorHandler errorPageHelper = new MWErrorHandler();
                                errDetails.AddAditionalError("CryptographicException decrypting cadata", "thrown");
                                errorPageHelper.GeneralException(ce, ref errDetails);
                                bOK = false;
                                continue;
                            }
                            catch (System.FormatException fe)
                            {
                                Logger.SingletonLogger.Instance.Log(Logger.LoggingLevel.Error, "{0}  {1}", "DecodeCredentialCookies  FormatException decrypting cadata and CadataIV", fe.Message);
                                MWErrorHandler errorPageHelper = new MWErrorHandler();
                                errDetails.AddAditionalError("FormatException  decrypting cadata and CadataIV" ,"thrown");
                                errorPageHelper.GeneralException(fe, ref errDetails);
                                bOK = false;
                                continue;
                            }
                            #endregion
                        }
                        catch (System.Security.Cryptography.CryptographicException ce)
                        {
                            Logger.SingletonLogger.Instance.Log(Logger.LoggingLevel.Error, "{0}  {1}", "DecodeCredentialCookies CryptographicException decrypting cadataSig", ce.Message);
                            MWErrorHandler errorPageHelper = new MWErrorHandler();
                            errDetails.AddAditionalError("CryptographicException decrypting cadataSig", "thrown");
                            errorPageHelper.GeneralException(ce, ref errDetails);
                            bOK = false;
                        }
                        catch (System.FormatException fe)
                        {
                            Logger.SingletonLogger.Instance.Log(Logger.LoggingLevel.Error, "{0}  {1}", "DecodeCredentialCookies FormatException decrypting cadataSig", fe.Message);
                            MWErrorHandler errorPageHelper = new MWErrorHandler();
                            errDetails.AddAditionalError("FormatException  decrypting cadata and cadataSig", "thrown");
                            errorPageHelper.GeneralException(fe, ref errDetails);
                            bOK = false;
                        }
                    }
                }
                else
                {
                    Logger.SingletonLogger.Instance.Log(Logger.LoggingLevel.Error, "{0} ", "DecodeCredentialCookies one of the cookies were not found");
                    errDetails.AddAditionalError("One of the cookies were not found", "!!!");
                    bOK = false;
                }
                #endregion
            }
            catch (System.Exception ex)
            {
                Logger.SingletonLogger.Instance.Log(Logger.LoggingLevel.Error, "{0}  {1}", "DecodeCredentialCookies Got Exception", ex.Message);

                MWErrorHandler errorPageHelper = new MWErrorHandler();
                errDetails.AddAditionalError("Exception decrypting cadataSig", "thrown");
                errorPageHelper.GeneralException(ex, ref errDetails);
                bOK = false;
            }
            // A request that lacks any of the five cookies also arrives here with bOK false, so it
            // is redirected as well.
            if (bOK == false)
            {
                string errorDetails = "EPG Web failed to apply user credentials \r\n\r\n";
                MWExceptionHandler eh = new MWExceptionHandler();
                errorDetails += eh.GetErrorDetailsFormat(errDetails);
                // One Error entry with event ID 222 per failed request, containing the formatted
                // errDetails trace and errors.
                OGEventLog.WriteEventLogID(System.Diagnostics.EventLogEntryType.Error, 222, errorDetails);
                RedirectToLogonPage(httpContext);
            }
        }

        /// <summary>
        /// Sends a 302 to the fixed logoff path with headers that forbid caching the redirect.
        /// CompleteRequest then skips the remaining pipeline events up to EndRequest. Unlike
        /// Response.Redirect with ending, this does not throw ThreadAbortException.
        /// </summary>
        private void RedirectToLogonPage(HttpContext httpContext)
        {
            HttpResponse httpResponse = httpContext.Response;
            httpResponse.StatusCode = 302;
            httpResponse.RedirectLocation = "/owa/logoff.owa";
            httpResponse.AppendHeader("Cache-Control", "no-cache, must-revalidate, max-age=0, no-store, private, proxy-revalidate, s-maxage=0");
            httpContext.ApplicationInstance.CompleteRequest();
        }
        #endregion
    }
}
