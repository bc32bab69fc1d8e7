/*
 * Enumerates the database engines the updater distinguishes: MsSql, Postgres and Sqlite.
 */
namespace Dravodor.AutoUpdater.Model
{
    public enum DatabaseType
    {
        MsSql,
        Postgres,
        Sqlite
    }
}
