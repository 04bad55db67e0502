/*
 * Keeps every test's files out of the user's folders. The program keeps its data under the per-user
 * local application data, which Mono takes from XDG_DATA_HOME, so each call points that at a new
 * empty temporary folder. Tests run one at a time because the variable is process-wide.
 */
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlmeRel.Tests;

internal static class TestData
{
    internal static string UseFreshDataFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "almerel-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        return folder;
    }
}
