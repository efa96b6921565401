/*
 * Mirrors the persisted app settings as bindable properties and writes the whole set back on every
 * edit. The constructor reads the store once and fills the backing fields directly, so the
 * generated change handlers do not run and loading does not trigger a save. After that, each
 * property's change handler calls Persist, which builds a fresh AppSettings from all current
 * values and saves it. Byte sizes are shown in whole megabytes, and the transport is limited to
 * "http" or "sctp" on both load and save.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Models;

namespace NorneLio.App.ViewModels;

/// <summary>
/// The settings page. Loads the persisted copy on construction; each change
/// saves it immediately.
/// </summary>
public sealed partial class AppSettingsViewModel : ObservableObject
{
    private readonly IAppSettingsStore _store;

    public AppSettingsViewModel(IAppSettingsStore store)
    {
        _store = store;

        // Read once here. Later edits are pushed to the store but never read back from it.
        AppSettings settings = store.Get();
        _receiveFolder = settings.ReceiveFolder ?? "";
        _backupFolder = settings.BackupFolder ?? "";
        _autoAcceptFromTrusted = settings.AutoAcceptFromTrusted;
        // Integer division truncates toward whole megabytes. For example, 1572864 bytes loads as 1
        // MB, and any later save writes 1048576 bytes back.
        _autoAcceptMaxSizeMb = (int)(settings.AutoAcceptMaxSizeBytes / (1024L * 1024));
        _lowStorageThresholdMb = (int)(settings.LowStorageThresholdBytes / (1024L * 1024));
        _bandwidthLimitKBps = settings.BandwidthLimitKBps;
        _confirmHistoryDeletion = settings.ConfirmHistoryDeletion;
        _personalCloudEnabled = settings.PersonalCloudEnabled;
        // Any stored value other than the exact, case-sensitive "sctp" shows as "http".
        _mediaStreamingTransport = settings.MediaStreamingTransport == "sctp"
            ? "sctp"
            : "http";
    }

    [ObservableProperty] private string _receiveFolder;
    [ObservableProperty] private string _backupFolder;
    [ObservableProperty] private bool _autoAcceptFromTrusted;
    [ObservableProperty] private int _autoAcceptMaxSizeMb;
    [ObservableProperty] private int _lowStorageThresholdMb;
    [ObservableProperty] private int _bandwidthLimitKBps;
    [ObservableProperty] private bool _confirmHistoryDeletion;
    [ObservableProperty] private bool _personalCloudEnabled;
    /// <summary>"http" (default) or "sctp".</summary>
    [ObservableProperty] private string _mediaStreamingTransport;

    partial void OnReceiveFolderChanged(string value) => Persist();
    partial void OnBackupFolderChanged(string value) => Persist();
    partial void OnAutoAcceptFromTrustedChanged(bool value) => Persist();
    partial void OnAutoAcceptMaxSizeMbChanged(int value) => Persist();
    partial void OnLowStorageThresholdMbChanged(int value) => Persist();
    partial void OnBandwidthLimitKBpsChanged(int value) => Persist();
    partial void OnConfirmHistoryDeletionChanged(bool value) => Persist();
    partial void OnPersonalCloudEnabledChanged(bool value) => Persist();
    partial void OnMediaStreamingTransportChanged(string value) => Persist();

    /// <summary>
    /// Empty folder strings are saved as null. Negative numbers are clamped to 0. Megabytes are
    /// multiplied as long, so 3000 MB becomes 3145728000 bytes without int overflow.
    /// </summary>
    private void Persist() => _store.Save(new AppSettings
    {
        ReceiveFolder = string.IsNullOrEmpty(ReceiveFolder) ? null : ReceiveFolder,
        BackupFolder = string.IsNullOrEmpty(BackupFolder) ? null : BackupFolder,
        AutoAcceptFromTrusted = AutoAcceptFromTrusted,
        AutoAcceptMaxSizeBytes = Math.Max(0, AutoAcceptMaxSizeMb) * 1024L * 1024,
        LowStorageThresholdBytes = Math.Max(0, LowStorageThresholdMb) * 1024L * 1024,
        BandwidthLimitKBps = Math.Max(0, BandwidthLimitKBps),
        ConfirmHistoryDeletion = ConfirmHistoryDeletion,
        PersonalCloudEnabled = PersonalCloudEnabled,
        MediaStreamingTransport = MediaStreamingTransport == "sctp"
            ? "sctp"
            : "http"
    });
}
