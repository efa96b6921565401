using NorneLio.Core.Models;

namespace NorneLio.Core.Abstractions;

/// <summary>
/// Persistence for the app settings.
/// </summary>
public interface IAppSettingsStore
{
    AppSettings Get();
    /// <summary>
    /// Saves the whole settings object; there is no partial update.
    /// </summary>
    void Save(AppSettings settings);
}
