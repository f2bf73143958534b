using System;
using System.Collections.Generic;
using System.Linq;

namespace Airlock.Control
{
    /// <summary>
    /// Pure (dependency-free) parser/formatter for the Airlock TCP control protocol.
    /// </summary>
    public static class TcpProtocol
    {
        public enum Verb { Build, Rollout, Dump, Trigger, State, Subscribe, Ping, Invalid, DumpAll, Exit, Cough, Censor, SlateOn, SlateOff, Enable, Disable }

        /// <summary>
        /// A pipeline sub-entity or an Action Channel, addressable by a <c>SUBSCRIBE</c> filter or an
        /// <c>ENABLE</c>/<c>DISABLE</c> state-bit command. <c>CH</c> is an Action Channel; the other four are
        /// the per-channel pipeline sub-entities that own an operator-disable state bit.
        /// </summary>
        public enum SubEntity { All, Channel, VideoEncoder, AudioEncoder, VideoDecoder, AudioDecoder }

        /// <summary>The <c>STATUS</c>/<c>ALARM</c> tag for a sub-entity.</summary>
        public static string Tag(SubEntity e) => e switch
        {
            SubEntity.Channel => "CH",
            SubEntity.VideoEncoder => "VENC",
            SubEntity.AudioEncoder => "AENC",
            SubEntity.VideoDecoder => "VDEC",
            SubEntity.AudioDecoder => "ADEC",
            _ => "?",
        };

        /// <summary>A (entity, id) subscription target.</summary>
        public readonly record struct SubTarget(SubEntity Entity, int Id);

        /// <summary>
        /// A parsed command. Verb is always set. <c>Channel</c> holds the channel (or the sub-entity id) and is 0
        /// for PING, SUBSCRIBE ALL and errors without a channel. <c>Sub</c> is set for SUBSCRIBE/ENABLE/DISABLE and
        /// sub-entity STATE queries (the entity + id). <c>Error</c> is set when the command could not be parsed.
        /// </summary>
        public readonly record struct Command(
            Verb Verb,
            int Channel,
            string? Template,
            IReadOnlyDictionary<string, string>? Overrides,
            string? Error)
        {
            /// <summary>
            /// This is init-only rather than positional, so most verbs can build a Command without
            /// naming it, and it stays null for them.
            /// </summary>
            public SubTarget? Sub { get; init; }
        }

        /// <summary>
        /// Only uppercase tags match, so every caller uppercases the token first.
        /// </summary>
        private static SubEntity? FromTag(string token) => token switch
        {
            "CH" => SubEntity.Channel,
            "VENC" => SubEntity.VideoEncoder,
            "AENC" => SubEntity.AudioEncoder,
            "VDEC" => SubEntity.VideoDecoder,
            "ADEC" => SubEntity.AudioDecoder,
            _ => null,
        };

        /// <summary>Parse <c>SUBSCRIBE ALL | CH &lt;id&gt; | VENC|AENC|VDEC|ADEC &lt;id&gt;</c>.</summary>
        private static Command ParseSubscribe(string[] parts)
        {
            if (parts.Length < 2)
                return new Command(Verb.Subscribe, 0, null, null, "BADARGS SUBSCRIBE requires a channel, a TYPE id, or ALL");

            // The target is matched case-insensitively, but the unknown-target error at the end
            // echoes the token as sent.
            string target = parts[1].ToUpperInvariant();
            if (target == "ALL")
                return new Command(Verb.Subscribe, 0, null, null, null) { Sub = new SubTarget(SubEntity.All, 0) };

            var entity = FromTag(target);
            if (entity is { } se)
            {
                // A missing, non-numeric or non-positive id is rejected. Channel is 0 in that
                // error.
                if (parts.Length < 3 || !int.TryParse(parts[2], out int id) || id < 1)
                    return new Command(Verb.Subscribe, 0, null, null, $"BADARGS SUBSCRIBE {target} requires a positive id");
                return new Command(Verb.Subscribe, id, null, null, null) { Sub = new SubTarget(se, id) };
            }

            // Bare integer is shorthand for the traditional per-channel SUBSCRIBE.
            if (int.TryParse(target, out int ch) && ch >= 1)
                return new Command(Verb.Subscribe, ch, null, null, null) { Sub = new SubTarget(SubEntity.Channel, ch) };

            return new Command(Verb.Subscribe, 0, null, null, $"BADARGS unknown subscribe target {parts[1]}");
        }

        public static Command Parse(string line)
        {
            // Splits on the space character only, so a tab stays inside a token.
            // RemoveEmptyEntries collapses runs of spaces, so "BUILD  3" parses like "BUILD 3".
            var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Each Error string starts with its code word (EMPTY, BADVERB, BADCH, BADARGS),
            // followed by the reason.
            if (parts.Length == 0) return new Command(Verb.Invalid, 0, null, null, "EMPTY empty command");

            Verb verb = parts[0].ToUpperInvariant() switch
            {
                "BUILD" => Verb.Build,
                "ROLLOUT" => Verb.Rollout,
                "DUMP" => Verb.Dump,
                "DUMPALL" => Verb.DumpAll,
                "EXIT" => Verb.Exit,
                "COUGH" => Verb.Cough,
                "CENSOR" => Verb.Censor,
                "SLATEON" => Verb.SlateOn,
                "SLATEOFF" => Verb.SlateOff,
                "TRIGGER" => Verb.Trigger,
                "STATE" => Verb.State,
                "ENABLE" => Verb.Enable,
                "DISABLE" => Verb.Disable,
                "SUBSCRIBE" => Verb.Subscribe,
                "PING" => Verb.Ping,
                _ => Verb.Invalid,
            };
            if (verb == Verb.Invalid) return new Command(Verb.Invalid, 0, null, null, $"BADVERB unknown verb {parts[0]}");

            // Any tokens after PING are ignored.
            if (verb == Verb.Ping) return new Command(verb, 0, null, null, null);
            if (verb == Verb.Subscribe) return ParseSubscribe(parts);

            // ENABLE/DISABLE take a sub-entity tag + id (the operator state-bit toggle).
            if (verb is Verb.Enable or Verb.Disable)
            {
                // CH is excluded because only the four pipeline sub-entities own an
                // operator-disable bit. Any failure returns Verb.Invalid rather than
                // Enable/Disable, so callers cannot tell which of the two was attempted.
                if (parts.Length >= 3 && FromTag(parts[1].ToUpperInvariant()) is { } se && se != SubEntity.Channel
                    && int.TryParse(parts[2], out int eid) && eid >= 1)
                    return new Command(verb, eid, null, null, null) { Sub = new SubTarget(se, eid) };
                return new Command(Verb.Invalid, 0, null, null, "BADARGS ENABLE/DISABLE take VENC|AENC|VDEC|ADEC and a positive id");
            }

            // STATE may take a sub-entity tag + id (recursive query); otherwise it falls through to the
            // bare-channel path below (STATE <ch>).
            if (verb == Verb.State && parts.Length >= 3 && FromTag(parts[1].ToUpperInvariant()) is { } subQ
                && int.TryParse(parts[2], out int sid) && sid >= 1)
                return new Command(verb, sid, null, null, null) { Sub = new SubTarget(subQ, sid) };

            // Any int passes this check, including 0 and negatives. Only SUBSCRIBE, ENABLE,
            // DISABLE and sub-entity STATE enforce an id of 1 or more.
            if (parts.Length < 2 || !int.TryParse(parts[1], out int channel))
                return new Command(Verb.Invalid, 0, null, null, "BADCH missing or non-numeric channel");

            if (verb != Verb.Trigger) return new Command(verb, channel, null, null, null);   // every channel verb except TRIGGER
            if (parts.Length < 3)
                return new Command(Verb.Invalid, channel, null, null, "BADARGS TRIGGER requires template");

            Dictionary<string, string>? overrides = null;
            // Overrides start after the template token. A duplicate key keeps the last value, e.g.
            // "a=1 a=2" gives a=2. Keys compare case-sensitively with the default comparer.
            for (int i = 3; i < parts.Length; i++)
            {
                // An eq value of 0 or less rejects both a token without '=' and one with an empty
                // key ("=x"). An empty value ("k=") is accepted.
                int eq = parts[i].IndexOf('=');
                // The error keeps the parsed channel, so the reply can name it. The first override
                // error stops parsing.
                if (eq <= 0) return new Command(Verb.Invalid, channel, null, null, $"BADARGS malformed override {parts[i]}");
                (overrides ??= new())[parts[i][..eq]] = parts[i][(eq + 1)..];
            }
            return new Command(verb, channel, parts[2], overrides, null);
        }

        /// <summary>
        /// Every reply line ends in CRLF. When data is null, the space before it is omitted too.
        /// </summary>
        public static string Ok(int ch, string? data = null) => data is null ? $"OK {ch}\r\n" : $"OK {ch} {data}\r\n";
        public static string Err(int ch, string code, string reason) => $"ERR {ch} {code} {reason}\r\n";
        /// <summary>An unsolicited per-sub-entity status line pushed to subscribers, e.g. <c>STATUS VENC 1 RUN</c>.</summary>
        public static string Status(SubEntity entity, int id, string state) => $"STATUS {Tag(entity)} {id} {state}\r\n";
        /// <summary>An unsolicited alarm line pushed to subscribers, e.g. <c>ALARM VENC 1 FAULT</c>.</summary>
        public static string Alarm(SubEntity entity, int id, string code) => $"ALARM {Tag(entity)} {id} {code}\r\n";
    }
}
