/*
 * Builds one SQLite connection string from a database path, creating the parent folder if needed.
 * It then hands out opened connections with WAL journaling and foreign keys enabled.
 */
using Microsoft.Data.Sqlite;
using System;
using System.IO;

namespace BrasaNo.Data;

/// <summary>Cria conexões SQLite com PRAGMAs consistentes.</summary>
public sealed class DatabaseContext
{
    private readonly string _connectionString;

    public DatabaseContext(string databasePath)
    {
        if (string.IsNullOrWhiteSpace(databasePath))
            throw new ArgumentException("Caminho do banco não pode ser vazio.", nameof(databasePath));

        var dir = Path.GetDirectoryName(databasePath);
        // A bare file name has no directory part, so no folder is created and the file resolves
        // against the working directory.
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            ForeignKeys = true
        };
        _connectionString = builder.ToString();
        DatabasePath = databasePath;
    }

    public string DatabasePath { get; }

    public SqliteConnection OpenConnection()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // This runs on every open because foreign_keys is a per-connection setting in SQLite.
        cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON;";
        cmd.ExecuteNonQuery();
        return conn;
    }
}
