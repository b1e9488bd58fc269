/*
 * Message kinds; each nonzero value is its own single bit, so values never overlap.
 */
#pragma warning disable 1591
namespace TalvoTra.Core
{
    public enum ErrorMessageType
    {
        None = 0,
        Show = 1,
        PollingShow = 2,
        Cancel = 4,
        Success = 8,
        Error = 16,
        Warning = 32,
        DataRetrivalCanceled = 64
    }
}
#pragma warning restore 1591
