/*
 * Drives windows the way a user does from inside a test. Dialogs run their own modal loops, so a
 * Dialogs script watches the open forms on a Windows Forms timer and, as each expected dialog comes
 * up, does what the user would do with it (type, click, close). Pump keeps the message loop
 * running until a condition holds, for the form's async work.
 */
namespace AlmeRel.Tests;

internal sealed class Dialogs : IDisposable
{
    private readonly Queue<(Func<Form, bool> Match, Action<Form> Act)> _steps = new();
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };

    internal Dialogs()
    {
        _timer.Tick += (_, _) =>
        {
            var top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
            if (top is null || _steps.Count == 0 || !_steps.Peek().Match(top)) return;
            // The step leaves the queue and acts after this tick returns: its click may open the
            // next dialog, and Mono does not tick a timer again while its handler still runs.
            var act = _steps.Dequeue().Act;
            top.BeginInvoke(new Action(() => act(top)));
        };
        _timer.Start();
    }

    internal List<string> Seen { get; } = new();

    internal bool Done => _steps.Count == 0;

    /// <summary>When a form whose title contains titlePart, or with whole is titlePart, is on top, records the title and acts.</summary>
    internal Dialogs On(string titlePart, Action<Form> act, bool whole = false)
    {
        _steps.Enqueue((f => whole ? f.Text == titlePart : f.Text.Contains(titlePart), f => { Seen.Add(f.Text); act(f); }));
        return this;
    }

    public void Dispose() => _timer.Dispose();
}

internal static class Ui
{
    internal static T Find<T>(Control root, Func<T, bool>? match = null) where T : Control =>
        All(root).OfType<T>().First(c => match is null || match(c));

    internal static Button Button(Control root, string text) =>
        Find<Button>(root, b => b.Text.Equals(text, StringComparison.OrdinalIgnoreCase));

    internal static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    internal static void Click(Control root, string text) => Button(root, text).PerformClick();

    /// <summary>Closes a message box or dialog the way its Esc or close box would.</summary>
    internal static void Close(Form form) => form.Close();

    /// <summary>Types text into a box and presses Enter, as the answer box expects.</summary>
    internal static void Type(TextBox box, string text)
    {
        box.Text = text;
        typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(box, new object[] { new KeyEventArgs(Keys.Enter) });
    }

    internal static bool Pump(Func<bool> until, int timeoutMs = 20000)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!until())
        {
            if (clock.ElapsedMilliseconds > timeoutMs) return false;
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return true;
    }
}

/// <summary>
/// Runs test bodies that make windows on one long-lived thread. Under Mono every form's async
/// continuations go to the thread that made the first form, so all of them must share it.
/// </summary>
internal static class UiThread
{
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = new();

    static UiThread()
    {
        var thread = new Thread(() => { foreach (var work in Work.GetConsumingEnumerable()) work(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    internal static void Run(Action body)
    {
        System.Runtime.ExceptionServices.ExceptionDispatchInfo? error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try { body(); }
            catch (Exception ex) { error = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex); }
            finally { done.Set(); }
        });
        done.Wait();
        error?.Throw();
    }
}
