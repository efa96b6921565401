/*
 * Maps platform strings to packaged device artwork and loads each image at most once per platform
 * key.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace NorneLio.App.ViewModels;

/// <summary>
/// Platform artwork for <see cref="NorneLio.Core.Models.PeerDevice"/>.
/// </summary>
internal static class DevicePlatformImages
{
    /// <summary>
    /// The case-insensitive comparer lets "Android" and "android" resolve to the same file.
    /// </summary>
    private static readonly Dictionary<string, string> FileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["android"] = "device-android.png",
        ["ios"] = "device-iphone.png",
        ["windows"] = "device-win.png",
        ["macos"] = "device-mac.png",
        ["linux"] = "device-nix.png",
        ["nas"] = "device-nas.png",
        ["cli"] = "device_cli.png",
    };

    /// <summary>
    /// Uses the same comparer as FileNames, so differently cased inputs share one cached
    /// BitmapImage.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns an image for a known platform string, or null to keep the
    /// platform glyph.
    /// </summary>
    public static ImageSource? For(string? platform)
    {
        // Returns null for null, empty or unlisted platforms, so the caller can fall back to its
        // glyph.
        if (string.IsNullOrEmpty(platform) || !FileNames.TryGetValue(platform, out string? fileName))
        {
            return null;
        }

        if (Cache.TryGetValue(platform, out ImageSource? cached))
        {
            return cached;
        }

        // Builds an ms-appx URI, which points at the app package's Assets folder.
        var image = new BitmapImage(new Uri($"ms-appx:///Assets/devices/{fileName}"));
        Cache[platform] = image;
        return image;
    }
}
