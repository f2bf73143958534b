using System.Collections.Concurrent;
using Airlock.Engine;
using Serilog;

namespace Airlock.AudioIo;

/// <summary>Wire status of one audio I/O object: live channel count, whether it is
/// actually open and receiving blocks, and the handles mounted on it.</summary>
public readonly record struct AudioIoStatus(
    string ObjectId,
    bool Open,
    bool Receiving,
    string? Error,
    IReadOnlyList<AudioIoClaim> Claims);

/// <summary>
/// Process-global table of open audio I/O objects: at most one capture handle per
/// device, with every patch that uses it holding a channel-offset slice that releases
/// on dispose. This is what lets the web UI's slice view mount several handles on one
/// 16-channel card without each one re-opening it (the second open fails on WASAPI and
/// on JACK alike). Safe for concurrent use; patches open and close on the pool.
/// </summary>
public sealed class AudioIoRegistry : IDisposable
{
	/// <summary>The shared capture hub the registry opens devices through. Exposed so
	/// /audio-ios can publish it.</summary>
	public AudioCaptureHub Hub { get; }

	private readonly ILogger _log;
	private readonly object _lock = new();
	private readonly List<ClaimEntry> _claims = new();

	/// <summary>Hub device key → first-seen-bad timestamp (UTC), for the mount-health
	/// log. Written under <see cref="_lock"/>.</summary>
	private readonly Dictionary<string, DateTime> _errorSince = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// One row per claim, removed by reference in Release. A null Handle marks an output-sink
	/// assignment; AssignSink and Failures tell the two kinds apart by that alone.
	/// </summary>
	private sealed class ClaimEntry
	{
		public required AudioIoClaim Claim;
		public IDisposable? Handle; // null for release-only outputs
	}

	/// <summary>
	/// Handle for a sink assignment, which owns no device. Disposing it only drops the claim row.
	/// </summary>
	private sealed class ClaimToken : IDisposable
	{
		private readonly AudioIoRegistry _reg;
		private readonly ClaimEntry _entry;
		public ClaimToken(AudioIoRegistry reg, ClaimEntry entry) { _reg = reg; _entry = entry; }
		public void Dispose() => _reg.Release(_entry);
	}

	/// <summary>
	/// Forwards everything to the hub slice. Dispose closes the slice first and then drops the
	/// claim row.
	/// </summary>
	private sealed class ClaimedCapture : ICaptureDevice
	{
		private readonly AudioIoRegistry _reg;
		private readonly ClaimEntry _entry;
		private readonly ICaptureDevice _inner;
		public ClaimedCapture(AudioIoRegistry reg, ClaimEntry entry, ICaptureDevice inner)
		{ _reg = reg; _entry = entry; _inner = inner; }

		public int SampleRate => _inner.SampleRate;
		public int Channels => _inner.Channels;
		public int BlockFrames => _inner.BlockFrames;
		public bool Running => _inner.Running;
		public void Start(AudioCaptureCallback onCapture) => _inner.Start(onCapture);
		public void Stop() => _inner.Stop();
		public void Dispose() { _inner.Dispose(); _reg.Release(_entry); }
	}

	public AudioIoRegistry(ILogger log)
	{
		_log = log;
		Hub = new AudioCaptureHub(_log);
	}

	/// <summary>
	/// Open (or reuse) the shared capture device for this object and claim the given
	/// slice of it. The returned handle is a slice of the device and releases the claim
	/// on dispose; the shared device closes when its last claim releases and reopens
	/// lazily on the next claim — the hub owns that lifecycle. "sim" objects get a
	/// hardware-free test tone device with <paramref name="channels"/> channels of their own.
	/// </summary>
	public ICaptureDevice OpenInput(AudioIoDoc doc, int channelOffset, int channels, string owner)
	{
		if (doc.Direction != "input")
			throw new InvalidOperationException($"audio IO '{doc.Name}' is not an input");
		// Offsets are relative to the object, not the device. On a 16-channel object, 4+8 ends at
		// 12 and passes, while 10+8 ends at 18 and is rejected.
		if (channelOffset < 0 || channels < 1 || channelOffset + channels > doc.Channels)
			throw new InvalidOperationException(
				$"slice {channelOffset}+{channels} exceeds '{doc.Name}' ({doc.Channels} ch)");

		ICaptureDevice inner;
		if (doc.Backend == "sim")
		{
			// Hardware-free stand-in: a 440 Hz tone at amplitude 0.3, 20 ms blocks.
			inner = new SimCaptureDevice(doc.SampleRate, channels,
				Math.Max(1, doc.SampleRate / 50), 440f, 0.3f);
		}
		else
		{
			// One joint stream on the device; each claim's buffer covers its
			// patch CHANNELS only, so independent lab copies on one card each
			// get their own callback and buffer pool (no shared mutable buffer,
			// no lock on the audio thread).
			inner = doc.Backend == "aes67"
				? Hub.OpenShared(doc.Backend, doc.Id, doc.SampleRate,
					doc.BaseOffset + channelOffset, channels)
				: Hub.OpenShared(doc.Backend, doc.DeviceName, doc.SampleRate,
					doc.BaseOffset + channelOffset, channels);
		}

		// The claim records the object-relative offset; BaseOffset is applied only when opening
		// the hub slice.
		var entry = new ClaimEntry
		{
			Claim = new AudioIoClaim(doc.Id, owner, channelOffset, channels),
			Handle = inner,
		};
		// The claim is added only after the open succeeds, so a throwing open leaves no stale
		// entry.
		lock (_lock) _claims.Add(entry);
		return new ClaimedCapture(this, entry, inner);
	}

	/// <summary>
	/// Claim an opaque output for exclusive use — a lab's audio-OUT binding. Outputs are
	/// routed through whole, so two patches on one of them would play over each other;
	/// WASAPI then rejects the second open by itself, and this is the same refusal at the
	/// pool, naming the owner. The returned token releases on dispose like any claim.
	/// </summary>
	public IDisposable AssignSink(AudioIoDoc doc, string owner)
	{
		if (doc.Direction != "output")
			throw new InvalidOperationException($"audio IO '{doc.Name}' is not an output");
		lock (_lock)
		{
			// Only sink assignments (null Handle) conflict with each other.
			var held = _claims.FirstOrDefault(c => c.Claim.ObjectId == doc.Id && c.Handle is null);
			if (held is not null)
				throw new InvalidOperationException(
					$"audio IO '{doc.Name}' is already assigned to {held.Claim.Owner}");
			// A sink claim spans the whole object from BaseOffset, whereas input claims record
			// their own slice.
			var entry = new ClaimEntry
			{
				Claim = new AudioIoClaim(doc.Id, owner, doc.BaseOffset, doc.Channels),
				Handle = null,
			};
			_claims.Add(entry);
			_log.Information("Audio IO: sink '{Name}' assigned to {Owner}", doc.Name, owner);
			return new ClaimToken(this, entry);
		}
	}

	/// <summary>True if this audio I/O object is assigned to anything — a patch claim or a
	/// lab binding. The UI hides delete on claimed objects: the refusal is the safety net,
	/// the absent button announces it.</summary>
	public bool IsClaimed(string objectId)
	{
		lock (_lock) return _claims.Any(c => c.Claim.ObjectId == objectId);
	}

	/// <summary>Live status for every audio I/O object: open + actually-receiving + claims.</summary>
	public IReadOnlyList<AudioIoStatus> Status(IEnumerable<AudioIoDoc> docs)
	{
		// The hub snapshot is taken before _lock, so no hub call runs while the registry lock is
		// held.
		var devices = Hub.Snapshot().ToDictionary(d => d.Key, StringComparer.OrdinalIgnoreCase);
		lock (_lock)
		{
			return docs.Select(doc =>
			{
				var claims = _claims.Where(c => c.Claim.ObjectId == doc.Id)
					.Select(c => c.Claim).ToList();
				// A device missing from the snapshot leaves d at its default: Key is null, so
				// open, Receiving and Error all come out false or null.
				devices.TryGetValue(HubKey(doc), out var d);
				bool open = d.Key is not null && d.Error is null;
				return new AudioIoStatus(doc.Id, open, d.Receiving, d.Error, claims);
			}).ToList();
		}
	}

	/// <summary>Objects whose backing pool is down right now (device absent/held), with
	/// when this registry first saw each one bad. The patches holding claims mount dead —
	/// this is the listable surface, and the supervisor's recovery retry keys off it.</summary>
	public IReadOnlyList<(string Name, string? Error, DateTime Since)> Failures(IEnumerable<AudioIoDoc> docs)
	{
		var devices = Hub.Snapshot().ToDictionary(d => d.Key, StringComparer.OrdinalIgnoreCase);
		var bad = new List<(string Name, string? Error, DateTime Since)>();
		lock (_lock)
		{
			foreach (var doc in docs)
			{
				// Only what someone is counting on: an idle card absent at boot is
				// normal, not a failure to report.
				if (!_claims.Any(c => c.Claim.ObjectId == doc.Id && c.Handle is not null)) continue;
				var key = HubKey(doc);
				// A device that is healthy or absent from the snapshot clears its timestamp, so a
				// later failure starts a fresh Since.
				if (!devices.TryGetValue(key, out var d) || d.Error is null)
				{
					_errorSince.Remove(key);
					continue;
				}
				// Only the first bad sighting is stamped; later calls keep the earliest time.
				if (!_errorSince.TryGetValue(key, out var since))
					_errorSince[key] = since = DateTime.UtcNow;
				bad.Add((doc.Name, d.Error, since));
			}
		}
		return bad;
	}

	/// <summary>A <see cref="AudioCaptureHub.DeviceState"/> key for an audio I/O object
	/// (shared-mode generic devices share one pool per name).</summary>
	private static string HubKey(AudioIoDoc doc)
	{
		// One pool per config: it carries the AES67 config's channel NAMES and labels
		// every telemetry stream's objectId.
		return doc.Backend == "aes67" ? doc.Backend + "|" + doc.Id
		                              : doc.Backend + "|" + doc.DeviceName;
	}

	/// <summary>
	/// A second Dispose of the same claim finds nothing to remove and does nothing.
	/// </summary>
	private void Release(ClaimEntry entry)
	{
		lock (_lock) _claims.Remove(entry);
	}

	/// <summary>
	/// Only the hub is disposed; the claim rows stay as they are.
	/// </summary>
	public void Dispose() => Hub.Dispose();
}
