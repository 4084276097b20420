/*
 * Creates the SQLite tables that the repositories read and write, if they do not exist yet.
 * Dates and enum names are TEXT, numbers and flags INTEGER. Deleting a campaign cascades to its
 * contents, their media, its schedule and its queue items; queue items and reports keep the ids
 * of groups and contents that are gone, since their readers LEFT JOIN them. Campaign, content and
 * group ids are AUTOINCREMENT, so a deleted row's id is never handed to a new row.
 */
namespace BrasaNo.Data.Sqlite;

public static class SchemaInitializer
{
    private const string Sql = """
        CREATE TABLE IF NOT EXISTS campaigns (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            nome TEXT NOT NULL,
            estado TEXT NOT NULL,
            rotacao TEXT NOT NULL,
            criada_em TEXT NOT NULL,
            atualizada_em TEXT);
        CREATE TABLE IF NOT EXISTS contents (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            campaign_id INTEGER NOT NULL REFERENCES campaigns(id) ON DELETE CASCADE,
            titulo_interno TEXT NOT NULL,
            texto TEXT NOT NULL,
            link TEXT,
            ordem INTEGER NOT NULL,
            criado_em TEXT NOT NULL,
            titulo_anuncio TEXT,
            preco TEXT);
        CREATE TABLE IF NOT EXISTS content_media (
            id INTEGER PRIMARY KEY,
            content_id INTEGER NOT NULL REFERENCES contents(id) ON DELETE CASCADE,
            caminho_local TEXT NOT NULL,
            tipo TEXT NOT NULL,
            ordem INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS groups_info (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            nome TEXT NOT NULL,
            url TEXT NOT NULL,
            categoria TEXT,
            cidade TEXT,
            observacoes TEXT,
            autorizado INTEGER NOT NULL,
            status TEXT NOT NULL,
            limite_individual INTEGER,
            ativo INTEGER NOT NULL,
            ultima_publicacao TEXT,
            criado_em TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS queue_items (
            id INTEGER PRIMARY KEY,
            campaign_id INTEGER NOT NULL REFERENCES campaigns(id) ON DELETE CASCADE,
            group_id INTEGER NOT NULL,
            content_id INTEGER NOT NULL,
            dedup_key TEXT NOT NULL UNIQUE,
            estado TEXT NOT NULL,
            tentativas INTEGER NOT NULL,
            processado_em TEXT,
            erro TEXT);
        CREATE TABLE IF NOT EXISTS publish_reports (
            id INTEGER PRIMARY KEY,
            timestamp TEXT NOT NULL,
            campaign_id INTEGER NOT NULL,
            group_id INTEGER NOT NULL,
            content_id INTEGER NOT NULL,
            resultado TEXT NOT NULL,
            motivo_erro TEXT,
            numero_tentativa INTEGER NOT NULL,
            duracao_ms INTEGER NOT NULL,
            url_confirmacao TEXT);
        CREATE TABLE IF NOT EXISTS schedules (
            id INTEGER PRIMARY KEY,
            campaign_id INTEGER NOT NULL UNIQUE REFERENCES campaigns(id) ON DELETE CASCADE,
            inicio TEXT,
            dias_semana INTEGER NOT NULL,
            janela_inicio_minutos INTEGER NOT NULL,
            janela_fim_minutos INTEGER NOT NULL,
            intervalo_min_segundos INTEGER NOT NULL,
            intervalo_max_segundos INTEGER NOT NULL,
            limite_diario_total INTEGER NOT NULL,
            limite_por_grupo INTEGER NOT NULL,
            parada_automatica INTEGER NOT NULL,
            pausar_fora_horario INTEGER NOT NULL,
            repeticao TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS settings (
            chave TEXT PRIMARY KEY,
            valor TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS story_items (
            id INTEGER PRIMARY KEY,
            caminho_imagem TEXT NOT NULL,
            agendado_para TEXT NOT NULL,
            status TEXT NOT NULL,
            postado_em TEXT,
            erro TEXT,
            criado_em TEXT NOT NULL);
        """;

    public static void EnsureCreated(DatabaseContext db)
    {
        using var conn = db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = Sql;
        cmd.ExecuteNonQuery();
    }
}
