using NAudio.Wave;

namespace VoiceLink.Audio;

/// A stream of PCM for the speech recognisers.
///
/// NAudio's BufferedWaveProvider returns 0 when it has nothing, and a reader that
/// takes 0 from a Stream believes the stream ended.
///
/// Read here blocks instead. It waits for audio when there is none yet and returns
/// 0 only once the stream has finished and been drained.
public sealed class BlockingAudioStream : Stream
{
    private readonly BufferedWaveProvider _buffer;
    private readonly ManualResetEventSlim _dataReady = new(false);
    private volatile bool _finished;
    private long _fed;      // bytes ever written by Feed
    private long _read;     // bytes ever handed to a reader

    public BlockingAudioStream(WaveFormat format, int bufferSeconds = 10)
    {
        _buffer = new BufferedWaveProvider(format)
        {
            BufferDuration = TimeSpan.FromSeconds(bufferSeconds),
            ReadFully = false,
            DiscardOnBufferOverflow = true,   // never throw on the capture thread
        };
    }

    public void Feed(byte[] data, int offset, int count)
    {
        // Audio arriving after Finish is dropped, so a finished stream only drains.
        if (_finished) return;
        _buffer.AddSamples(data, offset, count);
        Interlocked.Add(ref _fed, count);
        _dataReady.Set();
    }

    /// Discard everything queued, so the next word starts clean instead of being
    /// read seconds behind the speaker.
    public void Reset()
    {
        _buffer.ClearBuffer();
        // Counts the cleared bytes as read so Position still equals Length once the buffer is
        // empty.
        Interlocked.Exchange(ref _read, Interlocked.Read(ref _fed));
    }

    /// How far behind real speech the stream is being read.
    public TimeSpan Backlog => TimeSpan.FromSeconds(_buffer.BufferedBytes / (double)MicCapture.Format.AverageBytesPerSecond);

    public void Finish() { _finished = true; _dataReady.Set(); }
    public int BufferedBytes => _buffer.BufferedBytes;

    public override int Read(byte[] buffer, int offset, int count)
    {
        while (true)
        {
            int got = _buffer.Read(buffer, offset, count);
            if (got > 0)
            {
                Interlocked.Add(ref _read, got);
                return got;                    // hand over whatever there is now
            }
            if (_finished) return 0;           // really, finished: the only place 0 is returned

            // Nothing queued and not finished: wait for Feed to signal. Reset first so the
            // wait cannot miss audio that arrives between the Read above and the Wait.
            _dataReady.Reset();
            got = _buffer.Read(buffer, offset, count);
            if (got > 0) { Interlocked.Add(ref _read, got); return got; }
            if (_finished) return 0;
            // Returns after 100 ms even without a signal, then loops to read again.
            _dataReady.Wait(100);              // bounded, so a Finish() that raced us still drains cleanly
        }
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override void Flush() { }
    public override long Length => Interlocked.Read(ref _fed);
    /// <summary>
    /// Position can't be set and Seek moves nothing; both only report how many bytes have been
    /// read.
    /// </summary>
    public override long Position { get => Interlocked.Read(ref _read); set { } }
    public override long Seek(long offset, SeekOrigin origin) => Interlocked.Read(ref _read);
    public override void SetLength(long value) { }
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException("read-only; use Feed()");
    protected override void Dispose(bool disposing)
    {
        // Finish runs before the event is disposed, so a reader inside Wait is released first.
        if (disposing) { Finish(); _dataReady.Dispose(); }
        base.Dispose(disposing);
    }
}
