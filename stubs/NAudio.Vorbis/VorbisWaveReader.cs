// Stand-in for the NAudio.Vorbis package, which no registry here serves: an Ogg Vorbis file as a
// 32-bit float WaveStream, decoded by the NVorbis package.
using NAudio.Wave;
using NVorbis;

namespace NAudio.Vorbis;

public class VorbisWaveReader : WaveStream
{
    private readonly VorbisReader _reader;
    private float[] _samples = Array.Empty<float>();

    public VorbisWaveReader(string fileName)
    {
        _reader = new VorbisReader(fileName);
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_reader.SampleRate, _reader.Channels);
    }

    public override WaveFormat WaveFormat { get; }

    public override long Length => _reader.TotalSamples * WaveFormat.BlockAlign;

    public override long Position
    {
        get => _reader.SamplePosition * WaveFormat.BlockAlign;
        set => _reader.SamplePosition = value / WaveFormat.BlockAlign;
    }

    public override TimeSpan TotalTime => _reader.TotalTime;

    public override int Read(byte[] buffer, int offset, int count)
    {
        // Whole sample frames only, as float samples copied into the byte buffer.
        int floats = count / WaveFormat.BlockAlign * _reader.Channels;
        if (_samples.Length < floats) _samples = new float[floats];
        int read = _reader.ReadSamples(_samples, 0, floats);
        Buffer.BlockCopy(_samples, 0, buffer, offset, read * sizeof(float));
        return read * sizeof(float);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _reader.Dispose();
        base.Dispose(disposing);
    }
}
