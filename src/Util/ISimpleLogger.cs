/*
 * Declares a minimal logger with info, error and verbose levels.
 */
namespace Brimerel.Sysadex.Device.Sdk.Util
{
    public interface ISimpleLogger
    {
        void Info(string message);
        void Error(string message);
        void Verbose(string message);
    }
}
