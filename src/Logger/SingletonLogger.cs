using System;
using log4net.Config;

namespace Logger
{
    public sealed class SingletonLogger
    {
        // log4net is configured once, from the application's configuration file (web.config in the host)
        private static readonly Lazy<Logger> instance = new Lazy<Logger>(() =>
        {
            XmlConfigurator.Configure();
            return new Logger();
        });

        public static Logger Instance
        {
            get { return instance.Value; }
        }
    }
}
