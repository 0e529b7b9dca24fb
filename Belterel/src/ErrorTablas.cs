/*
 * Exception thrown when a lookup table cannot be configured.
 */
using System;

namespace Belterel
{
    class ErrorTablas : Exception
    {
        public ErrorTablas(string msg) : base(msg)
        { }
    }
}
