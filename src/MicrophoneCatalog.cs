/*
 * Lists the NAudio wave-in capture devices as index and product name pairs, and picks one by a
 * saved name. Resolve enumerates the devices again on every call, so a saved name whose device is
 * no longer present raises a MicrophoneException instead of returning an outdated index.
 */
using NAudio.Wave;
using WaveIn = NAudio.Wave.WaveInEvent;

namespace VoiceInput.Windows;

internal sealed record MicrophoneDevice(int DeviceNumber, string Name);

internal static class MicrophoneCatalog
{
    public static IReadOnlyList<MicrophoneDevice> GetActiveDevices()
    {
        var devices = new List<MicrophoneDevice>();
        // Device numbers are the indices from zero up to DeviceCount, and each is stored beside
        // its name.
        for (var deviceNumber = 0; deviceNumber < WaveIn.DeviceCount; deviceNumber++)
        {
            var capabilities = WaveIn.GetCapabilities(deviceNumber);
            devices.Add(new MicrophoneDevice(deviceNumber, capabilities.ProductName));
        }

        return devices;
    }

    public static MicrophoneDevice Resolve(string? selectedName)
    {
        var devices = GetActiveDevices();
        if (devices.Count == 0)
        {
            throw new MicrophoneException("No microphone is available. Connect or enable one, then choose it in Peltevel Settings.");
        }

        // A null or blank name falls back to the first device, index 0.
        if (string.IsNullOrWhiteSpace(selectedName))
        {
            return devices[0];
        }

        // Names match without regard to case, and if two devices share a name, the one with the
        // lower index wins.
        return devices.FirstOrDefault(device =>
                   string.Equals(device.Name, selectedName, StringComparison.OrdinalIgnoreCase))
               ?? throw new MicrophoneException(
                   $"The selected microphone \"{selectedName}\" is disconnected or disabled. Choose another microphone in Peltevel Settings.");
    }
}

internal sealed class MicrophoneException : Exception
{
    public MicrophoneException(string message)
        : base(message)
    {
    }

    public MicrophoneException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
