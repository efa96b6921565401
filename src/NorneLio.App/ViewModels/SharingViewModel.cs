using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Models;

namespace NorneLio.App.ViewModels;

/// <summary>
/// View model for a single row of the share links list — a view model rather than the raw
/// <see cref="ShareLink"/> because the row needs its root's human-readable name, not its opaque id,
/// and needs derived text for password, expiry and downloads.
/// </summary>
public sealed class ShareLinkViewModel
{
    /// <summary>
    /// ShareLink carries only the root's id, so the readable name is passed in separately.
    /// </summary>
    private readonly string rootDisplayName;

    /// <summary>Builds a row from the service's model and the name of the root the link points into.</summary>
    /// <param name="link">The link, as recorded by the sharing service.</param>
    /// <param name="rootDisplayName">The human-readable name of the root the link points into, for display.</param>
    public ShareLinkViewModel(ShareLink link, string rootDisplayName)
    {
        this.rootDisplayName = rootDisplayName;
        Link = link;
    }

    /// <summary>The service's link this row was built from, kept for revoking it.</summary>
    public ShareLink Link { get; }

    /// <summary>The id of the link itself — the part that gets shared.</summary>
    public string LinkId => Link.LinkId;

    /// <summary>The root's name and the path within it, for display, e.g. "myD/docs/report.pdf".</summary>
    public string PathText => rootDisplayName + "/" + Link.RelativePath;

    /// <summary>Whether a password is required to download through this link.</summary>
    public bool HasPassword => Link.PasswordHash is { Length: > 0 };

    /// <summary>The expiry, in local time, or "never", for display.</summary>
    public string ExpiryText => Link.ExpiresAt is { } expiresAt ? expiresAt.ToLocalTime().ToString("g") : Loc.Get("Common_Never");

    /// <summary>The download count and the cap, formatted as "2 / 10", or the count with the unlimited text.</summary>
    public string DownloadsText => Link.MaxDownloads is { } max
        ? $"{Link.DownloadCount} / {max}"
        : Loc.Format("Sharing_DownloadsUnlimited", Link.DownloadCount);

    /// <summary>Whether the link has been revoked.</summary>
    public bool Revoked => Link.Revoked;

    /// <summary>
    /// Whether the "Revoke" button should be showing. The list shows revoked links too, and
    /// a revoked link has nothing left to revoke.
    /// </summary>
    public Visibility CanRevokeVisibility => Revoked ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>Whether the small "revoked" tag should be showing, the inverse of <see cref="CanRevokeVisibility"/>.</summary>
    public Visibility RevokedVisibility => Revoked ? Visibility.Visible : Visibility.Collapsed;
}

/// <summary>
/// View model for the sharing view — lists the user's shareable roots, all their share links,
/// creates and revokes links, and runs peer searches.
/// </summary>
public sealed class SharingViewModel
{
    private readonly ISharingManager sharing;
    private readonly IPeerSearchService search;
    private readonly IPersonalCloudManager personalCloud;

    /// <summary>Builds the view model, starting both collections empty until <see cref="Refresh"/> runs.</summary>
    public SharingViewModel(ISharingManager sharing, IPeerSearchService search, IPersonalCloudManager personalCloud)
    {
        this.sharing = sharing;
        this.search = search;
        this.personalCloud = personalCloud;
        Roots = [];
        Links = [];
    }

    /// <summary>Every personal-cloud root this device holds, for the link-creation form's root picker.</summary>
    public System.Collections.ObjectModel.ObservableCollection<PersonalCloudRoot> Roots { get; }

    /// <summary>Every share link this device holds, revoked ones included, for the list to show.</summary>
    public System.Collections.ObjectModel.ObservableCollection<ShareLinkViewModel> Links { get; }

    /// <summary>The most recent error message from creating a link, or <c>null</c> if the last creation succeeded.</summary>
    public string? ErrorMessage { get; private set; }

    /// <summary>Whether a search has been run since the view opened — tells the UI to show "no matches" rather than "nothing searched yet".</summary>
    public bool SearchWasRun { get; private set; }

    /// <summary>Reloads both the roots and the links from the service, clearing and repopulating each collection.</summary>
    public void Refresh()
    {
        // Roots must be filled before Links, because each link row looks up its root's name in
        // Roots.
        Roots.Clear();
        foreach (PersonalCloudRoot root in personalCloud.GetRoots())
        {
            Roots.Add(root);
        }

        // Rows are rebuilt as new objects on every refresh, so nothing carries over from the
        // previous rows.
        Links.Clear();
        foreach (ShareLink link in sharing.GetLinks())
        {
            // A link whose root is no longer among this device's roots shows its raw RootId. If
            // ids repeat, the first root wins.
            string rootName = Roots.FirstOrDefault(r => r.RootId == link.RootId)?.DisplayName ?? link.RootId;
            Links.Add(new ShareLinkViewModel(link, rootName));
        }
    }

    /// <summary>
    /// Creates a share link for the chosen root and relative path. Returns false and leaves the error
    /// in <see cref="ErrorMessage"/> on any failure.
    /// </summary>
    /// <param name="rootId">The root the link points into — from <see cref="Roots"/>.</param>
    /// <param name="relativePath">The path within that root the link grants access to.</param>
    /// <param name="password">An optional password.</param>
    /// <param name="expiresAt">An optional expiry, after which nobody can download through the link.</param>
    /// <param name="maxDownloads">An optional cap on total downloads through this link.</param>
    public bool CreateLink(string rootId, string relativePath, string? password, DateTimeOffset? expiresAt, int? maxDownloads)
    {
        try
        {
            // An exception from Refresh is caught here too, so false can come back even though the
            // link was created.
            sharing.CreateLink(rootId, relativePath, password, expiresAt, maxDownloads);
            Refresh();
            // This class raises no change notifications, so callers must read ErrorMessage
            // themselves after the call returns.
            ErrorMessage = null;
            return true;
        }
        catch (Exception exception)
        {
            ErrorMessage = exception.Message;
            return false;
        }
    }

    /// <summary>Revokes the link and reloads the list.</summary>
    public void RevokeLink(string linkId)
    {
        // Exceptions from Revoke are not caught and reach the caller, and the refresh is then
        // skipped.
        sharing.Revoke(linkId);
        Refresh();
    }

    /// <summary>Runs a search across peers and returns whatever comes back.</summary>
    public async Task<IReadOnlyList<PeerSearchResult>> SearchAsync(string query)
    {
        // The flag is set before awaiting, so it stays true even if the search throws.
        SearchWasRun = true;
        return await search.SearchAsync(query);
    }
}
