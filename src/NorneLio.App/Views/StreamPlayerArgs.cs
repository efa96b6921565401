/*
 * Holds the four values OpenAsync needs to locate a peer's file: user, device, root and path.
 */
namespace NorneLio.App.Views;

public sealed record StreamPlayerArgs(long TargetUserId, string TargetDeviceId, string RootId, string Path);
