/*
 * Builds and runs a modal settings dialog for the Morse trainer. It fills numeric boxes with the
 * caller's values and exposes the edited values through read-only properties that the caller reads
 * after the dialog closes. Test buttons play a short Morse sample or spoken phrase using the
 * values currently shown, so edits can be heard before saving. Student changes are written to the
 * database at once, not on SAVE, and CurrentOperatorId reports the choice back to the caller.
 */
using AlmeRel.CW;
using AlmeRel.Data;
using AlmeRel.Models;
using AlmeRel.Speech;

namespace AlmeRel;

internal sealed class SettingsForm : Form
{
    private readonly NumericUpDown nudWpm;
    private readonly NumericUpDown nudEffective;
    private readonly NumericUpDown nudTone;
    private readonly NumericUpDown nudVolume;
    private readonly NumericUpDown nudCoachVolume;
    private readonly CheckBox chkVoice;
    private readonly Label lblStudent;
    private readonly DatabaseManager _database;
    /// <summary>
    /// Starts as the caller's operator and changes only through ChangeStudent or AddStudent, each
    /// of which has already stored the new current operator in the database.
    /// </summary>
    private long _currentOperatorId;

    /// <summary>
    /// These read the live controls, so they reflect unsaved edits too; the test buttons and
    /// AddStudent rely on that.
    /// </summary>
    internal int Wpm => (int)nudWpm.Value;
    internal double EffectiveWpm => (double)nudEffective.Value;
    internal int ToneHz => (int)nudTone.Value;
    internal int CwVolume => (int)nudVolume.Value;
    internal bool CoachVoiceEnabled => chkVoice.Checked;
    internal int CoachVoiceVolume => (int)nudCoachVolume.Value;

    internal long CurrentOperatorId => _currentOperatorId;

    internal SettingsForm(int wpm, double effectiveWpm, int toneHz, int volume, bool coachVoice, int coachVoiceVolume, DatabaseManager database, OperatorProfile currentOperator)
    {
        _database = database;
        _currentOperatorId = currentOperator.Id;
        Text = "MELDANIX CW Coach — Settings";
        ClientSize = new Size(560, 600);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.None;
        BackColor = MeldanixDialogTheme.Back;
        ForeColor = MeldanixDialogTheme.Text;

        Controls.Add(MeldanixDialogTheme.Header("MELDANIX CW COACH — SETTINGS", 18));
        Controls.Add(new Label { Text = "MELDANIX SOFTWARE WORKS", ForeColor = MeldanixDialogTheme.Green, Font = new Font("Segoe UI", 9, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(20, 57, 520, 24) });
        Panel p = new() { Bounds = new Rectangle(38, 92, 484, 404), BackColor = MeldanixDialogTheme.Panel };
        Controls.Add(p);
        // Each box is first built with a default value and range, then given the caller's value
        // below.
        nudWpm = NumberBox(5, 60, 15); nudEffective = NumberBox(5, 60, 15, 1); nudTone = NumberBox(300, 1200, 650); nudVolume = NumberBox(0, 100, 70);
          nudCoachVolume = NumberBox(0, 100, 70); chkVoice = new CheckBox();
        // Values are clamped to each box's range first, because a NumericUpDown throws when Value
        // is set outside Minimum and Maximum; a stored speed of 80 WPM, for example, opens as 60.
        nudWpm.Value = Math.Clamp(wpm, 5, 60); nudEffective.Value = (decimal)Math.Clamp(effectiveWpm, 5, 60); nudTone.Value = Math.Clamp(toneHz, 300, 1200); nudVolume.Value = Math.Clamp(volume, 0, 100);
        nudCoachVolume.Value = Math.Clamp(coachVoiceVolume, 0, 100);
        // Rows are spaced 42 pixels apart (18, 60, 102, 144, 186), which leaves room for the test
        // buttons at 226.
        AddRow(p, "Character WPM", nudWpm, 18, "Speed of the Morse characters themselves."); AddRow(p, "Effective WPM", nudEffective, 60, "Overall speed when Farnsworth spacing is used."); AddRow(p, "CW Tone (Hz)", nudTone, 102, "Sidetone pitch reserved for the CW engine."); AddRow(p, "CW Volume (%)", nudVolume, 144, "CW audio level reserved for the CW engine."); AddRow(p, "Coach Voice Volume (%)", nudCoachVolume, 186, "Volume of Friendly OM Coach speech.");
        var testCw = SmallButton("TEST CW", new Point(28, 226));
        testCw.Click += async (_, _) => await TestCwAsync(testCw);
        p.Controls.Add(testCw);
        var testVoice = SmallButton("TEST VOICE", new Point(153, 226));
        testVoice.Click += async (_, _) => await TestVoiceAsync(testVoice);
        p.Controls.Add(testVoice);
        chkVoice.Text = "Friendly OM — Coach Voice"; chkVoice.Checked = coachVoice; chkVoice.ForeColor = Color.WhiteSmoke; chkVoice.BackColor = Color.Transparent; chkVoice.Bounds = new Rectangle(278, 226, 180, 34); p.Controls.Add(chkVoice);
        var windowsAudio = SmallButton("WINDOWS AUDIO", new Point(28, 270));
        windowsAudio.Size = new Size(237, 34);
        // The audio dialog is modal over this one and is disposed as soon as it closes.
        windowsAudio.Click += (_, _) => { using WindowsAudioForm f = new(); f.ShowDialog(this); };
        p.Controls.Add(windowsAudio);

        p.Controls.Add(new Label { Text = "STUDENT / OPERATOR", ForeColor = MeldanixDialogTheme.Gold, Font = new Font("Segoe UI", 9, FontStyle.Bold), Bounds = new Rectangle(28, 314, 180, 26), TextAlign = ContentAlignment.MiddleLeft });
        lblStudent = new Label { ForeColor = MeldanixDialogTheme.Green, Font = new Font("Segoe UI", 10, FontStyle.Bold), Bounds = new Rectangle(210, 314, 245, 26), TextAlign = ContentAlignment.MiddleLeft };
        p.Controls.Add(lblStudent);
        var change = SmallButton("CHANGE", new Point(210, 352));
        change.Click += (_, _) => ChangeStudent();
        p.Controls.Add(change);
        var add = SmallButton("ADD NEW", new Point(335, 352));
        add.Click += (_, _) => AddStudent();
        p.Controls.Add(add);
        // Must run after lblStudent is assigned, or the label would still be null.
        RefreshStudentLabel();

        // Only SAVE sets DialogResult.OK; AcceptButton lets Enter trigger it and CancelButton maps
        // Escape to CANCEL.
        var save = MeldanixDialogTheme.CloseButton("SAVE"); save.DialogResult = DialogResult.OK; save.Location = new Point(244, 528); save.BackColor = Color.FromArgb(18, 104, 24); Controls.Add(save);
        var cancel = MeldanixDialogTheme.CloseButton("CANCEL"); cancel.Location = new Point(392, 528); Controls.Add(cancel);
        AcceptButton = save; CancelButton = cancel;
    }

    /// <summary>
    /// Disables the button so a second click cannot start overlapping playback. A five-second token
    /// bounds the sample; when it fires, the cancellation exception is swallowed, so playback just
    /// stops. The finally block always re-enables the button.
    /// </summary>
    private async Task TestCwAsync(Button button)
    {
        button.Enabled = false;
        try
        {
            using CancellationTokenSource cts = new(TimeSpan.FromSeconds(5));
            CwAudioEngine cw = new();
            await cw.SendAsync("TEST", Wpm, EffectiveWpm, ToneHz, CwVolume, cts.Token);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            button.Enabled = true;
        }
    }

    /// <summary>
    /// Has no timeout, so the button stays disabled until the phrase finishes. Enabled is forced on
    /// so the test can be heard even when the coach-voice box is unchecked.
    /// </summary>
    private async Task TestVoiceAsync(Button button)
    {
        button.Enabled = false;
        try
        {
            LocalCoachVoice voice = new() { Enabled = true, Volume = CoachVoiceVolume };
            await voice.SpeakAndWaitAsync("MELDANIX CW Coach audio test.");
        }
        finally
        {
            button.Enabled = true;
        }
    }

    /// <summary>
    /// With no stored profiles, or when the picker is cancelled, nothing changes. Otherwise the
    /// database is updated first, then the field, then the label, so the label shows the stored
    /// choice.
    /// </summary>
    private void ChangeStudent()
    {
        List<OperatorProfile> operators = _database.GetOperatorProfiles();
        if (operators.Count == 0)
        {
            return;
        }
        using OperatorSelectionForm form = new(operators, _currentOperatorId);
        if (form.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        _database.SetCurrentOperator(form.SelectedOperatorId);
        _currentOperatorId = form.SelectedOperatorId;
        RefreshStudentLabel();
    }

    /// <summary>
    /// The registration form only collects a name. Names are compared without regard to case, so
    /// "anna" is turned away when "Anna" exists. In that case the user is pointed to CHANGE and no
    /// row is written.
    /// </summary>
    private void AddStudent()
    {
        using StudentRegistrationForm form = new(editMode: false);
        if (form.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        string newName = form.StudentName;
        if (_database.GetOperatorProfiles().Any(p => string.Equals(p.DisplayName, newName, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this,
                $"A student named '{newName}' already exists.\nUse CHANGE to select that profile.",
                "MELDANIX CW Coach", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // A new profile starts from the speeds shown in this dialog, even unsaved ones. It starts
        // in character mode.
        OperatorProfile profile = new()
        {
            DisplayName = newName,
            CurrentCharacterWpm = Wpm,
            CurrentEffectiveWpm = EffectiveWpm,
            CurrentMode = "CHARACTERS",
            IsActive = true
        };
        // The returned id becomes the current operator both in the database and here.
        long id = _database.AddOperatorProfile(profile);
        _database.SetCurrentOperator(id);
        _currentOperatorId = id;
        RefreshStudentLabel();
    }

    private void RefreshStudentLabel()
    {
        // A missing profile shows as a dash instead of leaving the label empty or throwing.
        OperatorProfile? selected = _database.GetOperatorProfile(_currentOperatorId);
        lblStudent.Text = selected?.DisplayName ?? "—";
    }

    private static Button SmallButton(string text, Point location) => new() { Text = text, Location = location, Size = new Size(112, 34), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(38, 43, 44), ForeColor = Color.WhiteSmoke, Font = new Font("Segoe UI", 9, FontStyle.Bold), Cursor = Cursors.Hand };

    /// <summary>
    /// Boxes with decimals step by 0.5, so effective WPM moves 15, 15.5, 16. Whole-number boxes
    /// step by 1.
    /// </summary>
    private static NumericUpDown NumberBox(decimal min, decimal max, decimal value, int decimals = 0) => new() { Minimum = min, Maximum = max, Value = value, DecimalPlaces = decimals, Increment = decimals == 0 ? 1 : 0.5m, Width = 110, Height = 28, TextAlign = HorizontalAlignment.Center, BackColor = Color.FromArgb(5, 8, 9), ForeColor = Color.WhiteSmoke, Font = new Font("Segoe UI", 10, FontStyle.Bold) };

    private static void AddRow(Panel panel, string label, Control control, int y, string tip)
    {
        panel.Controls.Add(new Label { Text = label, ForeColor = Color.Gainsboro, Bounds = new Rectangle(28, y, 180, 28), Font = new Font("Segoe UI", 10), TextAlign = ContentAlignment.MiddleLeft });
        control.Location = new Point(245, y);
        panel.Controls.Add(control);
        // Each row gets its own ToolTip instance, released with the row's control.
        var toolTip = new ToolTip();
        toolTip.SetToolTip(control, tip);
        control.Disposed += (_, _) => toolTip.Dispose();
    }
}
