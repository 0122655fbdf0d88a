/*
 * Carries the data for one available update: version, download location, SHA-256 hash, notes,
 * size, whether it is mandatory, and creation time.
 */
using System;

namespace CallAgent.Core.Updates;

public sealed class UpdateInfo
{
    public string Version { get; set; } = string.Empty;

    public string DownloadUrl { get; set; } = string.Empty;

    public string Sha256 { get; set; } = string.Empty;

    public string ReleaseNotes { get; set; } = string.Empty;

    public long? FileSize { get; set; }

    public bool IsMandatory { get; set; }

    public DateTime CreatedAt { get; set; }
}
