/*
 * Value types that the license manager returns: the trial state and the activation outcome.
 */
namespace WpdConverter.Core.Licensing;

public enum LicenseState
{
    Trial,
    Licensed,
    TrialExpired
}

public record LicenseStatus(LicenseState State, int TrialFilesRemaining);

public record ActivationResult(bool Success, string? ErrorMessage);
