/*
 * Records for a signed feed: an envelope pairing payload text with its signature, and the
 * payload's fields, including optional per-package content proofs.
 */
using System.Text.Json;

namespace ZalreMex.Launcher;

public sealed record FeedEnvelope(string Payload, string Signature);
public sealed record FeedPayload(
    int Schema,
    string AppId,
    string Channel,
    DateTimeOffset PublishedUtc,
    DateTimeOffset ExpiresUtc,
    JsonElement Feed,
    Dictionary<string, PackageContentProof>? Contents = null);
