/*
 * Result records for license activation and validation, each carrying an outcome flag, an error
 * message and license info.
 */
using BrasaNo.Core.Models;

namespace BrasaNo.Core.Abstractions;

public record LicenseActivationResult(bool Success, string? ErrorMessage, LicenseInfo? Info);
public record LicenseValidationResult(bool Valid, bool Offline, string? ErrorMessage, LicenseInfo? Info);
