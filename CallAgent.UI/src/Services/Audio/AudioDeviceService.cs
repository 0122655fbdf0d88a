/*
 * Lists active Windows Core Audio endpoints through NAudio for the call-audio pickers. Output
 * devices are the active render endpoints, minus those whose names look like the module's internal
 * audio path. Input devices are the active capture endpoints, minus virtual or loopback ones. In
 * both lists, endpoints whose names mark them as the module's USB audio interface come first. Any
 * exception is logged and an empty list is returned, so callers get the same result for a failure
 * as for no devices at all.
 */
using NAudio.CoreAudioApi;
using Microsoft.Extensions.Logging;

namespace CallAgent.UI.Services.Audio;

public class AudioDeviceService : IAudioDeviceService
{
    private readonly ILogger<AudioDeviceService> _logger;

    public AudioDeviceService(ILogger<AudioDeviceService> logger)
    {
        _logger = logger;
    }

    public List<MMDevice> GetOutputDevices()
    {
        _logger.LogInformation("Scanning audio output devices (render devices)...");

        try
        {
            // Disposing the enumerator does not touch the MMDevice objects it produced; their
            // lifetime is handled below and by the caller.
            using var enumerator = new MMDeviceEnumerator();
            // Materialised into a list so that the same instances can be compared against the
            // filtered list and the rejected ones disposed.
            var activeDevices = enumerator
                .EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                .ToList();
            // OrderBy is a stable sort, so preferred interfaces move to the front and the rest
            // keep enumeration order. For example, "USB Audio Codec Speakers" is kept and listed
            // first, while "SIMCOM Call Audio" matches "simcom" and "call" and is dropped.
            var outputDevices = activeDevices
                .Where(device => !LooksLikeSim800LInternalAudio(device.FriendlyName))
                .OrderBy(device => IsPreferredSim800LInterface(device.FriendlyName) ? 0 : 1)
                .ToList();
            // The devices left out are released here; the caller owns the ones returned.
            foreach (var device in activeDevices.Except(outputDevices))
                device.Dispose();

            _logger.LogInformation("Found {Count} output devices", outputDevices.Count);

            foreach (var device in outputDevices)
            {
                _logger.LogInformation("Output Device: {Name}", device.FriendlyName);
            }

            return outputDevices;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error scanning output devices");
            // Reached on any enumeration or COM error; only the log tells this case apart from an
            // empty device list.
            return new List<MMDevice>();
        }
    }

    private static bool IsPreferredSim800LInterface(string friendlyName)
    {
        // Lowercasing with the invariant culture makes both checks case-insensitive substring
        // matches.
        var normalized = friendlyName.ToLowerInvariant();
        return normalized.Contains("usb audio codec") || normalized.Contains("simcom");
    }

    private static bool LooksLikeSim800LInternalAudio(string friendlyName)
    {
        // Only names that already match the module interface can be excluded, so an ordinary
        // device named "Call Speakers" stays in the list.
        if (!IsPreferredSim800LInterface(friendlyName))
        {
            return false;
        }

        var normalized = friendlyName.ToLowerInvariant();
        // A name counts as internal audio if it contains any of these three fragments, anywhere in
        // the name.
        return normalized.Contains("sip") ||
               normalized.Contains("scr") ||
               normalized.Contains("call");
    }

    public List<MMDevice> GetInputDevices()
    {
        _logger.LogInformation("Scanning active audio input endpoints...");
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // Capture endpoints are filtered and ordered in one chain, with the same
            // preferred-first ordering as outputs.
            var endpoints = enumerator
                .EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                .Where(device => !IsVirtualAudioEndpoint(device.FriendlyName))
                .OrderBy(device => IsPreferredSim800LInterface(device.FriendlyName) ? 0 : 1)
                .ToList();

            foreach (var endpoint in endpoints)
            {
                _logger.LogInformation("Input endpoint candidate: {Name}", endpoint.FriendlyName);
            }

            return endpoints;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error scanning input endpoints");
            return new List<MMDevice>();
        }
    }

    /// <summary>
    /// Case-insensitive substring match on names of software mixers and loopback captures, so they
    /// never show up as microphone choices.
    /// </summary>
    private static bool IsVirtualAudioEndpoint(string friendlyName)
    {
        var normalized = friendlyName.ToLowerInvariant();
        return normalized.Contains("voicemeeter") ||
               normalized.Contains("virtual") ||
               normalized.Contains("stereo mix") ||
               normalized.Contains("loopback") ||
               normalized.Contains("what u hear");
    }
}
