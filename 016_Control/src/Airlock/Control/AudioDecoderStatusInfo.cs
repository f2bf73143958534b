/*
 * Gathers an audio decoder's status into one immutable positional record: enable and run state,
 * process id, restart count, watermark flag, alarm flags with UTC start times, last exit and error
 * text, and the decoder's own statistics.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Airlock.Encode;
using Airlock.AudioEncode;
using Airlock.AudioDecode;
using Airlock.Decode;
using Airlock.Aes67;
using Serilog;
using Airlock.Engine;
using System.Security.Cryptography;
using LiteDB;
using Airlock.AudioIo;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Identity;
using Microsoft.IdentityModel.Tokens;
using Microsoft.OpenApi;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Mail;
using System.Security.Claims;
using Airlock.Streaming;
using Microsoft.AspNetCore.StaticFiles;
using Airlock.Lwrp;
using Novell.Directory.Ldap;
using MimeKit.Cryptography;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using TreeksLicensingLibraryCore.Licence;
using TreeksLicensingLibraryCore.Licence.Common;
using TreeksLicensingLibraryCore.Licence.Common.Callbacks;
using MimeKit;
using Process = System.Diagnostics.Process;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using Timer = System.Timers.Timer;
using Airlock.Interop;

namespace Airlock.Control;

/// <summary>
/// As a record it compares by value, component by component, with Stats compared through its own
/// Equals. Pid and each SinceUtc component are nullable, so readers must handle absent values. Each
/// alarm flag sits next to its own since time rather than sharing one.
/// </summary>
public record AudioDecoderStatusInfo(
	bool Enabled,
	bool Running,
	int? Pid,
	int Restarts,
	bool Watermarked,
	string State,
	bool DownAlarm,
	DateTime? DownSinceUtc,
	bool StreamAlarm,
	DateTime? StreamSinceUtc,
	bool PathAlarm,
	DateTime? PathSinceUtc,
	string LastExit,
	string LastError,
	Airlock.AudioDecode.DecoderStatus Stats);
