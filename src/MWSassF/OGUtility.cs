using System.Configuration;
using MWExceptionHandling;

namespace MWSassF
{
    public static class OGUtility
    {
        // The signing certificate's thumbprint, from the application's settings
        public static bool GetThumbPrintCert(ref string thumbprint, ref MWErrorDetails errDetails)
        {
            string value = ConfigurationManager.AppSettings["ThumbPrintCert"];
            if (string.IsNullOrEmpty(value))
            {
                errDetails.AddAditionalError("ThumbPrintCert", "not set");
                return false;
            }
            thumbprint = value;
            return true;
        }
    }
}
