/*
 * Chooses the next voice-check term and turns each answer into display and spoken feedback, backed
 * by per-operator progress rows that are read and written through the database manager. Selection
 * reads all of the operator's progress once, weights every vocabulary target by learning state and
 * accuracy, and then draws one at random by cumulative weight. The two record methods look the
 * target up in the phonetic dictionary, store the result, and compare the states before and after
 * to choose the wording. Targets with no dictionary entry get generic praise and are never
 * recorded.
 */
using System.Linq;
using AlmeRel.Data;

namespace AlmeRel.HamRadio;

/// <summary>
/// SpokenText is null whenever the feedback has nothing to speak, so callers must handle a missing
/// spoken line.
/// </summary>
internal sealed record CoachFeedback(string DisplayText, string? SpokenText = null);

/// <summary>
/// Counts of the operator's terms in each learning state; terms still in the NEW state are not
/// counted.
/// </summary>
internal sealed record CoachLearningSummary(int Introduced, int Learning, int Proficient, int Mastered);

internal sealed class CoachEngine
{
    private readonly DatabaseManager _database;

    internal CoachEngine(DatabaseManager database)
    {
        _database = database;
    }

    /// <summary>
    /// Returns a weighted random target that is never previousTarget, unless every target was
    /// skipped. Worked weights: a LEARNING term at 60% accuracy with no current correct streak gets
    /// 7 + 5 + 2 = 14, while a MASTERED term at 100% gets 1, so the weak term is fourteen times as
    /// likely.
    /// </summary>
    internal string SelectNextVoiceCheckTarget(long operatorId, Random random, string previousTarget)
    {
        // Progress terms must be unique, ignoring case, or ToDictionary throws.
        var progressByTerm = _database.GetHamSpeakProgressForOperator(operatorId)
            .ToDictionary(p => p.Term, StringComparer.OrdinalIgnoreCase);
        var weighted = new List<(string Target, int Weight)>();
        foreach (var target in HamVocabulary.VoiceCheckTargets)
        {
            if (string.Equals(target, previousTarget, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Targets missing from the dictionary have no progress row, so they get a fixed middle
            // weight of 2.
            var entry = HamSpeakDictionary.Find(target);
            if (entry is null)
            {
                weighted.Add((target, 2));
                continue;
            }

            // With no row, progress stays null and falls to the default weight of 5, the same as
            // INTRODUCED or an unknown state.
            progressByTerm.TryGetValue(entry.Term, out var progress);
            var weight = progress?.LearningState switch
            {
                "MASTERED" => 1,
                "PROFICIENT" => 2,
                "LEARNING" => 7,
                "INTRODUCED" => 5,
                _ => 5
            };

            // The Attempts > 0 check keeps the accuracy division from dividing by zero.
            if (progress is not null && progress.Attempts > 0)
            {
                var accuracy = progress.Correct * 100.0 / progress.Attempts;
                if (accuracy < 75.0)
                {
                    weight += 5;
                }

                if (progress.ConsecutiveCorrect == 0)
                {
                    weight += 2;
                }
            }

            weighted.Add((target, weight));
        }

        // This list is empty only when every target equals previousTarget, for example a one-item
        // list. The pick then comes from the full list and may repeat.
        if (weighted.Count == 0)
        {
            return HamVocabulary.VoiceCheckTargets[random.Next(HamVocabulary.VoiceCheckTargets.Length)];
        }

        // Every weight is at least 1, so the total is positive. Example weights 14, 1, 5 give a
        // total of 20. A roll of 15 passes the first (leaving 1) and the second (leaving 0), then
        // lands on the third.
        var totalWeight = weighted.Sum(x => x.Weight);
        var roll = random.Next(totalWeight);
        foreach (var item in weighted)
        {
            if (roll < item.Weight)
            {
                return item.Target;
            }

            roll -= item.Weight;
        }

        return weighted[^1].Target;
    }

    /// <summary>
    /// The state before is read before the result is written, because RecordHamSpeakResult returns
    /// the updated row. Reading it afterwards would make both states equal and hide every
    /// promotion.
    /// </summary>
    internal CoachFeedback RecordCorrect(long operatorId, string target, bool wasRetry)
    {
        var entry = HamSpeakDictionary.Find(target);
        if (entry is null)
        {
            return new CoachFeedback(wasRetry ? "Nice recovery, OM!" : "Great copy, OM!", null);
        }

        var before = _database.GetHamSpeakProgress(operatorId, entry.Term);
        var after = _database.RecordHamSpeakResult(operatorId, entry.Term, true);
        // The first correct answer on a NEW term always gets the full coach explanation, whatever
        // state it moved to.
        if (before.LearningState == "NEW")
        {
            return new CoachFeedback($"{entry.Term} — {entry.Meaning}", $"Good copy. {entry.CoachExplanation}");
        }

        // When the state has changed, the promotion is announced; any other new state repeats the
        // meaning.
        if (!string.Equals(before.LearningState, after.LearningState, StringComparison.OrdinalIgnoreCase))
        {
            return after.LearningState switch
            {
                "PROFICIENT" => new CoachFeedback($"{entry.Term} — PROFICIENT", $"Good work. You're becoming proficient with {Speakable(entry.Term)}."),
                "MASTERED" => new CoachFeedback($"{entry.Term} — MASTERED", $"Excellent. You've mastered {Speakable(entry.Term)}. I'll use it naturally from here on."),
                _ => new CoachFeedback($"{entry.Term} — {entry.Meaning}", $"Correct. {entry.Term} means {entry.Meaning.ToLowerInvariant()}.")
            };
        }

        // When the state is unchanged, early-stage terms hear their meaning again, while
        // proficient and mastered terms get short praise only.
        return after.LearningState is "INTRODUCED" or "LEARNING"
            ? new CoachFeedback($"{entry.Term} — {entry.Meaning}", $"Correct. {entry.Term} means {entry.Meaning.ToLowerInvariant()}.")
            : new CoachFeedback(wasRetry ? "Nice recovery, OM!" : "Good copy, OM!", null);
    }

    internal CoachFeedback RecordStudentWrong(long operatorId, string target)
    {
        var entry = HamSpeakDictionary.Find(target);
        if (entry is null)
        {
            return new CoachFeedback("No problem, OM. We'll keep working it.", null);
        }

        // Attempts already includes this wrong answer, so Attempts <= 1 means this is the first
        // try and the full explanation is spoken.
        var progress = _database.RecordHamSpeakResult(operatorId, entry.Term, false);
        var display = $"{entry.Term} needs another look — I'll bring it back.";
        var spoken = progress.Attempts <= 1
            ? $"No problem. {entry.CoachExplanation} We'll try it again later."
            : $"No problem. We'll reinforce {Speakable(entry.Term)} again soon.";
        return new CoachFeedback(display, spoken);
    }

    /// <summary>
    /// Fires only at every fifth scored item (5, 10, 15 and so on) and returns null in between. For
    /// example, 8 correct out of 10 gives 80% and yields HOLD, and 9 out of 10 reaches 90% and
    /// yields STRONG.
    /// </summary>
    internal CoachFeedback? EvaluateVoiceCheckMomentum(int scoredCopyItems, int correctCopyItems)
    {
        if (scoredCopyItems < 5 || scoredCopyItems % 5 != 0)
        {
            return null;
        }

        var accuracy = correctCopyItems * 100.0 / scoredCopyItems;
        if (accuracy >= 90.0)
        {
            return new CoachFeedback(
                "COACH: STRONG — moving to fresh material.",
                "You're doing well. I'll keep bringing in fresh material.");
        }

        if (accuracy >= 70.0)
        {
            return new CoachFeedback(
                "COACH: HOLD — reinforcing weak material.",
                "Good work. We'll hold here and strengthen the items that need attention.");
        }

        return new CoachFeedback(
            "COACH: REINFORCE — weak items will repeat.",
            "We'll stay with this material and reinforce the weak items. No need to rush.");
    }

    internal CoachLearningSummary GetLearningSummary(long operatorId)
    {
        // The progress list is read once and counted four times, so the summary comes from a
        // single snapshot.
        var progress = _database.GetHamSpeakProgressForOperator(operatorId);
        return new CoachLearningSummary(
            progress.Count(i => i.LearningState == "INTRODUCED"),
            progress.Count(i => i.LearningState == "LEARNING"),
            progress.Count(i => i.LearningState == "PROFICIENT"),
            progress.Count(i => i.LearningState == "MASTERED"));
    }

    /// <summary>
    /// Apart from three fixed numeric terms, a term is spelled one character at a time with spaces,
    /// so "QTH" becomes "Q T H" and speech reads out the separate letters.
    /// </summary>
    private static string Speakable(string term)
    {
        return term switch
        {
            "73" => "seventy three",
            "599" => "five nine nine",
            "579" => "five seven nine",
            _ => string.Join(' ', term.ToCharArray())
        };
    }
}
