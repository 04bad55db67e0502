/*
 * Where the program keeps its data: a folder under the per-user local application data, the same
 * one that holds the registration, and the SQLite database file in it. Both are worked out on each
 * access.
 */
namespace AlmeRel.Data;

internal static class DatabasePaths
{
    internal static string DataFolder =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MELDANIX Software Works",
            "MELDANIX CW Coach");

    internal static string DatabaseFile => Path.Combine(DataFolder, "AlmeRel.db");
}
