/*
 * WINDOWS AUDIO dialog, opened from Settings and built in code at fixed pixel positions like the
 * other dialogs. It shows the microphones Windows offers, the output the program plays through and
 * the capture device that answers are recorded from. TEST MIC records a few seconds from that
 * device and plays them back through the output; REFRESH reads the devices again; WINDOWS SOUND
 * SETTINGS opens the Windows sound settings, or says why they cannot open. Devices are only read
 * here: choosing them is left to Windows.
 */
using System.Diagnostics;
using NAudio.Wave;

namespace AlmeRel;

internal sealed class WindowsAudioForm : Form
{
    private const int TestMicSeconds = 3;

    private readonly Label _microphones;
    private readonly Label _output;
    private readonly Label _capture;
    private readonly Label _status;
    private readonly Button _testMic;

    internal WindowsAudioForm()
    {
        Text = "Windows Audio";
        ClientSize = new Size(560, 470);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.None;
        BackColor = MeldanixDialogTheme.Back;
        ForeColor = MeldanixDialogTheme.Text;

        Controls.Add(MeldanixDialogTheme.Header("WINDOWS AUDIO", 18));
        Panel p = new() { Bounds = new Rectangle(38, 70, 484, 280), BackColor = MeldanixDialogTheme.Panel };
        Controls.Add(p);
        // Each heading sits above its value, 70 pixels per row; the status line closes the panel.
        _microphones = AddRow(p, "MICROPHONES", 12);
        _output = AddRow(p, "SPEAKER / OUTPUT", 82);
        _capture = AddRow(p, "CAPTURE DEVICE FOR ANSWERS (NAudio)", 152);
        _status = new Label { ForeColor = MeldanixDialogTheme.Green, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Bounds = new Rectangle(14, 222, 456, 48), TextAlign = ContentAlignment.MiddleLeft };
        p.Controls.Add(_status);

        _testMic = ActionButton("TEST MIC", new Rectangle(38, 362, 130, 38));
        _testMic.Click += async (_, _) => await TestMicAsync();
        var refresh = ActionButton("REFRESH", new Rectangle(178, 362, 130, 38));
        refresh.Click += (_, _) => ReadDevices();
        var soundSettings = ActionButton("WINDOWS SOUND SETTINGS", new Rectangle(318, 362, 204, 38));
        soundSettings.Click += (_, _) => OpenSoundSettings();
        Controls.AddRange([_testMic, refresh, soundSettings]);

        var close = MeldanixDialogTheme.CloseButton("CLOSE");
        close.Location = new Point(392, 414);
        Controls.Add(close);
        CancelButton = close;

        ReadDevices();
    }

    /// <summary>
    /// Answers are recorded by WaveInEvent with its default device number, 0, and played by
    /// WaveOutEvent on the Windows default output, so those are the devices shown as in use.
    /// </summary>
    private void ReadDevices()
    {
        var names = new List<string>();
        for (int device = 0; device < WaveInEvent.DeviceCount; device++)
        {
            var capabilities = WaveInEvent.GetCapabilities(device);
            names.Add($"{device}: {capabilities.ProductName} ({capabilities.Channels} ch)");
        }

        _microphones.Text = names.Count == 0 ? "No microphone found." : string.Join(Environment.NewLine, names);
        _output.Text = "Windows default output device, as chosen in Windows Sound settings.";
        _capture.Text = names.Count == 0
            ? "None: connect a microphone, then press REFRESH."
            : $"Device {names[0]}, recorded at 16 kHz mono.";
        _status.Text = "Devices read.";
    }

    /// <summary>
    /// Records TestMicSeconds from device 0 in the format used for answers, then plays the sample
    /// back; the button stays disabled until playback has ended.
    /// </summary>
    private async Task TestMicAsync()
    {
        _testMic.Enabled = false;
        try
        {
            var format = new WaveFormat(16000, 16, 1);
            var sample = new MemoryStream();
            _status.Text = $"TEST MIC — Recording: speak now for {TestMicSeconds} seconds.";
            using (var waveIn = new WaveInEvent { WaveFormat = format, BufferMilliseconds = 50 })
            {
                var recorded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                waveIn.DataAvailable += (_, e) => sample.Write(e.Buffer, 0, e.BytesRecorded);
                waveIn.RecordingStopped += (_, _) => recorded.TrySetResult(true);
                waveIn.StartRecording();
                await Task.Delay(TestMicSeconds * 1000);
                waveIn.StopRecording();
                await recorded.Task;
            }

            _status.Text = "TEST MIC — Playing the sample back.";
            using (var waveOut = new WaveOutEvent())
            using (var playback = new RawSourceWaveStream(sample.ToArray(), 0, (int)sample.Length, format))
            {
                var played = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                waveOut.PlaybackStopped += (_, _) => played.TrySetResult(true);
                waveOut.Init(playback);
                waveOut.Play();
                await played.Task;
            }

            _status.Text = "TEST MIC done. Not heard? Check the devices in Windows Sound settings.";
        }
        catch (Exception ex)
        {
            _status.Text = "TEST MIC failed — " + ex.Message;
        }
        finally
        {
            _testMic.Enabled = true;
        }
    }

    /// <summary>
    /// The sound page of the Windows Settings app opens through its ms-settings address, which
    /// only Windows knows.
    /// </summary>
    private void OpenSoundSettings()
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
        {
            _status.Text = "Windows Sound settings cannot open on this system; use its own sound settings.";
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo("ms-settings:sound") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _status.Text = "Windows Sound settings could not open — " + ex.Message;
        }
    }

    private static Label AddRow(Panel p, string heading, int y)
    {
        p.Controls.Add(new Label { Text = heading, ForeColor = MeldanixDialogTheme.Gold, Font = new Font("Segoe UI", 9, FontStyle.Bold), Bounds = new Rectangle(14, y, 456, 22), TextAlign = ContentAlignment.MiddleLeft });
        var value = new Label { ForeColor = MeldanixDialogTheme.Text, Font = new Font("Segoe UI", 9.5f), Bounds = new Rectangle(14, y + 22, 456, 44), TextAlign = ContentAlignment.TopLeft };
        p.Controls.Add(value);
        return value;
    }

    /// <summary>
    /// A theme button that does not close the dialog: CloseButton's Cancel result is cleared.
    /// </summary>
    private static Button ActionButton(string text, Rectangle bounds)
    {
        var button = MeldanixDialogTheme.CloseButton(text);
        button.DialogResult = DialogResult.None;
        button.Bounds = bounds;
        return button;
    }
}
