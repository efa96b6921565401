/*
 * Sync rule modes and the kinds of Personal Cloud transfer.
 */
namespace NorneLio.Core.Models;

public enum SyncMode
{
    Read,
    OneWay,
    TwoWay,
    Mirror
}

public enum PersonalCloudTransferMode
{
    Upload,
    Download,
    Backup
}
