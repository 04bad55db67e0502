/*
 * Builds lesson lists as LessonMaterial records: characters and words from a randomly chosen
 * starter group, then the remaining characters; random assessment sets from A–Z and 0–9; and
 * deduplicated weak-character drills. Every starter group has five distinct letters and three
 * words, which the fixed index properties depend on.
 */
namespace AlmeRel.Training;

internal sealed class LessonEngine
{
    private static readonly IReadOnlyList<(string Characters, string[] Words)> StarterGroups =
    [
        ("ETANI", new[]{"AT","TEN","ANT"}),
        ("ETAMN", new[]{"MAT","MEN","TEAM"}),
        ("PLANE", new[]{"PLAN","PLANE","PEN"}),
        ("BOATG", new[]{"BOAT","GOAT","BAT"}),
        ("RICEF", new[]{"RICE","FIRE","ICE"}),
        ("HANDS", new[]{"HAND","SAND","HAS"}),
        ("QUITE", new[]{"QUIT","QUIET","QUITE"})
    ];
    private const string AssessmentPool="ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

    /// <summary>
    /// Always the first group, unshuffled: five characters at indices 0–4, then three words at 5–7.
    /// </summary>
    internal IReadOnlyList<LessonMaterial> Items => BuildStarterGroup(StarterGroups[0]);
    /// <summary>
    /// Both indices hold for every starter group because each has exactly five characters and three
    /// words.
    /// </summary>
    internal int LastCharacterIndex => 4;
    internal int LastStarterWordIndex => 7;
    private int _lastStarterGroupIndex=-1;

    internal IReadOnlyList<LessonMaterial> BuildBeginnerItems(Random random)
    {
        int groupIndex;
        // The Count>1 guard stops this loop from spinning forever if only one group exists.
        // Otherwise a draw equal to the previous group is repeated.
        do
        {
            groupIndex=random.Next(StarterGroups.Count);
        } while(StarterGroups.Count>1&&groupIndex==_lastStarterGroupIndex);

        _lastStarterGroupIndex=groupIndex;
        var starter=StarterGroups[groupIndex];
        // Ordering by random keys shuffles the sequence. Characters come first, then words, then
        // the other 31 characters, giving 39 items.
        var materials=starter.Characters
            .OrderBy(_=>random.Next())
            .Select(c=>new LessonMaterial(c.ToString(),LessonMaterialKind.Character))
            .ToList();
        materials.AddRange(starter.Words
            .OrderBy(_=>random.Next())
            .Select(word=>new LessonMaterial(word,LessonMaterialKind.Word)));

        // Characters already taught by the starter group are not asked again in the
        // first training round. They remain available for the full 36-character check
        // during reassessment.
        var starterCharacters=starter.Characters.ToHashSet();
        var newCharacters=AssessmentPool
            .Where(c=>!starterCharacters.Contains(c))
            .OrderBy(_=>random.Next())
            .Select(c=>new LessonMaterial(c.ToString(),LessonMaterialKind.Character));
        materials.AddRange(newCharacters);
        return materials;
    }

    private static IReadOnlyList<LessonMaterial> BuildStarterGroup((string Characters, string[] Words) starter)
    {var materials=starter.Characters.Select(c=>new LessonMaterial(c.ToString(),LessonMaterialKind.Character)).ToList();materials.AddRange(starter.Words.Select(word=>new LessonMaterial(word,LessonMaterialKind.Word)));return materials;}

    internal bool IsBeginningOfFollowOnCharacterGroup(int lessonIndex)
    {
        // With the last starter word at index 7, indices 8, 13, 18 and so on begin each following
        // group of five characters.
        if(lessonIndex<=LastStarterWordIndex) return false;
        return ((lessonIndex-(LastStarterWordIndex+1))%5)==0;
    }

    internal IReadOnlyList<LessonMaterial> BuildAssessmentItems(Random random,int count=12)
    {
        // The count is clamped to 5–36, so a request for 0 yields 5 characters and 100 yields all
        // 36, each distinct.
        return AssessmentPool.OrderBy(_=>random.Next())
            .Take(Math.Clamp(count,5,AssessmentPool.Length))
            .Select(c=>new LessonMaterial(c.ToString(),LessonMaterialKind.Character))
            .ToList();
    }

    internal IReadOnlyList<LessonMaterial> BuildWeakCharacterPractice(IEnumerable<string> weakCharacters)
    {
        // Blank entries are dropped and the rest are trimmed and uppercased, so " e" and "E"
        // become one item. Empty input gives an empty list.
        return weakCharacters
            .Where(s=>!string.IsNullOrWhiteSpace(s))
            .Select(s=>s.Trim().ToUpperInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(s=>new LessonMaterial(s,LessonMaterialKind.Character))
            .ToList();
    }

    internal string GetSpokenCue(LessonMaterial item)
        => item.Kind==LessonMaterialKind.Character ? item.Text : item.Text.ToLowerInvariant();
}

internal sealed record LessonMaterial(string Text,LessonMaterialKind Kind);
