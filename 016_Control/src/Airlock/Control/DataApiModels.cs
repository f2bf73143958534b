/*
 * Immutable records for data sends and routes: a route request can nest a list of send requests,
 * and a status record repeats a send's settings alongside its Id, receiver name and State.
 */
using System.Collections.Generic;

namespace Airlock.Control;

/// <summary>
/// Only Kind is required; newline appending and Enabled default to true.
/// </summary>
public record DataSendRequest(
    string Kind,
    string Host = "",
    int Port = 0,
    string ReceiverId = "",
    string? InitMessage = null,
    bool AppendNewline = true,
    bool Enabled = true,
    int EncoderId = 0,
    int StreamId = 0);
public record DataRouteRequest(
    string ReceiverId,
    int? ChannelId,
    int PostOffsetMs = 0,
    bool Enabled = true,
    List<DataSendRequest>? Sends = null);
public record DataSendStatus(
    string Id,
    string Kind,
    string Host,
    int Port,
    string ReceiverId,
    string ReceiverName,
    string? InitMessage,
    bool AppendNewline,
    bool Enabled,
    string State,
    int EncoderId = 0,
    int StreamId = 0
);
