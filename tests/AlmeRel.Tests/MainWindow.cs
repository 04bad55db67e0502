/*
 * Starts the program behind the licence gate the way Program.Main does once the gate passes: the
 * database first, then the main window. A file stands at the speech model's path and the played
 * sound goes to a temporary folder. Start answers the first-show dialogs as a new student does,
 * and the helpers read and type into the window's own controls.
 */
using System.Reflection;
using AlmeRel.Data;
using AlmeRel.Speech;

namespace AlmeRel.Tests;

internal sealed class MainWindow : IDisposable
{
    private MainWindow(MainForm form, string audioFolder)
    {
        Form = form;
        AudioFolder = audioFolder;
    }

    internal MainForm Form { get; }

    internal string AudioFolder { get; }

    internal Dialogs? FirstShow { get; private set; }

    /// <summary>Prepares a fresh data folder with the model file and an initialised database.</summary>
    internal static string Prepare()
    {
        var folder = TestData.UseFreshDataFolder();
        Directory.CreateDirectory(DatabasePaths.DataFolder);
        File.WriteAllText(WhisperModelManager.ModelPath, "model");
        var audio = Path.Combine(folder, "audio");
        Environment.SetEnvironmentVariable("CWC_AUDIO_OUT", audio);
        new DatabaseManager().InitializeDatabase();
        return audio;
    }

    /// <summary>
    /// Shows the window and answers the first show: the student's name (when none is saved), the
    /// microphone question and the starting speed. Other dialogs can be queued before or after them.
    /// </summary>
    internal static MainWindow Start(string student = "ANNA", bool microphone = false, int wpm = 20, Action<Dialogs>? before = null, Action<Dialogs>? more = null)
    {
        var audio = Environment.GetEnvironmentVariable("CWC_AUDIO_OUT") ?? Prepare();
        var dialogs = new Dialogs();
        before?.Invoke(dialogs);
        if (new DatabaseManager().GetCurrentOperatorProfile() is null)
            dialogs.On("Welcome", f => { Ui.Find<TextBox>(f).Text = student; Ui.Click(f, "OK"); });
        dialogs.On("Input Method", f => Ui.Click(f, microphone ? "Yes" : "No"))
            .On("SET SPEED", f => { Ui.Find<NumericUpDown>(f).Value = wpm; Ui.Click(f, "SET SPEED"); });
        more?.Invoke(dialogs);
        var window = new MainWindow(new MainForm(), audio) { FirstShow = dialogs };
        window.Form.Show();
        Assert.True(Ui.Pump(() => dialogs.Done && window.Form.Cursor == Cursors.Default), "the first show did not finish");
        return window;
    }

    internal T Get<T>(string field) =>
        (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Form)!;

    internal string Text(string control) => Get<Control>(control).Text;

    /// <summary>
    /// Clicks the click zone (a mode tile or a header area) under a point of the face. The zones
    /// are transparent panels, so their Click is raised as a mouse click raises it.
    /// </summary>
    internal void ClickZone(Point point) => ClickZone(Form, point);

    internal static void ClickZone(Form form, Point point)
    {
        var zone = form.Controls.OfType<Panel>().First(p => p.Cursor == Cursors.Hand && p.Bounds.Contains(point));
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(zone, new object[] { EventArgs.Empty });
    }

    internal void Type(string text) => Ui.Type(Get<TextBox>("txtKeyboardInput"), text);

    internal bool WaitFor(Func<bool> condition, int timeoutMs = 30000) => Ui.Pump(condition, timeoutMs);

    internal string[] PlayedFiles() =>
        Directory.Exists(AudioFolder) ? Directory.GetFiles(AudioFolder, "*.wav").OrderBy(f => f).ToArray() : Array.Empty<string>();

    /// <summary>
    /// Closing ends the process in the program, but not here: every running lesson and drill is
    /// cancelled first, so none plays on into a later test.
    /// </summary>
    public void Dispose()
    {
        FirstShow?.Dispose();
        foreach (var field in typeof(MainForm).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => f.FieldType == typeof(CancellationTokenSource)))
        {
            try { (field.GetValue(Form) as CancellationTokenSource)?.Cancel(); }
            catch (ObjectDisposedException) { }
        }
        Form.Close();
        Form.Dispose();
        Environment.SetEnvironmentVariable("CWC_AUDIO_OUT", null);
    }
}
