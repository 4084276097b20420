using System;
using System.Security.Cryptography;

namespace BrasaNo.Core.Licensing;

/// <summary>
/// Snapshot da última validação de licença, para uso offline.
/// </summary>
public sealed record LicenseCacheEntry(
    string Token,                  // token da licença
    DateTime LastValidationUtc,    // quando o servidor confirmou pela última vez
    string LastServerTimeIso       // timestamp retornado pelo servidor (ISO8601 UTC)
);
