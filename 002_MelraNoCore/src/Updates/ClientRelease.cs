using System;

namespace MelraNo.Core.Updates;

/// <summary>Una release client pubblicata.
///
/// <para>Campi:
/// <list type="bullet">
///   <item><see cref="Version"/> — versione della release;</item>
///   <item><see cref="PackageSha256"/> — hash SHA-256 del pacchetto;</item>
///   <item><see cref="SetupSha256"/> — hash SHA-256 del setup;</item>
///   <item><see cref="PublishedAt"/> — data di pubblicazione;</item>
///   <item><see cref="Signature"/> — firma della release, facoltativa.</item>
/// </list></para>
/// </summary>
public sealed record ClientRelease(
    string Version,
    string PackageSha256,
    string SetupSha256,
    DateTimeOffset PublishedAt,
    string? Signature = null);
