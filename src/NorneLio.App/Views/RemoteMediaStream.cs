/*
 * Exposes a remote file as a seekable, read-only WinRT stream for playback. OpenAsync wraps a peer
 * streaming session. ReadAsync turns the position and count into chunk lookups through
 * GetChunkAsync. GetChunkAsync serves a chunk from a dictionary keyed by chunk index or fetches
 * its byte range from the session, then evicts the entries farthest from that chunk once the cap
 * is exceeded. Each chunk access, hit or miss, schedules a background Prefetch of the next chunk.
 * The cache is shared with the prefetch tasks and guarded by one semaphore, which is held only
 * around dictionary access and not during network reads.
 */
using System.Runtime.InteropServices.WindowsRuntime;

using Windows.Foundation;
using Windows.Storage.Streams;

using NorneLio.Streaming;

namespace NorneLio.App.Views;

/// <summary>
/// Adapts a remote peer's file (held in a shared folder) into the WinRT
/// random-access stream the built-in MediaPlayerElement consumes via
/// MediaSource.CreateFromStream.
///
/// Reads are lazily fetched in <see cref="ChunkSize"/>-byte blocks and
/// cached in a small cache so rapid seek-back doesn't cost another
/// round-trip, and the next chunk is pre-fetched in the background so
/// sequential playback stays ahead of the decoder.
/// </summary>
public sealed class RemoteMediaStream : IRandomAccessStreamWithContentType
{
    /// <summary>
    /// Chunk index is the absolute offset divided by ChunkSize, so chunk k covers bytes from
    /// k*ChunkSize up to (k+1)*ChunkSize.
    /// </summary>
    private const int ChunkSize = 65532;
    private const int MaxCachedChunks = 64;

    private readonly IPeerMediaStream _session;
    private readonly Dictionary<long, byte[]> _cache = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Current read offset, advanced by ReadAsync and clamped to Size by the Position setter.
    /// </summary>
    private ulong _position;

    private RemoteMediaStream(IPeerMediaStream session)
    {
        _session = session;
    }

    public static async Task<RemoteMediaStream> OpenAsync(
        IPeerStreamingService streaming,
        long targetUserId,
        string targetDeviceId,
        string rootId,
        string path,
        CancellationToken ct = default)
    {
        var session = await streaming.OpenStreamAsync(targetUserId, targetDeviceId, rootId, path, ct);
        return new RemoteMediaStream(session);
    }

    public string ContentType => _session.MimeType;

    public bool CanRead => true;

    public bool CanWrite => false;

    public ulong Size
    {
        get => (ulong)_session.TotalSize;
        // Setter ignores the value, so the size can't be changed.
        set { }
    }

    public ulong Position
    {
        get => _position;
        // Seeking past the end clamps to Size, so the next ReadAsync returns an empty buffer.
        set => _position = value > Size ? Size : value;
    }

    public IRandomAccessStream CloneStream()
    {
        throw new NotSupportedException("Streaming sessions are not cloneable.");
    }

    public IInputStream GetInputStreamAt(ulong position)
    {
        throw new NotSupportedException("Use ReadAsync/Seek.");
    }

    public IOutputStream GetOutputStreamAt(ulong position)
    {
        throw new NotSupportedException("Read-only stream.");
    }

    public void Seek(ulong position)
    {
        Position = position;
    }

    /// <summary>
    /// Implements IInputStream.ReadAsync by repeatedly fetching the
    /// backing chunks that cover [Position, Position + count). Normally
    /// one iteration; more than one when a read crosses a chunk
    /// boundary.
    /// </summary>
    public IAsyncOperationWithProgress<IBuffer, uint> ReadAsync(
        IBuffer buffer,
        uint count,
        InputStreamOptions options)
    {
        return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<IBuffer, uint>(
            async (ct, progress) =>
            {
                // The remaining bytes bound the request. For example, Size 100, position 90 and
                // count 4096 give 10. At the end this is 0, and an empty buffer is returned.
                var requested = (int)Math.Min(count, Size - _position);
                if (requested <= 0)
                {
                    buffer.Length = 0;
                    return buffer;
                }

                var collected = new byte[requested];
                var filled = 0;

                while (filled < requested)
                {
                    var pos = (long)_position + filled;
                    var chunkData = await GetChunkAsync(pos, ct);
                    // Example with ChunkSize 65532: pos 65530 lies in chunk 0 at offset 65530, so
                    // 2 bytes are copied from it. The next pass, at pos 65532, reads chunk 1 from
                    // offset 0.
                    var offsetInChunk = (int)(pos % ChunkSize);
                    var copyLen = Math.Min(chunkData.Length - offsetInChunk, requested - filled);
                    Array.Copy(chunkData, offsetInChunk, collected, filled, copyLen);
                    filled += copyLen;
                }

                // Position advances only after the loop, so each pass derives pos from the
                // starting position plus the bytes already filled.
                _position += (ulong)filled;

                if (options.HasFlag(InputStreamOptions.Partial))
                {
                    progress.Report((uint)filled);
                }

                using (var stream = buffer.AsStream())
                {
                    stream.Write(collected, 0, filled);
                }

                // Length is set to the bytes actually written, which may be fewer than count near
                // the end of the file.
                buffer.Length = (uint)filled;
                return buffer;
            });
    }

    public IAsyncOperationWithProgress<uint, uint> WriteAsync(IBuffer buffer)
    {
        throw new NotSupportedException("Read-only stream.");
    }

    public IAsyncOperation<bool> FlushAsync()
    {
        throw new NotSupportedException("Read-only stream.");
    }

    public void Dispose()
    {
        // Session disposal is started but not awaited, because Dispose is synchronous.
        _ = _session.DisposeAsync().AsTask();
        _gate.Dispose();
    }

    private async Task<byte[]> GetChunkAsync(long absolutePosition, CancellationToken ct)
    {
        var index = absolutePosition / ChunkSize;

        // The lock covers only the cache lookup and is released before the network read, so
        // prefetches aren't blocked during the fetch.
        await _gate.WaitAsync(ct);
        try
        {
            if (_cache.TryGetValue(index, out var cached))
            {
                Prefetch(index + 1);
                return cached;
            }
        }
        finally
        {
            _gate.Release();
        }

        var offset = index * ChunkSize;
        // The last chunk is shortened to the bytes left in the file.
        var length = (int)Math.Min(ChunkSize, _session.TotalSize - offset);
        var data = await _session.ReadRangeAsync(offset, length, ct);

        await _gate.WaitAsync(ct);
        try
        {
            // Plain assignment replaces any copy a prefetch stored in the meantime.
            _cache[index] = data;
            // Simple eviction: drop the chunk furthest from the
            // current read position once we exceed the cap, so a long
            // file doesn't pin all of RAM.
            while (_cache.Count > MaxCachedChunks)
            {
                // The chunk just stored has distance 0 and every other key is farther, so another
                // entry is removed.
                var evict = FindFarthest(index);
                if (evict < 0 || !_cache.Remove(evict))
                {
                    break;
                }
            }
        }
        finally
        {
            _gate.Release();
        }

        Prefetch(index + 1);
        return data;
    }

    /// <summary>
    /// Linear scan that returns the cached key with the largest index distance from the given
    /// chunk, or -1 when the cache is empty. Callers hold the gate.
    /// </summary>
    private long FindFarthest(long from)
    {
        var worst = -1L;
        var worstDistance = -1L;
        foreach (var key in _cache.Keys)
        {
            var distance = Math.Abs(key - from);
            if (distance > worstDistance)
            {
                worstDistance = distance;
                worst = key;
            }
        }
        return worst;
    }

    private void Prefetch(long nextIndex)
    {
        var nextOffset = nextIndex * ChunkSize;
        // Nothing is prefetched past the last chunk.
        if (nextOffset >= _session.TotalSize)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await _gate.WaitAsync();
                var already = _cache.ContainsKey(nextIndex);
                _gate.Release();
                if (already)
                {
                    return;
                }

                var length = (int)Math.Min(ChunkSize, _session.TotalSize - nextOffset);
                // Runs with no cancellation token, so it continues independently of the read that
                // triggered it.
                var next = await _session.ReadRangeAsync(nextOffset, length, default);

                await _gate.WaitAsync();
                try
                {
                    // TryAdd leaves alone an entry that the read path has already stored.
                    _cache.TryAdd(nextIndex, next);
                }
                finally
                {
                    _gate.Release();
                }
            }
            catch
            {
                // Pre-fetch failures are ignored; the main read path
                // will surface any real error through its own request.
            }
        });
    }
}
