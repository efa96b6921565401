namespace NorneLio.Core.Models;

using System;
using System.Collections.Generic;
using System.Linq;
using NorneLio.Core.Protocol;

public sealed class TransferFileProgress
{
    public required PeerFileMetadata Metadata { get; init; }
    public required string LocalPath { get; set; }
    public long BytesTransferred { get; set; }
    public bool Verified { get; set; }
}

public sealed class TransferJob
{
    public required string TransferId { get; init; }
    public required TransferDirection Direction { get; init; }
    public required long PeerUserId { get; init; }
    public required string PeerDeviceId { get; init; }
    public required string PeerDeviceName { get; init; }
    public required List<TransferFileProgress> Files { get; init; }
    public TransferState State { get; set; }
    /// <summary>
    /// Both totals are re-summed over Files on every read, so they follow additions and per-file
    /// progress without any cached state.
    /// </summary>
    public long TotalSize => Files.Sum(f => f.Metadata.Size);
    public long TransferredBytes => Files.Sum(f => f.BytesTransferred);
    /// <summary>
    /// A zero total gives 0 instead of dividing by zero. The clamp keeps the result within 0..1,
    /// e.g. 150 bytes of 100 reads as 1.
    /// </summary>
    public double ProgressFraction => TotalSize != 0 ? Math.Clamp((double)TransferredBytes / TotalSize, 0, 1) : 0;
    public required DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? CompletedAt { get; set; }
    public string? SelectedTransport { get; set; }
    public long? PeerResumeUserId { get; set; }
    public string? PeerResumeDeviceId { get; set; }
    public string? ErrorMessage { get; set; }
    public double CurrentBytesPerSecond { get; set; }

    /// <summary>
    /// When set, this job corresponds to a Personal Cloud root
    /// transfer driven by the drive folder writer. The app's
    /// transfer list uses it to hide the per-file rows at the
    /// folder-writer level — only the root job surfaces.
    /// </summary>
    public PersonalCloudTransferTag? PersonalCloud { get; init; }

    /// <summary>
    /// For multi-device receives: the device whose Backup data this
    /// transfer is downloading. Null for account-only transfers and
    /// for sends. Used to keep one card per source device and to
    /// re-register folder purpose at transfer start.
    /// </summary>
    public string? SourceDeviceId { get; init; }

    /// <summary>
    /// For multi-device sends: the device that initiated the send.
    /// Null for account-only sends. Surfaces which device produced
    /// each in-flight send card when fanned out.
    /// </summary>
    public string? InitiatorDeviceId { get; init; }
}

/// <summary>
/// Metadata an app attaches to a transfer job that is materialising a
/// Personal Cloud drive root into local storage. The transfer list
/// keys off this to render Personal Cloud uploads and downloads as a
/// single folder-level row instead of dozens of per-file rows.
/// </summary>
public sealed record PersonalCloudTransferTag
{
    /// <summary>
    /// As a record, two tags with equal fields compare equal.
    /// </summary>
    public required string RootId { get; init; }
    public required string RelativePath { get; init; }
    public required PersonalCloudTransferMode Mode { get; init; }
    public long? BackupSession { get; init; }
}
