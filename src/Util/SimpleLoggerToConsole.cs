/*
 * Writes log lines to standard output with an INFO, ERROR or VERBOSE prefix; verbose lines appear
 * only if enabled at construction, which defaults to off.
 */
using System;

namespace Brimerel.Sysadex.Device.Sdk.Util
{
    public class SimpleLoggerToConsole : ISimpleLogger
    {
        private readonly bool _showVerbose;

        public SimpleLoggerToConsole(bool showVerbose = false)
        {
            _showVerbose = showVerbose;
        }

        public void Info(string message)
        {
            Console.WriteLine("INFO " + message);
        }

        public void Error(string message)
        {
            // Errors go to standard output as well, not standard error.
            Console.WriteLine("ERROR " + message);
        }

        public void Verbose(string message)
        {
            if (_showVerbose)
            {
                Console.WriteLine("VERBOSE " + message);
            }
        }
    }
}
