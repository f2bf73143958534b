/*
 * Manages named panel API tokens in the PanelTokens collection: Create returns a random plaintext
 * token and keeps only its hash, and Verify checks a presented token against each enabled entry's
 * hash. Create, SetEnabled and Delete publish "panelTokens" on the optional change bus, and
 * disabling or deleting raises TokenRevoked with the entry id. List, Create and Verify first move
 * any legacy settings hash into the collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Identity;

namespace Airlock.Control.Panel;

/// <summary>
/// Multiple named panel API tokens (kiosk), CRUD over the panel token collection. Keys are
/// stored as the same PBKDF2 hashes as the legacy field; the plaintext is shown once on create.
/// Changes publish "panelTokens".
/// </summary>
public sealed class PanelTokenService
{
    private readonly Db _db;
    private readonly Airlock.Control.Redundancy.ConfigChangeBus? _bus;
    /// <summary>
    /// PasswordHasher takes the document as its user argument; the same instance hashes and
    /// verifies.
    /// </summary>
    private readonly PasswordHasher<PanelTokenDoc> _hasher = new();

    public PanelTokenService(Db db, Airlock.Control.Redundancy.ConfigChangeBus? bus = null)
    {
        _db = db;
        _bus = bus;
    }

    /// <summary>A token was revoked (disabled or deleted).</summary>
    public event Action<string>? TokenRevoked;

    public IEnumerable<PanelTokenDoc> List()
    {
        EnsureMigrated();
        return _db.PanelTokens.FindAll().OrderBy(t => t.CreatedAt);
    }

    public PanelTokenCreated Create(string label)
    {
        EnsureMigrated();
        var doc = new PanelTokenDoc
        {
            Id = "pk_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(),
            Label = label,
            Enabled = true,
            CreatedAt = DateTime.UtcNow,
        };
        // 32 random bytes become 43 base64url characters, so the token is "pt_" plus 43
        // characters.
        var token = "pt_" + Base64Url(RandomNumberGenerator.GetBytes(32));
        doc.SecretHash = _hasher.HashPassword(doc, token);
        _db.PanelTokens.Insert(doc);
        _bus?.Publish("panelTokens");
        return new PanelTokenCreated(doc.Id, token, doc.Label);
    }

    /// <summary>
    /// Publishes even when the state is unchanged; only disabling raises TokenRevoked, enabling
    /// raises nothing.
    /// </summary>
    public bool SetEnabled(string id, bool enabled)
    {
        var doc = _db.PanelTokens.FindById(id);
        if (doc == null) return false;
        doc.Enabled = enabled;
        _db.PanelTokens.Update(doc);
        _bus?.Publish("panelTokens");
        if (!enabled) TokenRevoked?.Invoke(id);
        return true;
    }

    /// <summary>
    /// Publishing and TokenRevoked happen only when an entry with that id was actually removed.
    /// </summary>
    public bool Delete(string id)
    {
        var ok = _db.PanelTokens.Delete(id);
        if (ok)
        {
            _bus?.Publish("panelTokens");
            TokenRevoked?.Invoke(id);
        }
        return ok;
    }

    /// <summary>Returns the enabled entry matching the plaintext token, or null.</summary>
    public PanelTokenDoc? Verify(string token, string? ip = null)
    {
        if (string.IsNullOrEmpty(token)) return null;
        EnsureMigrated();
        // Scans every enabled entry, so cost grows with the token count; the first hash match
        // wins.
        foreach (var doc in _db.PanelTokens.Find(t => t.Enabled))
        {
            // Any result other than Failed, including SuccessRehashNeeded, counts as a match; the
            // stored hash is not rewritten.
            if (_hasher.VerifyHashedPassword(doc, doc.SecretHash, token) != PasswordVerificationResult.Failed)
            {
                doc.LastUsed = DateTime.UtcNow;
                // A null ip keeps the previously recorded address.
                doc.LastIp = ip ?? doc.LastIp;
                _db.PanelTokens.Update(doc);
                return doc;
            }
        }
        return null;
    }

    /// <summary>One-time migration of the legacy single SettingsDoc.PanelTokenHash into the collection.</summary>
    private void EnsureMigrated()
    {
        var s = _db.GetSettings();
        if (string.IsNullOrEmpty(s.PanelTokenHash)) return;
        _db.PanelTokens.Insert(new PanelTokenDoc
        {
            Id = "pk_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(),
            Label = "Default (migrated)",
            SecretHash = s.PanelTokenHash,
            Enabled = true,
            CreatedAt = DateTime.UtcNow,
        });
        s.PanelTokenHash = "";
        _db.Settings.Upsert(s);
        _bus?.Publish("panelTokens");
        _bus?.Publish("settings");
    }

    /// <summary>
    /// Swaps '+' and '/' for '-' and '_' and drops '=' padding, giving URL-safe text.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
