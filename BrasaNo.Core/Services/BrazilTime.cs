namespace BrasaNo.Core.Services;

/// <summary>
/// Timestamps do BrasaNo em horário de Brasília.
/// </summary>
public static class BrazilTime
{
    private static readonly TimeZoneInfo _brasiliaZone;

    static BrazilTime()
    {
        try
        {
            // Windows zone id first, then the IANA id used on Linux; if neither exists, a fixed
            // UTC-3 zone without daylight saving is built.
            _brasiliaZone = TimeZoneInfo.FindSystemTimeZoneById("E. South America Standard Time");
        }
        catch
        {
            // Linux / fallback
            try { _brasiliaZone = TimeZoneInfo.FindSystemTimeZoneById("America/Sao_Paulo"); }
            catch { _brasiliaZone = TimeZoneInfo.CreateCustomTimeZone("BRT", TimeSpan.FromHours(-3), "Brasília", "BRT"); }
        }
    }

    /// <summary>Data e hora atual em Brasília.</summary>
    public static DateTime Now => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _brasiliaZone);

    /// <summary>Apenas a data de hoje em Brasília.</summary>
    public static DateTime Today => Now.Date;

    /// <summary>Converte uma data e hora de Brasília para UTC.</summary>
    public static DateTime ToUtc(DateTime brasilia) => TimeZoneInfo.ConvertTimeToUtc(brasilia, _brasiliaZone);
}
