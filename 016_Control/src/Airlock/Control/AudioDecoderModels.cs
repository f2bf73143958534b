/*
 * Declares records for audio decoders: a create request holding only a name, an update request
 * holding a name, a config and optional data lists, and a flat status row.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;
using Airlock.AudioDecode;
using Airlock.Decode;
using Serilog;

namespace Airlock.Control;

public record CreateAudioDecoderRequest(string Name);
/// <summary>
/// DataGpo and DataOutputs default to null, so an update can be built from just a name and a
/// config.
/// </summary>
public record UpdateAudioDecoderRequest(string Name, AudioDecoderConfig Config, List<DataGpoMappingDoc>? DataGpo = null, List<DataChannelOutputDoc>? DataOutputs = null);

/// <summary>
/// Every field is a string, int or bool, so the row holds no nested config objects.
/// </summary>
public record AudioDecoderRow(
    int Id,
    string Name,
    bool Enabled,
    bool LicenseAssigned,
    bool Seated,
    string Codec,
    int ListenPort,
    bool SecondaryEnabled,
    string Fec,
    string DeviceBackend,
    string DeviceName,
    bool Running,
    bool Watermarked,
    string State
);
