// Stand-in for OutputDuplication.TryAcquireNextFrame, which later SharpDX versions have and the
// only served version, 4.0.1, lacks. It does the same work through AcquireNextFrame and returns
// the frame's result, DXGI_ERROR_WAIT_TIMEOUT included, instead of throwing.
namespace SharpDX.DXGI
{
    internal static class OutputDuplicationExtensions
    {
        public static Result TryAcquireNextFrame(this OutputDuplication duplication, int timeoutInMilliseconds, out OutputDuplicateFrameInformation frameInformation, out Resource desktopResource)
        {
            try
            {
                duplication.AcquireNextFrame(timeoutInMilliseconds, out frameInformation, out desktopResource);
                return Result.Ok;
            }
            catch (SharpDXException exception)
            {
                frameInformation = default(OutputDuplicateFrameInformation);
                desktopResource = null;
                return exception.ResultCode;
            }
        }
    }
}
