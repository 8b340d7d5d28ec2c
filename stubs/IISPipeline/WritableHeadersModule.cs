// Stand-in for IIS's integrated pipeline, where a module may set the request's headers: Mono keeps
// HttpRequest.Headers read-only, so this module, registered before EPGModule, makes it writable.
using System;
using System.Collections.Specialized;
using System.Reflection;
using System.Web;

namespace IISPipeline
{
    public class WritableHeadersModule : IHttpModule
    {
        private static readonly PropertyInfo isReadOnly =
            typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic);

        public void Init(HttpApplication application)
        {
            application.BeginRequest += (sender, e) => isReadOnly.SetValue(((HttpApplication)sender).Request.Headers, false);
        }

        public void Dispose()
        {
        }
    }
}
