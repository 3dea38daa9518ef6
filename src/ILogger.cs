/*
 * Logging contract; Err focuses the log by default, Log does not.
 */
namespace ytdl
{
    interface ILogger
    {
        void Log(object msg, bool focus = false);
        void Err(object msg, bool focus = true);
    }
}
