/*
 * Lists wave input and output devices and plays a short test tone through NAudio. Device indexes
 * are positions in the WaveIn or WaveOut list, which is what TestAudio expects. The tone's player
 * is disposed by FinishTestAsync after playback, or at once if setup fails.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace EvroDor.Services;

public class AudioDevice
{
    public string Name { get; set; } = string.Empty;
    public int Index { get; set; }
    public override string ToString() => Name;
}

public class AudioService
{
    private readonly LogService _log;

    public AudioService(LogService log)
    {
        _log = log;
    }

    public List<AudioDevice> GetInputDevices()
    {
        var devices = new List<AudioDevice>();
        try
        {
            // If an error occurs part way through, it is logged and the devices found so far are
            // still returned.
            for (int i = 0; i < WaveIn.DeviceCount; i++)
            {
                var caps = WaveIn.GetCapabilities(i);
                devices.Add(new AudioDevice { Index = i, Name = caps.ProductName });
            }
        }
        catch (Exception ex)
        {
            _log.Error("Error enumerating input devices", ex);
        }
        return devices;
    }

    public List<AudioDevice> GetOutputDevices()
    {
        var devices = new List<AudioDevice>();
        try
        {
            for (int i = 0; i < WaveOut.DeviceCount; i++)
            {
                var caps = WaveOut.GetCapabilities(i);
                devices.Add(new AudioDevice { Index = i, Name = caps.ProductName });
            }
        }
        catch (Exception ex)
        {
            _log.Error("Error enumerating output devices", ex);
        }
        return devices;
    }

    public bool TestAudio(int outputDeviceIndex)
    {
        WaveOut? output = null;
        try
        {
            output = new WaveOut { DeviceNumber = outputDeviceIndex };
            // A 440 Hz sine at 8000 samples per second, mono, cut to 500 ms by Take.
            var tone = new OffsetSampleProvider(new SignalGenerator(8000, 1)
            {
                Frequency = 440,
                Type = SignalGeneratorType.Sin
            })
            {
                Take = TimeSpan.FromMilliseconds(500)
            };

            output.Init(tone);
            output.Play();
            // Not awaited: TestAudio returns true as soon as playback starts.
            _ = FinishTestAsync(output);
            return true;
        }
        catch (Exception ex)
        {
            output?.Dispose();
            _log.Error("Audio test failed", ex);
            return false;
        }
    }

    private async Task FinishTestAsync(WaveOut output)
    {
        try
        {
            // Waits 100 ms past the tone's 500 ms before stopping and disposing the player.
            await Task.Delay(600).ConfigureAwait(false);
            using (output)
            {
                output.Stop();
            }
        }
        catch (Exception ex)
        {
            _log.Error("Stop audio test", ex);
        }
    }
}
