/*
 * Records a named audio device into chunk files under a directory, with adjustable gain,
 * announcing ready chunks through an event.
 */
using System;

namespace CallAgent.Core.Interfaces
{
    public interface IVoiceCaptureService
    {
        void StartChunkedRecording(string deviceName, string outputDirectory, float gain = 1.0f);
        void StopRecording();
        bool IsRecording { get; }
        event Action<string> OnChunkReady;
    }
}
