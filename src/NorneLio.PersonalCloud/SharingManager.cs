using System.Security.Cryptography;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Models;

namespace NorneLio.PersonalCloud;

/// <summary>
/// ISharingManager: share links to a file or folder inside a PersonalCloud root, kept on this
/// device only. A link id is random and unguessable; a password is stored as a salted hash.
/// </summary>
public sealed class SharingManager : ISharingManager
{
    /// <summary>
    /// Stored in each hash string, so hashes made with a different count can still be read back.
    /// </summary>
    private const int PasswordIterations = 100_000;

    private readonly IShareLinkStore linkStore;
    private readonly IPersonalCloudManager personalCloud;
    private readonly Lock gate = new();

    public SharingManager(IShareLinkStore store, IPersonalCloudManager cloud)
    {
        linkStore = store;
        personalCloud = cloud;
    }

    public IReadOnlyList<ShareLink> GetLinks()
    {
        return linkStore.GetAll();
    }

    public ShareLink CreateLink(string rootId, string relativePath, string? password, DateTimeOffset? expiresAt, int? maxDownloads)
    {
        if (personalCloud.GetRoots().All(r => r.RootId != rootId))
        {
            throw new InvalidOperationException("Unknown PersonalCloud root '" + rootId + "'.");
        }

        // Throws when the path escapes the root.
        personalCloud.ResolvePath(rootId, relativePath);

        ShareLink link = new ShareLink
        {
            LinkId = Base64Url(RandomNumberGenerator.GetBytes(24)),
            RootId = rootId,
            RelativePath = relativePath,
            PasswordHash = string.IsNullOrEmpty(password) ? null : HashPassword(password),
            ExpiresAt = expiresAt,
            MaxDownloads = maxDownloads
        };
        lock (gate)
        {
            // Read-modify-write of the whole list; the lock keeps two concurrent calls from each
            // saving a list that lacks the other's link.
            linkStore.Save(linkStore.GetAll().Append(link).ToList());
        }

        return link;
    }

    public void Revoke(string linkId)
    {
        lock (gate)
        {
            // Marks the link revoked rather than removing it; an unknown id saves the list
            // unchanged.
            linkStore.Save(linkStore.GetAll().Select(l => l.LinkId == linkId ? l with { Revoked = true } : l).ToList());
        }
    }

    /// <summary>"pbkdf2-sha256$iterations$salt$hash", salt and hash in base64.</summary>
    private static string HashPassword(string password)
    {
        // A fresh salt per call, so equal passwords give different stored hashes.
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, PasswordIterations, HashAlgorithmName.SHA256, 32);
        return $"pbkdf2-sha256${PasswordIterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    private static string Base64Url(byte[] bytes)
    {
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
