namespace BrasaNo.Core.Models;

/// <summary>
/// Pendente is 0, so an unset QueueItemState reads as Pendente.
/// </summary>
public enum QueueItemState
{
    Pendente,
    Executando,
    Concluido,
    Erro,
    Pulado,
}

public enum RunnerStatus
{
    Pronto,
    Executando,
    Pausado,
    AguardandoUsuario,
}

public enum FacebookSessionState
{
    Desconectado,
    Conectado,
    SessaoExpirada,
    VerificacaoNecessaria,
}

public enum ScheduleRepeat
{
    CampanhaUnica,
    Diaria,
    Semanal,
}

/// <summary>
/// Sucesso is 0, so an unset PublishResult reads as Sucesso.
/// Exports write these names through ToString, so renaming a member changes report contents.
/// </summary>
public enum PublishResult
{
    Sucesso,
    Erro,
    Pulado,
    AguardandoUsuario,
}

public enum StoryStatus
{
    Agendado,
    Postando,
    Postado,
    Falhou,
    Cancelado,
}
