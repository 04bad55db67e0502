/*
 * Keyboard CW dialog: the student types a text and hears it sent as CW at the main window's speed,
 * tone and CW volume, with no Farnsworth spacing. SEND (or Enter) sends, STOP stops, CLOSE (or Esc)
 * closes and stops any sound; an empty text sends nothing. The dialog owns its own CW engine.
 */
using AlmeRel.CW;

namespace AlmeRel.UI;

internal sealed class KeyboardCwForm : Form
{
    private readonly CwAudioEngine _cw = new();
    private readonly TextBox _text = new();
    private readonly Button _send = MeldanixDialogTheme.CloseButton("SEND");
    private readonly Button _stop = MeldanixDialogTheme.CloseButton("STOP");
    private readonly int _wpm;
    private readonly int _toneHz;
    private readonly int _cwVolume;

    internal KeyboardCwForm(int wpm, int toneHz, int cwVolume)
    {
        _wpm = wpm;
        _toneHz = toneHz;
        _cwVolume = cwVolume;

        Text = "KEYBOARD CW";
        ClientSize = new Size(560, 230);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.None;
        BackColor = MeldanixDialogTheme.Back;

        Controls.Add(MeldanixDialogTheme.Header("KEYBOARD CW", 18));
        Controls.Add(new Label
        {
            Text = $"{wpm} WPM   ·   {toneHz} Hz   ·   VOLUME {cwVolume}%   —   type, then SEND or Enter",
            ForeColor = MeldanixDialogTheme.Text,
            Font = new Font("Segoe UI", 9.6f),
            TextAlign = ContentAlignment.MiddleCenter,
            Bounds = new Rectangle(20, 62, 520, 24)
        });

        _text.Bounds = new Rectangle(30, 100, 500, 34);
        _text.Font = new Font("Segoe UI", 14, FontStyle.Bold);
        _text.BackColor = MeldanixDialogTheme.Panel;
        _text.ForeColor = MeldanixDialogTheme.Green;
        _text.BorderStyle = BorderStyle.FixedSingle;
        _text.CharacterCasing = CharacterCasing.Upper;
        Controls.Add(_text);

        // The theme's buttons close the dialog; SEND and STOP must not.
        _send.DialogResult = DialogResult.None;
        _send.Location = new Point(90, 170);
        _send.BackColor = Color.FromArgb(18, 104, 24);
        _send.Click += async (_, _) => await SendTypedTextAsync();
        Controls.Add(_send);

        _stop.DialogResult = DialogResult.None;
        _stop.Location = new Point(240, 170);
        _stop.Enabled = false;
        _stop.Click += (_, _) => _cw.Stop();
        Controls.Add(_stop);

        var close = MeldanixDialogTheme.CloseButton("CLOSE");
        close.Location = new Point(390, 170);
        Controls.Add(close);

        // Enter presses SEND and Esc presses CLOSE.
        AcceptButton = _send;
        CancelButton = close;
        FormClosing += (_, _) => _cw.Stop();
    }

    /// <summary>
    /// SEND stays disabled while the text plays, so sends never overlap. A stop ends the send
    /// quietly.
    /// </summary>
    private async Task SendTypedTextAsync()
    {
        string text = _text.Text.Trim();
        if (text.Length == 0)
            return;

        _send.Enabled = false;
        _stop.Enabled = true;
        try
        {
            await _cw.SendAsync(text, _wpm, _wpm, _toneHz, _cwVolume, CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _send.Enabled = true;
            _stop.Enabled = false;
        }
    }
}
