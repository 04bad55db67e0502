/*
 * Builds a read-only dialog that reports one student's saved training data, using totals worked
 * out from the session and character records the database returns. The constructor lays out every
 * control once in BuildUi and then calls LoadData. LoadData makes three database queries, rebuilds
 * the seven summary cards and the coaching text, and hands the same lists to the three Fill
 * methods. Each Fill method builds a new DataTable, binds it to its grid and then sets column
 * widths. The REFRESH button runs LoadData again, which replaces the cards and the grid data
 * sources but leaves the controls themselves in place.
 */
using System.Data;
using System.Text.RegularExpressions;
using AlmeRel.Data;
using AlmeRel.Models;

namespace AlmeRel;

internal sealed class StatsHistoryForm : Form
{
    private readonly DatabaseManager _database;
    private readonly OperatorProfile _student;
    private readonly Label _studentLine = new();
    private readonly Label _lastLine = new();
    private readonly TableLayoutPanel _cards = new();
    private readonly TabControl _tabs = new();
    /// <summary>
    /// The grids come from the static MakeGrid in field initializers, so they already exist and are
    /// styled before the constructor body runs BuildUi.
    /// </summary>
    private readonly DataGridView _historyGrid = MakeGrid();
    private readonly DataGridView _modeGrid = MakeGrid();
    private readonly DataGridView _characterGrid = MakeGrid();
    private readonly Label _weakCharacters = new();
    private readonly Label _recommendation = new();

    internal StatsHistoryForm(DatabaseManager database, OperatorProfile student)
    {
        _database = database;
        _student = student;
        Text = "MELDANIX CW Coach — Stats / History";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1040, 690);
        MinimumSize = new Size(1040, 690);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = MeldanixDialogTheme.Back;
        ForeColor = MeldanixDialogTheme.Text;
        Font = new Font("Segoe UI", 9F);
        // BuildUi goes first so the labels, the card table and the docked grids are in place
        // before LoadData fills them.
        BuildUi();
        LoadData();
    }

    private void BuildUi()
    {
        var title = new Label
        {
            Text = "STATS / HISTORY",
            ForeColor = MeldanixDialogTheme.Gold,
            Font = new Font("Segoe UI", 20, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft,
            Bounds = new Rectangle(24, 16, 420, 42)
        };
        Controls.Add(title);

        _studentLine.ForeColor = Color.White;
        _studentLine.Font = new Font("Segoe UI", 11, FontStyle.Bold);
        _studentLine.Bounds = new Rectangle(26, 60, 620, 28);
        Controls.Add(_studentLine);

        _lastLine.ForeColor = Color.Silver;
        _lastLine.Bounds = new Rectangle(660, 62, 350, 24);
        _lastLine.TextAlign = ContentAlignment.MiddleRight;
        Controls.Add(_lastLine);

        _cards.Bounds = new Rectangle(24, 100, 990, 92);
        _cards.ColumnCount = 7;
        _cards.RowCount = 1;
        _cards.BackColor = Color.Transparent;
        // Seven equal percentage columns, one for each card that LoadData adds, so each card gets
        // about 14.29% of the 990-pixel width.
        for (var i = 0; i < 7; i++)
            _cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / 7F));
        Controls.Add(_cards);

        _tabs.Bounds = new Rectangle(24, 204, 990, 420);
        _tabs.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        _tabs.Padding = new Point(18, 5);
        Controls.Add(_tabs);

        var summaryTab = MakeTab("SUMMARY");
        var historyTab = MakeTab("SESSION HISTORY");
        var modesTab = MakeTab("MODE ACTIVITY");
        var charsTab = MakeTab("CHARACTERS");
        _tabs.TabPages.AddRange(new[] { summaryTab, historyTab, modesTab, charsTab });

        _weakCharacters.Text = "WEAK / REINFORCE: --";
        _weakCharacters.ForeColor = MeldanixDialogTheme.Gold;
        _weakCharacters.Font = new Font("Segoe UI", 11, FontStyle.Bold);
        _weakCharacters.Bounds = new Rectangle(24, 28, 900, 30);
        summaryTab.Controls.Add(_weakCharacters);
        _recommendation.ForeColor = Color.Gainsboro;
        _recommendation.Font = new Font("Segoe UI", 11F);
        _recommendation.Bounds = new Rectangle(24, 78, 900, 170);
        _recommendation.AutoSize = false;
        summaryTab.Controls.Add(_recommendation);
        var summaryNote = new Label
        {
            Text = "These values come from the selected student's saved SQLite training history. Viewing this screen does not change progress or the current checkpoint.",
            ForeColor = Color.Silver,
            Bounds = new Rectangle(24, 285, 900, 55),
            Font = new Font("Segoe UI", 9.5F)
        };
        summaryTab.Controls.Add(summaryNote);

        DockGrid(_historyGrid, historyTab);
        DockGrid(_modeGrid, modesTab);
        DockGrid(_characterGrid, charsTab);

        var refresh = MeldanixDialogTheme.CloseButton("REFRESH");
        // Setting DialogResult to None means a click on this button only reloads the data and does
        // not close the form when it is shown as a dialog.
        refresh.DialogResult = DialogResult.None;
        refresh.Location = new Point(734, 640);
        refresh.Click += (_, _) => LoadData();
        Controls.Add(refresh);
        var close = MeldanixDialogTheme.CloseButton("CLOSE");
        close.Location = new Point(884, 640);
        Controls.Add(close);
        // Making CLOSE the CancelButton lets the Esc key close the dialog as well.
        CancelButton = close;
    }

    private void LoadData()
    {
        var summary = _database.GetStudentDashboardSummary(_student.Id);
        // This one session list feeds the cards, the history tab and the mode tab, so the figures
        // on all three agree.
        var sessions = _database.GetTrainingHistory(_student.Id, 250);
        var savedCharacters = _database.GetAllCharacterProgress(_student.Id);
        _studentLine.Text = string.IsNullOrWhiteSpace(_student.Callsign)
            ? _student.DisplayName.ToUpperInvariant()
            : $"{_student.DisplayName.ToUpperInvariant()}   •   {_student.Callsign.ToUpperInvariant()}";
        // LastTrainingUtc is null when the summary has no training, and a placeholder is shown
        // instead of a date.
        _lastLine.Text = summary.LastTrainingUtc is null ? "LAST TRAINING: --" : $"LAST TRAINING: {summary.LastTrainingUtc.Value.ToLocalTime():MMM d, yyyy  h:mm tt}";

        // SESSIONS counts only finished sessions (EndedUtc set), but the prompt and correct totals
        // below include unfinished ones too.
        var completed = sessions.Count(s => s.EndedUtc.HasValue);
        var prompts = sessions.Sum(s => s.TotalPrompts);
        var correct = sessions.Sum(s => s.CorrectPrompts);
        // Null when no prompts were recorded, which avoids dividing by zero and shows "--"; for
        // example, 30 correct of 40 prompts gives 75%.
        double? trackedAccuracy = prompts > 0 ? correct * 100.0 / prompts : null;
        // Max throws on an empty sequence, so with no sessions the student's current character
        // speed is shown instead.
        var bestSpeed = sessions.Count == 0 ? _student.CurrentCharacterWpm : sessions.Max(s => s.CharacterWpm);
        // Only ended sessions add time; an active or parked session adds nothing because it has no
        // end. Summing ticks as a long avoids rounding each session's time.
        var training = TimeSpan.FromTicks(sessions.Where(s => s.EndedUtc.HasValue).Sum(s => (s.EndedUtc!.Value - s.StartedUtc).Ticks));
        // The QSO total adds up counts read from the notes of WORK ME sessions, with the mode
        // matched regardless of case.
        var qso = sessions.Where(s => s.Mode.Equals("WORK ME", StringComparison.OrdinalIgnoreCase)).Sum(ParseQsoCount);
        // Clearing first keeps a refresh from adding a second set of cards after the seven that
        // are already there. The old cards are disposed, not only removed, and so are their fonts.
        foreach (var card in _cards.Controls.Cast<Control>().ToArray())
        {
            var fonts = card.Controls.Cast<Control>().Select(c => c.Font).ToArray();
            card.Dispose();
            foreach (var font in fonts) font.Dispose();
        }
        _cards.Controls.Clear();
        AddCard("SESSIONS", completed.ToString());
        AddCard("ACCURACY", trackedAccuracy is null ? "--" : $"{trackedAccuracy.Value:F0}%");
        // The 36 is the 26 letters plus 10 digits, the same set FillCharacters lists.
        AddCard("MASTERED", $"{summary.MasteredCharacters}/36");
        AddCard("INTRODUCED", $"{summary.IntroducedCharacters}/36");
        AddCard("BEST SPEED", $"{bestSpeed} WPM");
        AddCard("TRAINING TIME", FormatDuration(training));
        AddCard("WORK ME QSO", qso.ToString());

        var weak = summary.WeakCharacters.Count == 0 ? "NONE" : string.Join("  ", summary.WeakCharacters);
        _weakCharacters.Text = "WEAK / REINFORCE: " + weak;
        // The checks run from full mastery, to weak characters, to any introduced character, to no
        // progress, so only the first case that holds picks the text.
        if (summary.MasteredCharacters >= 36)
            _recommendation.Text = "COACH VIEW\r\nAll 36 letters/numbers are mastered. Keep reinforcing speed and real-copy skills with CALLSIGN, QSO COPY and WORK ME.";
        else if (summary.WeakCharacters.Count > 0)
            _recommendation.Text = $"COACH VIEW\r\nContinue normal adaptive training. CWC is currently tracking {summary.WeakCharacters.Count} weak character(s) for reinforcement while preserving mastered items.";
        else if (summary.IntroducedCharacters > 0)
            _recommendation.Text = "COACH VIEW\r\nProgress is building normally. Continue the current lesson path; CWC will introduce new characters while maintaining the ones already learned.";
        else
            _recommendation.Text = "COACH VIEW\r\nNo character progress has been recorded yet. Start or resume a CHARACTERS session to begin building the student's history.";

        FillHistory(sessions);
        FillModes(sessions);
        FillCharacters(savedCharacters);
    }

    /// <summary>
    /// Adds one row per session in the order the list gives, with every column as text, and binds
    /// the table in place of any earlier one.
    /// </summary>
    private void FillHistory(List<TrainingSessionRecord> sessions)
    {
        var table = new DataTable();
        table.Columns.Add("DATE");
        table.Columns.Add("MODE");
        table.Columns.Add("SPEED");
        table.Columns.Add("SCORE");
        table.Columns.Add("ACCURACY");
        table.Columns.Add("DURATION");
        table.Columns.Add("STATUS");
        table.Columns.Add("NOTES");
        foreach (var s in sessions)
        {
            var score = s.TotalPrompts > 0 ? $"{s.CorrectPrompts}/{s.TotalPrompts}" : "--";
            // Score and accuracy need at least one prompt; 18 of 24 shows "18/24" and "75%".
            var accuracy = s.TotalPrompts > 0 ? $"{s.CorrectPrompts * 100.0 / s.TotalPrompts:F0}%" : "--";
            var duration = s.EndedUtc.HasValue ? FormatDuration(s.EndedUtc.Value - s.StartedUtc) : "--";
            // SPEED shows the character speed and then the effective speed with at most one
            // decimal, for example "20 / 12.5". A session without an end time shows no duration
            // and is marked ACTIVE / PARKED.
            table.Rows.Add(
                s.StartedUtc.ToLocalTime().ToString("MMM d, yyyy  h:mm tt"),
                s.Mode,
                $"{s.CharacterWpm} / {s.EffectiveWpm:0.#}",
                score,
                accuracy,
                duration,
                s.EndedUtc.HasValue ? "COMPLETE" : "ACTIVE / PARKED",
                s.Notes);
        }
        _historyGrid.DataSource = table;
        // The columns exist only once binding has generated them. Indexes 0 to 7 match the eight
        // columns added above, and NOTES takes whatever width is left.
        if (_historyGrid.Columns.Count > 0)
        {
            _historyGrid.Columns[0].Width = 155;
            _historyGrid.Columns[1].Width = 135;
            _historyGrid.Columns[2].Width = 85;
            _historyGrid.Columns[3].Width = 65;
            _historyGrid.Columns[4].Width = 70;
            _historyGrid.Columns[5].Width = 80;
            _historyGrid.Columns[6].Width = 110;
            _historyGrid.Columns[7].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        }
    }

    private void FillModes(List<TrainingSessionRecord> sessions)
    {
        var table = new DataTable();
        table.Columns.Add("MODE");
        table.Columns.Add("SESSIONS");
        table.Columns.Add("PROMPTS");
        table.Columns.Add("CORRECT");
        table.Columns.Add("ACCURACY");
        table.Columns.Add("MAX WPM");
        table.Columns.Add("TIME");
        table.Columns.Add("LAST USED");
        // Groups on the exact Mode string with the default comparer, so modes whose case differs
        // make separate rows; the rows are sorted by mode name.
        foreach (var g in sessions.GroupBy(s => s.Mode).OrderBy(g => g.Key))
        {
            var prompts = g.Sum(x => x.TotalPrompts);
            var c = g.Sum(x => x.CorrectPrompts);
            var t = TimeSpan.FromTicks(g.Where(x => x.EndedUtc.HasValue).Sum(x => (x.EndedUtc!.Value - x.StartedUtc).Ticks));
            // SESSIONS counts only completed sessions while PROMPTS and CORRECT include all of
            // them; MAX WPM and LAST USED also look at every session in the group.
            table.Rows.Add(g.Key, g.Count(x => x.EndedUtc.HasValue), prompts, c,
                prompts > 0 ? $"{c * 100.0 / prompts:F0}%" : "--",
                g.Max(x => x.CharacterWpm), FormatDuration(t),
                g.Max(x => x.StartedUtc).ToLocalTime().ToString("MMM d, yyyy"));
        }
        _modeGrid.DataSource = table;
        if (_modeGrid.Columns.Count > 0)
        {
            _modeGrid.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // MODE fills the spare width and every other column is a fixed 105 pixels.
            for (var i = 1; i < _modeGrid.Columns.Count; i++) _modeGrid.Columns[i].Width = 105;
        }
    }

    private void FillCharacters(List<CharacterLearningProgress> saved)
    {
        // Indexes saved progress by character text, ignoring case. ToDictionary throws
        // ArgumentException if two records share a text that differs only in case.
        var byText = saved.ToDictionary(x => x.CharacterText, StringComparer.OrdinalIgnoreCase);
        var table = new DataTable();
        table.Columns.Add("CHAR");
        table.Columns.Add("STATE");
        table.Columns.Add("ATTEMPTS");
        table.Columns.Add("CORRECT");
        table.Columns.Add("ACCURACY");
        table.Columns.Add("MASTERY");
        table.Columns.Add("STREAK");
        table.Columns.Add("LAST PRACTICED");
        // Always gives 36 rows in order A–Z and then 0–9, whatever was saved; saved entries
        // outside this set are not shown.
        const string set = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        for (var i = 0; i < set.Length; i++)
        {
            var ch = set[i];
            // A character with no saved record gets a new progress object that has only its text
            // set, so the row shows that type's default values.
            if (!byText.TryGetValue(ch.ToString(), out var p)) p = new CharacterLearningProgress { CharacterText = ch.ToString() };
            // Mastered comes before introduced, so a character with both flags set shows as
            // MASTERED.
            var state = p.IsMastered ? "MASTERED" : p.IsIntroduced ? "LEARNING" : "NEW";
            var acc = p.Attempts > 0 ? $"{p.Correct * 100.0 / p.Attempts:F0}%" : "--";
            table.Rows.Add(ch.ToString(), state, p.Attempts, p.Correct, acc, $"{p.MasteryScore:F0}%", p.ConsecutiveCorrect,
                p.LastPracticedUtc?.ToLocalTime().ToString("MMM d, yyyy") ?? "--");
        }
        _characterGrid.DataSource = table;
        if (_characterGrid.Columns.Count > 0)
        {
            _characterGrid.Columns[0].Width = 55;
            _characterGrid.Columns[1].Width = 110;
            _characterGrid.Columns[2].Width = 90;
            _characterGrid.Columns[3].Width = 90;
            _characterGrid.Columns[4].Width = 90;
            _characterGrid.Columns[5].Width = 90;
            _characterGrid.Columns[6].Width = 80;
            _characterGrid.Columns[7].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        }
        // Colouring happens after binding because the grid rows exist only from then on. The grid
        // binds again when its tab is first shown, which drops the row styles, so the rows are
        // coloured after that binding too. It reads the STATE text in column 1, and NEW rows keep
        // the default Gainsboro colour.
        void Colour(object? sender, DataGridViewBindingCompleteEventArgs? e)
        {
            foreach (DataGridViewRow row in _characterGrid.Rows)
            {
                var state = Convert.ToString(row.Cells[1].Value) ?? string.Empty;
                if (state == "MASTERED") row.DefaultCellStyle.ForeColor = MeldanixDialogTheme.Green;
                else if (state == "LEARNING") row.DefaultCellStyle.ForeColor = MeldanixDialogTheme.Gold;
            }
        }
        _characterGrid.DataBindingComplete -= Colour;
        _characterGrid.DataBindingComplete += Colour;
        Colour(null, null);
    }

    /// <summary>
    /// Each call puts a panel in the next free cell of the seven-column card table, so the cards
    /// appear in call order with the value at the top and the caption at the bottom.
    /// </summary>
    private void AddCard(string caption, string value)
    {
        var p = new Panel { Margin = new Padding(4), Dock = DockStyle.Fill, BackColor = MeldanixDialogTheme.Panel };
        p.Controls.Add(new Label { Text = value, ForeColor = MeldanixDialogTheme.Green, Font = new Font("Segoe UI", 15, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Top, Height = 47 });
        p.Controls.Add(new Label { Text = caption, ForeColor = Color.Silver, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Bottom, Height = 31 });
        _cards.Controls.Add(p);
    }

    private static int ParseQsoCount(TrainingSessionRecord session)
    {
        if (!session.Mode.Equals("WORK ME", StringComparison.OrdinalIgnoreCase)) return 0;
        // Finds the first "QSO" or "QSOs", in any case, followed by whitespace and digits; for
        // example, notes reading "QSOs 3 logged" give 3.
        var match = Regex.Match(session.Notes ?? string.Empty, @"QSOs?\s+(\d+)", RegexOptions.IgnoreCase);
        // No match, null notes or a number too large for int all give 0, because TryParse fails on
        // overflow.
        return match.Success && int.TryParse(match.Groups[1].Value, out var count) ? count : 0;
    }

    /// <summary>
    /// Hours are cut down to whole hours with the leftover minutes, so 90 minutes gives "1h 30m"
    /// and 150 seconds gives "2m". Any positive span under a minute shows at least "1s", so 0.4
    /// seconds gives "1s", and a zero or negative span gives "0m".
    /// </summary>
    private static string FormatDuration(TimeSpan span)
    {
        if (span.TotalHours >= 1) return $"{(int)span.TotalHours}h {span.Minutes}m";
        if (span.TotalMinutes >= 1) return $"{(int)span.TotalMinutes}m";
        return span.TotalSeconds > 0 ? $"{Math.Max(1, (int)span.TotalSeconds)}s" : "0m";
    }

    private static TabPage MakeTab(string text) => new()
    {
        Text = text,
        BackColor = MeldanixDialogTheme.Back,
        ForeColor = MeldanixDialogTheme.Text,
        Padding = new Padding(8)
    };

    private static void DockGrid(DataGridView grid, Control parent)
    {
        grid.Dock = DockStyle.Fill;
        parent.Controls.Add(grid);
    }

    /// <summary>
    /// Creates a read-only grid with no new-row placeholder, so the rows shown match the bound
    /// table's rows exactly. AutoGenerateColumns turns each DataTable column into a grid column,
    /// and row height stays fixed at 27 pixels.
    /// </summary>
    private static DataGridView MakeGrid() => new()
    {
        ReadOnly = true,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        AllowUserToResizeRows = false,
        RowHeadersVisible = false,
        MultiSelect = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        BackgroundColor = Color.FromArgb(9, 12, 13),
        BorderStyle = BorderStyle.None,
        GridColor = Color.FromArgb(55, 60, 61),
        AutoGenerateColumns = true,
        AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None,
        RowTemplate = { Height = 27 },
        EnableHeadersVisualStyles = false,
        ColumnHeadersDefaultCellStyle =
        {
            BackColor = Color.FromArgb(35, 40, 41),
            ForeColor = MeldanixDialogTheme.Gold,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            Alignment = DataGridViewContentAlignment.MiddleLeft
        },
        DefaultCellStyle =
        {
            BackColor = Color.FromArgb(14, 18, 19),
            ForeColor = Color.Gainsboro,
            SelectionBackColor = Color.FromArgb(47, 58, 60),
            SelectionForeColor = Color.White,
            Font = new Font("Segoe UI", 8.5f)
        }
    };
}
