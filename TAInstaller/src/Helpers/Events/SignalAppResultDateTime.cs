/*
 * Event arguments whose SignalTimeInUtc reads the UTC clock on each access.
 */
using System;

namespace TAInstaller.Helpers.Events
{
    public class SignalAppResultDateTime : EventArgs
    {
        public DateTime SignalTimeInUtc => DateTime.UtcNow;
    }
}
