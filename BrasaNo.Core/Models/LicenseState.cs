/*
 * Enumerates license states, including trial states and a device review state.
 */
namespace BrasaNo.Core.Models;

public enum LicenseState
{
    Ativa,
    Suspensa,
    Vencida,
    Revogada,
    NaoAtivada,
    TrialAtivo,
    TrialExpirado,
    TrialJaUsado,
    RevisaoDispositivo,
}
