/*
 * Turns a failing COM HRESULT into a media exception. GetExceptionForHR yields null for success
 * codes such as zero, so those return without throwing.
 */
using System;
using Axis.MediaStreaming.MediaExceptions;

namespace Shared.VideoProcessing.FrameDecoding
{
    public static class Utility
    {
        public static void ThrowExceptionForHResult(int hresult, string errorMessage)
        {
            Exception exceptionForHR = System.Runtime.InteropServices.Marshal.GetExceptionForHR(hresult);
            if (exceptionForHR != null)
            {
                throw new GeneralMediaException(errorMessage, exceptionForHR);
            }
        }
    }
}
