using Airlock.AudioEncode;

namespace Airlock.Control;

/// <summary>
/// Body of PUT /api/audio-encoders/{id}. A null Name, DataGpio or DataInputs
/// leaves that part of the encoder as it is.
/// </summary>
public record UpdateAudioEncoderRequest(string? Name, AudioEncoderConfig? Config,
    List<DataGpioMappingDoc>? DataGpio = null, List<DataChannelInputDoc>? DataInputs = null);
