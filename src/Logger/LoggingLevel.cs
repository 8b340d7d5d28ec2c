namespace Logger
{
    public enum LoggingLevel
    {
        Info,
        Error,
        Fatal,
        Warn,
        Debug,
        Off
    }
}
