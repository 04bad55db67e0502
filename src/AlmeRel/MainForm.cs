/*
 * Declares the coach's main window as a partial form that holds all session state for guided
 * lessons, the voice check, callsign practice, simulated contacts and the work-me drill, plus the
 * live labels, buttons and timers drawn over a radio-style face. Each practice mode has its own
 * active flag, cancellation source, park state, speed pair and counters, so modes keep separate
 * state and each can be cancelled without touching the others. The constructor fixes the window at
 * 1200 by 704 pixels with no scaling, loads the face image when the asset file exists, calls
 * BuildLiveOverlays, and subscribes to Shown and FormClosing.
 */
using AlmeRel.CW;
using AlmeRel.Data;
using AlmeRel.HamRadio;
using AlmeRel.Models;
using AlmeRel.Speech;
using AlmeRel.Training;
using AlmeRel.UI;

namespace AlmeRel;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Created in the constructor from _database, so it shares the same database object the form
    /// uses directly.
    /// </summary>
    private readonly CoachEngine _coachEngine;
    private OperatorProfile? _currentOperator;
    private bool _commandReminderIntroSpoken;
    private int _commandReminderIndex;
    private StudentInputMode _studentInputMode;
    /// <summary>
    /// Pending typed-answer wait: completing it with a string resumes whatever code is awaiting
    /// keyboard input, and the registration below stores the cancellation hook tied to that wait.
    /// </summary>
    private TaskCompletionSource<string>? _keyboardInputTcs;
    private CancellationTokenRegistration _keyboardInputCancellation;
    private bool _keyboardResponseOpen;
    private bool _speakPulseBright;
    /// <summary>
    /// Null until a training-material frame has been recorded for some mode.
    /// </summary>
    private TrainerMode? _lastTrainingMaterialFrameMode;
    private WhisperSpeechEngine? _activeSpeechEngine;
    private bool _speechRecording;
    private int _voiceAttempt;
    private int _completed;
    private int _correct;
    private int _firstTryPasses;
    private int _retryPasses;
    private int _voiceErrors;
    private int _copyErrors;
    private int _sessionNumber;
    private bool _sessionActive;
    private bool _awaitingDecision;
    private bool _awaitingStudentErrorRepeatDecision;
    /// <summary>
    /// Cancelling this source is how a running lesson is stopped; null when no lesson has a source.
    /// </summary>
    private CancellationTokenSource? _lessonCancellation;
    private LessonMaterial? _currentLessonItem;
    private bool _lessonAdvanceInProgress;
    private bool _trainingResponseOpen;
    private bool _awaitingBeginnerRepeatDecision;
    private bool _awaitingFasterPermissionDecision;
    private TaskCompletionSource<bool>? _fasterPermissionTcs;
    private bool _awaitingCompletedGroupRepeatDecision;
    private bool _skipCompletedGroupRepeatPromptOnce;
    private bool _awaitingNextCharacterGroupDecision;
    private bool _novicePaused;
    private bool _awaitingQuitConfirmation;
    /// <summary>
    /// Kept apart from _novicePauseContext so a quit confirmation can record where to return
    /// without overwriting the pause context.
    /// </summary>
    private NovicePauseContext _quitReturnContext;
    private bool _followOnWordTestActive;
    private NovicePauseContext _novicePauseContext;
    private bool _autoListenStarting;
    private int _autoListenGeneration;
    private int _lessonIndex;
    private int _lessonFailures;
    /// <summary>
    /// Null while no training session row id is held.
    /// </summary>
    private long? _activeTrainingSessionId;
    private bool _assessmentMode;
    private bool _targetedWeakPractice;
    private int _assessmentCorrectStreak;
    private int _assessmentStartWpm;
    private bool _beginnerCopyPhase;
    private int _beginnerGroupStart;
    private int _beginnerGroupEnd;
    private int _noviceCompletedGroupTests;
    private bool _returningStudentPromptActive;
    private CancellationTokenSource? _returningStudentCancellation;
    private bool _returningStudentWantsResume;
    /// <summary>
    /// Null when there is no saved novice state waiting to be resumed.
    /// </summary>
    private NoviceResumeState? _pendingResumeState;
    private bool _startingFromSavedResume;
    private bool _savedSessionParked;
    private bool _voiceCheckActive;
    private CancellationTokenSource? _voiceCheckCancellation;
    private VoiceCheckPhase _voiceCheckPhase;
    private VoiceCheckParkState? _voiceCheckPark;
    private int _voiceCheckCallsignFailCount;
    /// <summary>
    /// Fixed text used as the Morse sample during the voice check.
    /// </summary>
    private const string VoiceCheckCwSample = "MELDANIX CW COACH 73";

    /// <summary>
    /// Callsign drill state; the previous target is stored beside the current one so a new pick can
    /// be compared with the last.
    /// </summary>
    private bool _callsignPracticeActive;
    private CancellationTokenSource? _callsignPracticeCancellation;
    private VoiceCheckParkState? _callsignPracticePark;
    private int _callsignPracticeWpm;
    private double _callsignPracticeEffectiveWpm;
    private string _callsignPracticeTarget = string.Empty;
    private string _callsignPracticePreviousTarget = string.Empty;

    /// <summary>
    /// Start time and counters for the current callsign drill; the start is kept in UTC, so the
    /// elapsed time is unaffected by local clock shifts.
    /// </summary>
    private DateTime _callsignPracticeStartedUtc;
    private int _callsignPracticeItemsAttempted;
    private int _callsignPracticeCorrect;
    private int _callsignPracticeFails;
    private int _callsignPracticeTryNumber;
    private int _callsignCommandReminderIndex;


    /// <summary>
    /// Simulated contact state: callsign, signal report, name, location and the full exchange text.
    /// </summary>
    private bool _qsoPracticeActive;
    private CancellationTokenSource? _qsoPracticeCancellation;
    private VoiceCheckParkState? _qsoPracticePark;
    private int _qsoPracticeWpm;
    private double _qsoPracticeEffectiveWpm;
    private string _qsoPracticeCallsign = string.Empty;
    private string _qsoPracticeRst = string.Empty;
    private string _qsoPracticeName = string.Empty;
    private string _qsoPracticeQth = string.Empty;
    private string _qsoPracticeExchange = string.Empty;
    /// <summary>
    /// Fixed at four slots and never reallocated, so answers are overwritten in place;
    /// _qsoPracticeQuestionIndex must stay within 0 to 3 when indexing it.
    /// </summary>
    private readonly string[] _qsoPracticeAnswers = new string[4];
    private int _qsoPracticeQuestionIndex;
    private bool _qsoPracticeAwaitingContinue;
    private DateTime _qsoPracticeStartedUtc;
    private int _qsoPracticeQsosCompleted;
    private int _qsoCommandReminderIndex;


    /// <summary>
    /// Work-me drill state, with one shared _workMeCancellation for the whole drill.
    /// </summary>
    private bool _workMeActive;
    private CancellationTokenSource? _workMeCancellation;
    private VoiceCheckParkState? _workMePark;
    private int _workMeWpm;
    private double _workMeEffectiveWpm;
    private PracticeQso? _workMeQso;
    private string _workMeQsoCode = string.Empty;
    private string _workMeExchange = string.Empty;
    /// <summary>
    /// Each question carries its key, the spoken question and the expected answer as one tuple.
    /// </summary>
    private List<(string Key, string Spoken, string Answer)> _workMeQuestions = new();
    private int _workMeQuestionIndex;
    private int _workMeCorrect;
    private bool _workMeAwaitingContinue;
    private bool _workMeAwaitingReady;
    private DateTime _workMeStartedUtc;
    private int _workMeQsosCompleted;
    private int _workMeQuestionsAnswered;
    private int _workMeAnswersCorrect;
    private int _workMeCommandReminderIndex;


    /// <summary>
    /// One pending flag per mode for the talk-green reminder, so showing it in one mode does not
    /// clear it for another.
    /// </summary>
    private bool _trainingTalkGreenReminderPending;
    private bool _callsignTalkGreenReminderPending;
    private bool _qsoTalkGreenReminderPending;
    private bool _workMeTalkGreenReminderPending;

    /// <summary>
    /// One shared Random instance; creating new instances repeatedly can repeat sequences when
    /// seeded close together.
    /// </summary>
    private readonly Random _random = new();
    private readonly LocalCoachVoice _coachVoice = new();
    /// <summary>
    /// Typed as the interface, so callers depend only on ICwAudioEngine members.
    /// </summary>
    private readonly ICwAudioEngine _cwAudio = new CwAudioEngine();
    private readonly DatabaseManager _database = new();

    /// <summary>
    /// Every LiveLabel call passes literal geometry, font size and colour; these pixel values stay
    /// aligned with the face only because the client size is fixed and AutoScaleMode is None.
    /// </summary>
    private readonly Label lblSession = LiveLabel(145, 98, 34, 24, 10F, Color.WhiteSmoke);
    private readonly Label lblMode = LiveLabel(348, 98, 122, 24, 10F, RadioTheme.Green);
    private readonly Label lblTarget = LiveLabel(110, 186, 425, 82, 28F, Color.WhiteSmoke);
    private readonly Label lblTargetCommandHint = LiveLabel(135, 272, 380, 50, 22F, Color.FromArgb(234, 180, 62));
    /// <summary>
    /// Fires every 15 seconds.
    /// </summary>
    private readonly System.Windows.Forms.Timer _commandReminderTimer = new() { Interval = 15000 };
    private readonly Label lblResponse = LiveLabel(116, 376, 365, 54, 25F, Color.FromArgb(234, 180, 62));
    private readonly Label lblCoachMessage = LiveLabel(92, 430, 440, 38, 10.5F, Color.Gainsboro);
    private readonly Label lblWpm = LiveLabel(806, 148, 55, 22, 10F, Color.WhiteSmoke);
    private readonly Label lblTopWpm = LiveLabel(596, 98, 42, 24, 10F, Color.WhiteSmoke);
    private readonly Label lblTopEffective = LiveLabel(818, 98, 58, 24, 10F, Color.WhiteSmoke);
    private readonly Label lblEffective = LiveLabel(806, 173, 55, 22, 10F, Color.WhiteSmoke);
    private readonly Label lblAccuracy = LiveLabel(806, 198, 55, 22, 10F, RadioTheme.Green);
    private readonly Label lblFirstTry = LiveLabel(806, 223, 55, 22, 10F, Color.WhiteSmoke);
    private readonly Label lblRetry = LiveLabel(806, 248, 55, 22, 10F, Color.WhiteSmoke);
    private readonly Label lblTotal = LiveLabel(806, 273, 55, 22, 10F, Color.WhiteSmoke);
    private readonly Label lblGaugeValue = LiveLabel(705, 379, 95, 42, 24F, RadioTheme.Green);
    private readonly AccuracyGauge accuracyNeedle = new();
    private readonly AnalogSignalMeter signalMeter = new();
    private readonly Label lblScore = LiveLabel(660, 461, 150, 42, 22F, Color.WhiteSmoke);
    private readonly Label lblBottomStatus = LiveLabel(205, 638, 305, 24, 8.4F, Color.WhiteSmoke);
    private readonly Label lblBuild = LiveLabel(515, 638, 130, 24, 8.2F, Color.WhiteSmoke);
    private readonly Label lblOperator = LiveLabel(882, 638, 143, 24, 7.8F, Color.FromArgb(234, 180, 62));
    private readonly Label lblDateTime = LiveLabel(1027, 638, 148, 24, 7.6F, Color.WhiteSmoke);
    private readonly CheckBox chkCoachVoice = new();
    private readonly Label lblSpeakerHint = LiveLabel(904, 286, 205, 22, 8.2F, Color.Gainsboro);
    private readonly Button btnStartSession = new();
    private readonly Button btnNewTarget = new();
    private readonly Button btnSpeak = new();
    private readonly TextBox txtKeyboardInput = new();
    private readonly Button btnCopyWrong = new();
    private readonly Button btnVoiceWrong = new();
    /// <summary>
    /// 15 second interval; it is separate from the command reminder timer even though the two
    /// periods match.
    /// </summary>
    private readonly System.Windows.Forms.Timer _speechSafetyTimer = new() { Interval = 15000 };
    /// <summary>
    /// 30 second interval.
    /// </summary>
    private readonly System.Windows.Forms.Timer _clockTimer = new() { Interval = 30000 };
    /// <summary>
    /// 420 ms period, a much faster tick than the other timers.
    /// </summary>
    private readonly System.Windows.Forms.Timer _speakPulseTimer = new() { Interval = 420 };
    /// <summary>
    /// 150 ms period, the fastest of the form's timers.
    /// </summary>
    private readonly System.Windows.Forms.Timer _trainingMaterialUiTimer = new() { Interval = 150 };
    private readonly ToolTip _toolTip = new()
    {
        AutoPopDelay = 6500,
        InitialDelay = 450,
        ReshowDelay = 150,
        ShowAlways = true,
        IsBalloon = true,
        ToolTipIcon = ToolTipIcon.Info,
        ToolTipTitle = "MELDANIX CW Coach"
    };
    private readonly ModeSelectionFrame _modeSelectionFrame = new();
    private readonly InWindowBalloonTip _modeBalloon = new();
    private readonly Panel _homeDashboardPanel = new();
    private readonly Label _homeWelcome = DashboardLabel(18, 12, 550, 34, 20F, Color.FromArgb(234, 180, 62), FontStyle.Bold);
    private readonly Label _homeIdentity = DashboardLabel(20, 52, 550, 24, 10F, Color.WhiteSmoke, FontStyle.Regular);
    private readonly Label _homeLeft = DashboardLabel(20, 90, 270, 188, 10F, Color.WhiteSmoke, FontStyle.Regular);
    private readonly Label _homeRight = DashboardLabel(302, 90, 268, 188, 9F, Color.WhiteSmoke, FontStyle.Regular);
    private readonly Label _homeRecommendation = DashboardLabel(20, 286, 550, 56, 10F, RadioTheme.Green, FontStyle.Bold);
    private readonly Button _appMenuButton = new();
    private readonly ContextMenuStrip _appMenu = new();

    /// <summary>
    /// Defaults: character speed 15 WPM with effective speed 5 WPM, a 650 Hz tone, and both volumes
    /// at 70.
    /// </summary>
    private int _wpm = 15;
    private double _effectiveWpm = 5d;
    private int _toneHz = 650;
    private int _cwVolume = 70;
    private int _coachVoiceVolume = 70;
    private string _currentTarget = string.Empty;
    private TrainerMode _trainerMode = TrainerMode.CharacterTrainingPreview;
    private readonly LessonEngine _lessonEngine = new();
    private IReadOnlyList<LessonMaterial> _activeLessonItems = Array.Empty<LessonMaterial>();
    /// <summary>
    /// -1 means no group index is pending; any value of 0 or more refers to a position in the
    /// lesson material.
    /// </summary>
    private int _pendingNextCharacterGroupStart = -1;
    private int _followOnWordTestEndIndex = -1;
    private int _nextBeginnerGroupStartAfterWordTest = -1;
    /// <summary>
    /// Defaults to the new-to-CW entry path until another choice is made.
    /// </summary>
    private TrainingEntryChoice _trainingEntryChoice = TrainingEntryChoice.NewToCw;
    /// <summary>
    /// Case-insensitive, so "a" and "A" count as one weak character and adding either again is
    /// ignored.
    /// </summary>
    private readonly HashSet<string> _assessmentWeakCharacters = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// 1 leaves novice character timing unscaled; for example, 0.5 would halve the value it
    /// multiplies.
    /// </summary>
    private double _noviceCharacterSpeedMultiplier = 1d;
    /// <summary>
    /// Empty means no resume phase was restored.
    /// </summary>
    private string _restoredResumePhase = string.Empty;
    private string _voiceCheckTarget = string.Empty;
    private string _voiceCheckPreviousTarget = string.Empty;



    public MainForm()
    {
        // Field initializers run before this body, so _database already exists here; the readonly
        // engine can be assigned only in a constructor.
        _coachEngine = new CoachEngine(_database);
        Text = "MELDANIX CW Coach";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        // No auto-scaling keeps the hard-coded label and panel coordinates matched to the
        // background image at any system DPI.
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(1200, 704);
        BackColor = Color.Black;
        Font = new Font("Segoe UI", 10F);

        // Resolved from the application's base directory, so the path does not depend on the
        // working directory.
        string backgroundDesign = Path.Combine(AppContext.BaseDirectory, "Assets", "AlmeRel_RadioFace.png");
        // When the asset is missing the window keeps its black background and still builds its
        // overlays.
        if (File.Exists(backgroundDesign))
        {
            // Image.FromFile keeps the file open while the image is alive, so the PNG stays locked
            // as long as it is the background.
            BackgroundImage = Image.FromFile(backgroundDesign);
            // None draws the image at its own size from the top-left corner, with no stretching or
            // tiling.
            BackgroundImageLayout = ImageLayout.None;
        }

        BuildLiveOverlays();

        // Attached last, after the controls are configured.
        Shown += MainForm_Shown;
        FormClosing += MainForm_FormClosing;
    }
}
