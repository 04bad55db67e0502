/*
 * The small state enums the main window keeps: the selected mode tile, how the student answers,
 * what a paused lesson is waiting for, the step of the voice check, and how a character session
 * begins. TrainerMode is public because VoiceCheckParkState stores it.
 */
namespace AlmeRel;

public enum TrainerMode
{
    Home,
    VoiceCheck,
    CharacterTrainingPreview,
    Words,
    Callsigns,
    QsoCopy,
    WorkMe,
    StatsHistory
}

internal enum StudentInputMode
{
    Voice,
    Keyboard
}

internal enum NovicePauseContext
{
    None,
    AwaitingAnswer,
    AwaitingRepeatDecision
}

internal enum VoiceCheckPhase
{
    None,
    CallsignPlain,
    CallsignPhonetic,
    CharacterOne,
    CharacterTwo,
    SetSpeed,
    EndDecision
}

internal enum TrainingEntryChoice
{
    NewToCw,
    AssessMyCw
}
