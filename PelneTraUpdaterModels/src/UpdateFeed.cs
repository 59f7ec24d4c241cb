/*
 * Holds an update feed read from JSON and picks which installer link and checksum the downloader
 * should fetch. Each link is usable only when it is an absolute https URI paired with a
 * 64-hex-digit SHA-256 string. A pair that fails either check is ignored as if absent. IsValid
 * needs both version strings non-blank and at least one passing pair, so a valid feed can still
 * lack the pair a given selection method looks for.
 */
using System;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace PelneTra.Updater.Models;

public sealed class UpdateFeed
{
    [JsonPropertyName("latest")]
    public required string Latest { get; init; }

    [JsonPropertyName("full_url")]
    public string? FullUrl { get; init; }

    [JsonPropertyName("full_sha256")]
    public string? FullSha256 { get; init; }

    [JsonPropertyName("light_url")]
    public string? LightUrl { get; init; }

    [JsonPropertyName("light_sha256")]
    public string? LightSha256 { get; init; }

    /// <summary>
    /// Kept for feeds from before the light and full links.
    /// </summary>
    [JsonPropertyName("url")]
    public string? Url { get; init; }

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; init; }

    [JsonPropertyName("min_supported")]
    public required string MinSupported { get; init; }

    [JsonPropertyName("notes")]
    public string? Notes { get; init; }

    public bool IsValid() =>
        !string.IsNullOrWhiteSpace(Latest)
        && !string.IsNullOrWhiteSpace(MinSupported)
        && (IsValidPair(FullUrl, FullSha256) || IsValidPair(LightUrl, LightSha256) || IsValidPair(Url, Sha256));

    /// <summary>
    /// The order of preference is light (only when canUseLight is true), then full, then the legacy
    /// url/sha256 pair, and channel names the one chosen. For example, a feed whose only valid pair
    /// is light, with canUseLight false, returns false and empty strings.
    /// </summary>
    public bool TrySelectInstaller(bool canUseLight, out string url, out string sha256, out string channel)
    {
        if (canUseLight && IsValidPair(LightUrl, LightSha256))
        {
            url = LightUrl!;
            sha256 = LightSha256!;
            channel = "light";
            return true;
        }

        if (IsValidPair(FullUrl, FullSha256))
        {
            url = FullUrl!;
            sha256 = FullSha256!;
            channel = "full";
            return true;
        }

        if (IsValidPair(Url, Sha256))
        {
            url = Url!;
            sha256 = Sha256!;
            channel = "legacy";
            return true;
        }

        url = string.Empty;
        sha256 = string.Empty;
        channel = string.Empty;
        return false;
    }

    /// <summary>
    /// Skips the light pair entirely and falls back from full to legacy.
    /// </summary>
    public bool TryGetFullInstaller(out string url, out string sha256)
    {
        if (IsValidPair(FullUrl, FullSha256))
        {
            url = FullUrl!;
            sha256 = FullSha256!;
            return true;
        }

        if (IsValidPair(Url, Sha256))
        {
            url = Url!;
            sha256 = Sha256!;
            return true;
        }

        url = string.Empty;
        sha256 = string.Empty;
        return false;
    }

    private static bool IsValidPair(string? url, string? sha256)
        => IsValidHttpsUrl(url) && IsValidSha256(sha256);

    /// <summary>
    /// Uri normalises the scheme to lower case, so an upper-case HTTPS prefix still passes, while
    /// relative, http and file links fail.
    /// </summary>
    private static bool IsValidHttpsUrl(string? url)
        => !string.IsNullOrWhiteSpace(url)
           && Uri.TryCreate(url, UriKind.Absolute, out var uri)
           && uri.Scheme == Uri.UriSchemeHttps;

    private static bool IsValidSha256(string? sha256)
        => !string.IsNullOrWhiteSpace(sha256) && Sha256Regex.IsMatch(sha256);

    /// <summary>
    /// Both letter cases are accepted, but a leading space or a 65th hex digit fails the match.
    /// </summary>
    private static readonly Regex Sha256Regex = new("^[a-fA-F0-9]{64}$", RegexOptions.Compiled);
}
