using System;
using System.Collections.Generic;

namespace Airlock.Control;

/// <summary>
/// A data receiver fed by a decoder instead of a socket (kind <c>rtpDecoder</c>: an audio
/// decoder's RTP data events; <c>videoDecoder</c>: a video decoder's). Each data event is one
/// message; there are no clients and nothing to send to.
/// </summary>
public sealed class DecoderDataReceiver : DataReceiverBase
{
    public DecoderDataReceiver(DataReceiverDoc doc) : base(doc) { }

    public override int BoundPort => 0;

    public override IReadOnlyList<DataReceiverClient> Clients => Array.Empty<DataReceiverClient>();

    public override void Start() => SetState("Linked");

    /// <summary>Delivers one data event of this receiver's decoder.</summary>
    public void Inject(string source, byte[] payload, int count) => Deliver(source, payload, count, null);

    public override bool TrySend(string text) => false;

    protected override void CloseCore() => SetState("Disconnected");
}
