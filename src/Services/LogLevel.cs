/*
 * Severity levels for log messages, with Adjustment as an extra level after Error.
 */
namespace TwoTile.Services
{
    public enum LogLevel { Debug, Info, Warning, Error, Adjustment }
}
