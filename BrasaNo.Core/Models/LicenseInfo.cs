/*
 * License state with defaults of empty strings and LicenseState.NaoAtivada, so a freshly built
 * instance reports EstaAtiva as false.
 */
namespace BrasaNo.Core.Models;

/// <summary>
/// Estado da licença obtido do servidor BrasaNo e cacheado localmente.
/// </summary>
public class LicenseInfo
{
    public string Chave { get; set; } = string.Empty;
    public string Cliente { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Plano { get; set; } = string.Empty;
    public LicenseState Estado { get; set; } = LicenseState.NaoAtivada;
    public DateTime? VenceEm { get; set; }
    public int MaxDispositivos { get; set; }
    public int DispositivosAtivados { get; set; }
    public DateTime? UltimaValidacao { get; set; }
    public DateTime? OfflineExpiraEm { get; set; }

    /// <summary>
    /// Only Ativa and TrialAtivo count as active; every other state, the default included, gives
    /// false.
    /// </summary>
    public bool EstaAtiva => Estado == LicenseState.Ativa || Estado == LicenseState.TrialAtivo;
    /// <summary>
    /// Exact, case-sensitive comparison: a plan of "Trial" gives false.
    /// </summary>
    public bool EhTrial => Plano == "trial";
}
