namespace NorneLio.Core.Models;

/// <summary>A local file or folder handed to <see cref="Abstractions.IPeerFileSender"/>.</summary>
public sealed record SendablePath;

/// <summary>An upload handed to <see cref="Abstractions.IUploadPeerSender"/>.</summary>
public sealed record Upload;

/// <summary>The outcome of an <see cref="Upload"/>.</summary>
public sealed record UploadResult;
