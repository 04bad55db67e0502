/*
 * Whether a lesson item is a single character or a word. The names are stored as text in the saved
 * resume state, so they must not change.
 */
namespace AlmeRel.Training;

internal enum LessonMaterialKind
{
    Character,
    Word
}
