using System.IO;

/// <summary>
/// Reads return 0 only at the end of the audio; errors throw and are never reported as a short
/// count.
/// </summary>
public interface IAudioStream
{
    // Reads sample data from this stream into the given buffer; returns the number of bytes successfully read (0 -when finished).
    // On failure, this throws exceptions instead
    int Read(byte[] buffer, int offset, int length);

    long Length { get; }// How long the audio this stream refers to is
    int SampleSize { get; } // Number of bits per sample (PCM 16 bit is 16)
    bool Compressed { get; }// Yes if you are expected to use ICompressedDecoder
    float Volume { get; set; }
}

public interface IAudioStreamFactory
{
    /// <summary>
    /// The caller owns source; the lifetime of the stream is tied to source being closed.
    /// </summary>
    IAudioStream GetStream(Stream source);// Generate an audio stream, downloading it, if need be. If the stream needs to know when it should be collected and disposed, tie that behavior to source's close callbacks
}
