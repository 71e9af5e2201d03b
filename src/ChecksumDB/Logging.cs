/*
 * Logging contract that receives an exception with a severity, currently only Warning.
 */
using System;

namespace ASORSYNC.Logging
{
    public enum LogLevel
    {
        Warning
    }

    public interface IASORSYNC2Logger
    {
        void Log(LogLevel level, Exception e);
    }
}
