using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MWExceptionHandling
{
    public class MWErrorDetails
    {
        public readonly List<KeyValuePair<string, string>> TraceInfo = new List<KeyValuePair<string, string>>();
        public readonly List<KeyValuePair<string, string>> Errors = new List<KeyValuePair<string, string>>();

        public void AddTraceInfo(string key, string value)
        {
            TraceInfo.Add(new KeyValuePair<string, string>(key, value));
        }

        public void AddAditionalError(string key, string value)
        {
            Errors.Add(new KeyValuePair<string, string>(key, value));
        }
    }

    public class MWErrorHandler
    {
        public void GeneralException(Exception ex, ref MWErrorDetails errDetails)
        {
            errDetails.AddAditionalError(ex.GetType().Name, ex.Message);
        }
    }

    public class MWExceptionHandler
    {
        // The errors, then the trace info, one "key: value" a line
        public string GetErrorDetailsFormat(MWErrorDetails errDetails)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> detail in errDetails.Errors.Concat(errDetails.TraceInfo))
            {
                sb.AppendFormat("{0}: {1}\r\n", detail.Key, detail.Value);
            }
            return sb.ToString();
        }
    }

    public class MWException : Exception
    {
        public readonly MWErrorDetails ErrorDetails;

        public MWException(string message, MWErrorDetails errDetails) : base(message)
        {
            ErrorDetails = errDetails;
        }
    }

    public class HandlerMWException
    {
        public string HandleMWException(MWException ex, string src)
        {
            return ex.Message + "\r\n" + new MWExceptionHandler().GetErrorDetailsFormat(ex.ErrorDetails);
        }
    }
}
