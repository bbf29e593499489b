/*
 * Converts each device's settings record to and from a JSON object, with times held as
 * milliseconds in JSON and as timing units in the records. Every Read method overlays the keys
 * found in json onto a defaults record, key by key, through the small
 * TryNumber/Int/Ms/Text/Bool/Child helpers, which fall back on missing keys, wrong value kinds or
 * non-object input. Arrays such as coins, notes and switches replace the whole default list rather
 * than merging with it entry by entry. Each Write method emits the keys its matching Read
 * understands. Time values convert through a DeviceTiming supplied by the caller, or one built
 * from a clock rate for meters, so writing and reading must use the same timing for values to
 * round-trip.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Core.Devices.AlphaDisplays;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Core.Devices.Lamps;
using Sellaren.Core.Devices.Meters;
using Sellaren.Core.Devices.NoteValidators;
using Sellaren.Core.Devices.Reels;
using Sellaren.Core.Devices.SegmentDisplays;
using Sellaren.Core.Devices.Switches;

namespace Sellaren.Layout.Devices
{
    /// <summary>Readers and writers for every device's JSON settings shape.</summary>
    public static class DeviceSettingsJson
    {
        /// <summary>The empty object shape (every device's <c>"{}"</c> default).</summary>
        public static JsonElement Empty => JsonSerializer.SerializeToElement(new JsonObject());

        // ----- tiny readers / writers ------------------------------------------

        private static bool TryNumber(JsonElement json, string name, out double value)
        {
            // The out parameter must be assigned on every path, so a failed lookup leaves 0 here;
            // callers test the return value and never use this 0 as data.
            value = 0;
            // Returns false for a non-object element (a JSON array, null or an undefined default
            // JsonElement), a missing key, or a value that is not a JSON number, so numeric
            // strings such as "12" fall back.
            return json.ValueKind == JsonValueKind.Object
                && json.TryGetProperty(name, out var prop)
                && prop.ValueKind == JsonValueKind.Number
                && prop.TryGetDouble(out value);
        }

        /// <summary>
        /// Math.Round uses round-half-to-even, so 2.5 reads as 2 and 3.5 as 4; the checked cast
        /// makes a number outside the int range throw OverflowException rather than wrap.
        /// </summary>
        private static int Int(JsonElement json, string name, int fallback) =>
            TryNumber(json, name, out var value) ? checked((int)Math.Round(value)) : fallback;

        /// <summary>
        /// The JSON value is milliseconds and timing.Units turns it into the record's units; when
        /// the key is absent, the fallback is already in units and is returned unconverted.
        /// </summary>
        private static long Ms(JsonElement json, string name, long fallbackUnits, DeviceTiming timing) =>
            TryNumber(json, name, out var value) ? timing.Units(value) : fallbackUnits;

        /// <summary>
        /// Yields null for a missing key or any non-string value, which lets callers choose their
        /// own fallback with ?? or by passing the result to ParseEnum or ReadBooking.
        /// </summary>
        private static string? Text(JsonElement json, string name) =>
            json.ValueKind == JsonValueKind.Object
            && json.TryGetProperty(name, out var prop)
            && prop.ValueKind == JsonValueKind.String
                ? prop.GetString()
                : null;

        /// <summary>
        /// Only the JSON literals true and false count; a string "true" or a number 1 returns the
        /// fallback.
        /// </summary>
        private static bool Bool(JsonElement json, string name, bool fallback) =>
            json.ValueKind == JsonValueKind.Object
            && json.TryGetProperty(name, out var prop)
            && prop.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? prop.GetBoolean()
                : fallback;

        /// <summary>
        /// Returns the property whatever its kind, including JSON null, so callers test ValueKind
        /// themselves; ReadHopper relies on this to tell an explicit null apart from an absent key.
        /// </summary>
        private static JsonElement? Child(JsonElement json, string name) =>
            json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var prop) ? prop : null;

        /// <summary>
        /// Inverse of Ms: converts units back to milliseconds for writing.
        /// </summary>
        private static JsonNode MsNode(long units, DeviceTiming timing)
        {
            // Carry whole milliseconds as integers so a write/read round trip
            // stays exact; genuinely fractional values stay fractional.
            var ms = Math.Round(timing.Milliseconds(units), 6);
            // Rounding to six decimals absorbs conversion noise first, so 12.0000000004 becomes 12
            // and is written as the integer 12, while 2.5 stays 2.5; the magnitude check keeps the
            // long cast in range.
            return ms == Math.Floor(ms) && Math.Abs(ms) < long.MaxValue
                ? JsonValue.Create((long)ms)!
                : JsonValue.Create(ms)!;
        }

        /// <summary>
        /// Parsing ignores case, so names written by EnumName, or in any other casing, read back;
        /// null or an unknown name gives the fallback.
        /// </summary>
        private static TEnum ParseEnum<TEnum>(string? text, TEnum fallback) where TEnum : struct, Enum =>
            text is not null && Enum.TryParse<TEnum>(text, true, out var parsed) ? parsed : fallback;

        private static string EnumName<TEnum>(TEnum value) where TEnum : struct, Enum
        {
            var name = value.ToString();
            // Lower-cases only the first character, so a member named AbcDef is written as abcDef;
            // ParseEnum's case-insensitive parse reads it back.
            return char.ToLower(name[0], CultureInfo.InvariantCulture) + name[1..];
        }

        /// <summary>
        /// Every Write method builds a mutable JsonObject and freezes it into an immutable
        /// JsonElement here.
        /// </summary>
        private static JsonElement ToElement(JsonObject node) => JsonSerializer.SerializeToElement(node);

        // ----- coin mech --------------------------------------------------------

        /// <summary>Changed keys overlay onto <paramref name="defaults"/>; the <c>"coins"</c> array replaces the channel list.</summary>
        public static CoinMechSettings ReadCoinMech(JsonElement json, CoinMechSettings defaults, DeviceTiming timing)
        {
            // Only the record is null-checked; the json argument may be any element kind and
            // simply yields defaults when it is not an object.
            ArgumentNullException.ThrowIfNull(defaults);
            var channels = defaults.Channels;
            // An absent or non-array "coins" keeps the default channel list; an empty array gives
            // an empty list.
            if (Child(json, "coins") is { ValueKind: JsonValueKind.Array } coins)
            {
                var list = new List<CoinChannel>();
                foreach (var entry in coins.EnumerateArray())
                {
                    // An entry without "pence" gets 0, and an entry without "code" uses its pence
                    // as the code, so {"pence":20} becomes code 20, pence 20.
                    var presence = Int(entry, "pence", 0);
                    var code = Int(entry, "code", presence);
                    // A changed channel-list value keeps the default fit's
                    // line for that code.
                    var existing = defaults.Channels.FirstOrDefault(c => c.Code == code);
                    // Lines are never written to JSON, so a channel gets one only by matching a
                    // default channel's code (the first match if codes repeat); an unmatched code
                    // gets PortBit(-1, 0) and a token flag of false unless the entry says
                    // otherwise.
                    list.Add(new CoinChannel(
                        code,
                        presence,
                        existing?.Line ?? new PortBit(-1, 0),
                        Bool(entry, "token", existing?.Token ?? false)));
                }

                channels = list;
            }

            // Each time key converts milliseconds through the same timing, so ReadCoinMech and
            // WriteCoinMech must be given matching timings.
            return new CoinMechSettings(
                Ms(json, "validationMs", defaults.ValidationUnits, timing),
                Ms(json, "presenceMs", defaults.PresenceUnits, timing),
                Ms(json, "gapMs", defaults.GapUnits, timing),
                Ms(json, "enteringMs", defaults.EnteringUnits, timing),
                Ms(json, "denominationLeadMs", defaults.DenominationLeadUnits, timing),
                Int(json, "pulseTrainPence", defaults.PulseTrainPence),
                timing.QuantumCycles, // timing always wins for the quantum.
                channels);
        }

        /// <summary>Write JSON for a coin-mech settings record (ms keys, the full coin list).</summary>
        public static JsonElement WriteCoinMech(CoinMechSettings settings, DeviceTiming timing)
        {
            ArgumentNullException.ThrowIfNull(settings);
            var coins = new JsonArray();
            foreach (var channel in settings.Channels)
            {
                // Code and pence are both written, so the read-side fallback of code to pence
                // never applies to written data.
                var entry = new JsonObject { ["code"] = channel.Code, ["pence"] = channel.Pence };
                // "token" is always written, so a false value is not replaced on read by the
                // matching default channel's token.
                entry["token"] = channel.Token;

                coins.Add(entry);
            }

            return ToElement(new JsonObject
            {
                ["validationMs"] = MsNode(settings.ValidationUnits, timing),
                ["presenceMs"] = MsNode(settings.PresenceUnits, timing),
                ["gapMs"] = MsNode(settings.GapUnits, timing),
                ["enteringMs"] = MsNode(settings.EnteringUnits, timing),
                ["denominationLeadMs"] = MsNode(settings.DenominationLeadUnits, timing),
                ["pulseTrainPence"] = settings.PulseTrainPence,
                ["coins"] = coins,
            });
        }

        // ----- note validator ---------------------------------------------------

        /// <summary>Changed keys overlay onto <paramref name="defaults"/>; the <c>"notes"</c> array replaces the denominations.</summary>
        public static NoteValidatorSettings ReadNoteValidator(JsonElement json, NoteValidatorSettings defaults)
        {
            ArgumentNullException.ThrowIfNull(defaults);
            var channels = defaults.Channels;
            // As with coins, a present "notes" array replaces the channels wholesale; no default
            // channel data carries over.
            if (Child(json, "notes") is { ValueKind: JsonValueKind.Array } notes)
            {
                channels = notes.EnumerateArray()
                    .Select(n => new NoteChannel(Int(n, "code", Int(n, "pence", 0)), Int(n, "pence", 0)))
                    .ToArray();
            }

            // "stackerCapacity" overlays independently of "notes", so either can be changed alone.
            return new NoteValidatorSettings(channels, Int(json, "stackerCapacity", defaults.StackerCapacity));
        }

        /// <summary>Write JSON for a note-validator settings record.</summary>
        public static JsonElement WriteNoteValidator(NoteValidatorSettings settings)
        {
            ArgumentNullException.ThrowIfNull(settings);
            var notes = new JsonArray();
            foreach (var channel in settings.Channels)
            {
                notes.Add(new JsonObject { ["code"] = channel.Code, ["pence"] = channel.Pence });
            }

            return ToElement(new JsonObject
            {
                ["notes"] = notes,
                ["stackerCapacity"] = settings.StackerCapacity,
            });
        }

        // ----- hopper -----------------------------------------------------------

        /// <summary>
        /// Changed keys overlay onto <paramref name="defaults"/>; the
        /// <c>"stumble"</c> object replaces the stumble settings only when
        /// present, otherwise the defaults are kept.
        /// </summary>
        public static HopperSettings ReadHopper(JsonElement json, HopperSettings defaults, DeviceTiming timing)
        {
            ArgumentNullException.ThrowIfNull(defaults);
            var stumble = defaults.Stumble;
            // Three cases: an absent key keeps the default stumble, an object builds a new one,
            // and any other kind (JSON null included) turns the stumble off.
            if (Child(json, "stumble") is { } s)
            {
                // Inside the object each field overlays the default stumble's value, or 0, 1 and 1
                // when the defaults have no stumble, so {"runMax":3} changes only the maximum run.
                stumble = s.ValueKind == JsonValueKind.Object
                    ? new StumbleSettings(
                        TryNumber(s, "startProbability", out var probability) ? probability : stumble?.StartProbability ?? 0,
                        Int(s, "runMin", stumble?.RunMin ?? 1),
                        Int(s, "runMax", stumble?.RunMax ?? 1))
                    : null; // null (or any non-object) switches the stumble off
            }

            // "booking" is matched by exact, case-sensitive name in ReadBooking, unlike the enum
            // fields read through ParseEnum.
            return new HopperSettings(
                Int(json, "pencePerCoin", defaults.PencePerCoin),
                Int(json, "capacity", defaults.Capacity),
                Int(json, "float", defaults.Float),
                Ms(json, "firstCoinMs", defaults.FirstCoinUnits, timing),
                Ms(json, "periodMs", defaults.PeriodUnits, timing),
                Ms(json, "beamMs", defaults.BeamUnits, timing),
                timing.QuantumCycles, // timing always wins for the quantum
                ReadBooking(Text(json, "booking"), defaults.Booking),
                stumble);
        }

        /// <summary>Write JSON for a hopper settings record (ms keys).</summary>
        public static JsonElement WriteHopper(HopperSettings settings, DeviceTiming timing)
        {
            ArgumentNullException.ThrowIfNull(settings);
            // A null Stumble is written as an explicit JSON null rather than left out, so reading
            // it back turns the stumble off instead of restoring the default.
            var json = new JsonObject
            {
                ["pencePerCoin"] = settings.PencePerCoin,
                ["capacity"] = settings.Capacity,
                ["float"] = settings.Float,
                ["firstCoinMs"] = MsNode(settings.FirstCoinUnits, timing),
                ["periodMs"] = MsNode(settings.PeriodUnits, timing),
                ["beamMs"] = MsNode(settings.BeamUnits, timing),
                ["booking"] = BookingName(settings.Booking),
                ["stumble"] = settings.Stumble is { } st
                    ? new JsonObject
                    {
                        ["startProbability"] = st.StartProbability,
                        ["runMin"] = st.RunMin,
                        ["runMax"] = st.RunMax,
                    }
                    : (JsonNode?)null,
            };
            return ToElement(json);
        }

        /// <summary>
        /// Unrecognised or missing names give the fallback rather than an error.
        /// </summary>
        private static HopperBooking ReadBooking(string? text, HopperBooking fallback) => text switch
        {
            "beamExit" => HopperBooking.BeamExit,
            "beamEntry" => HopperBooking.BeamEntry,
            "beamExitPlusInFlight" => HopperBooking.BeamExitPlusInFlight,
            "motorStart" => HopperBooking.MotorStart,
            _ => fallback,
        };

        /// <summary>
        /// Any value not listed, including BeamExitPlusInFlight itself, is written as
        /// "beamExitPlusInFlight", which ReadBooking maps back to BeamExitPlusInFlight.
        /// </summary>
        private static string BookingName(HopperBooking booking) => booking switch
        {
            HopperBooking.BeamExit => "beamExit",
            HopperBooking.BeamEntry => "beamEntry",
            HopperBooking.MotorStart => "motorStart",
            _ => "beamExitPlusInFlight",
        };

        // ----- lamps ------------------------------------------------------------

        /// <summary>Changed keys overlay onto <paramref name="defaults"/>.</summary>
        public static LampBankSettings ReadLampBank(JsonElement json, LampBankSettings defaults) =>
            new(Int(json, "count", defaults.Count),
                ParseEnum(Text(json, "integration"), defaults.Integration));

        /// <summary>Write JSON for a lamp-bank settings record.</summary>
        public static JsonElement WriteLampBank(LampBankSettings settings) => ToElement(new JsonObject
        {
            ["count"] = settings.Count,
            ["integration"] = EnumName(settings.Integration),
        });

        // ----- segment displays ---------------------------------------------------

        /// <summary>Changed keys overlay onto <paramref name="defaults"/>.</summary>
        public static SegmentDisplaySettings ReadSegmentDisplay(JsonElement json, SegmentDisplaySettings defaults) =>
            new(Int(json, "digits", defaults.Digits));

        /// <summary>Write JSON for a segment-display settings record.</summary>
        public static JsonElement WriteSegmentDisplay(SegmentDisplaySettings settings) =>
            ToElement(new JsonObject { ["digits"] = settings.Digits });

        // ----- alpha displays -----------------------------------------------------

        /// <summary>Changed keys overlay onto <paramref name="defaults"/>.</summary>
        public static AlphaDisplaySettings ReadAlphaDisplay(JsonElement json, AlphaDisplaySettings defaults) =>
            new(Int(json, "cells", defaults.Cells));

        /// <summary>Write JSON for an alpha-display settings record.</summary>
        public static JsonElement WriteAlphaDisplay(AlphaDisplaySettings settings) =>
            ToElement(new JsonObject { ["cells"] = settings.Cells });

        // ----- meters -------------------------------------------------------------

        /// <summary>Changed keys overlay onto <paramref name="defaults"/>; <c>minimumPulseMs</c> converts at the injected clock rate.</summary>
        public static MeterBankSettings ReadMeterBank(JsonElement json, MeterBankSettings defaults, long clockHz) =>
            new(Int(json, "count", defaults.Count),
                Ms(json, "minimumPulseMs", defaults.MinimumPulseCycles, new DeviceTiming(clockHz, 1)));

        /// <summary>Write JSON for a meter-bank settings record.</summary>
        public static JsonElement WriteMeterBank(MeterBankSettings settings, long clockHz) =>
            ToElement(new JsonObject
            {
                ["count"] = settings.Count,
                ["minimumPulseMs"] = MsNode(settings.MinimumPulseCycles, new DeviceTiming(clockHz, 1)),
            });

        // ----- switch panel -------------------------------------------------------

        /// <summary>
        /// Changed keys overlay onto <paramref name="defaults"/>; the
        /// <c>"switches"</c> array replaces the switch list.
        /// </summary>
        public static SwitchPanelSettings ReadSwitchPanel(JsonElement json, SwitchPanelSettings defaults)
        {
            // Unlike the other readers, the defaults record is returned as is when no "switches"
            // array is present.
            if (Child(json, "switches") is not { ValueKind: JsonValueKind.Array } switches)
            {
                return defaults;
            }

            // Entries take fixed fallbacks rather than default-record values: empty name,
            // SwitchKind.Normal, column 0, bit 0, idleHigh false.
            return new SwitchPanelSettings(switches.EnumerateArray()
                .Select(s => new SwitchDefinition(
                    Text(s, "name") ?? string.Empty,
                    ParseEnum(Text(s, "kind"), SwitchKind.Normal),
                    Int(s, "column", 0),
                    Int(s, "bit", 0),
                    Bool(s, "idleHigh", false)))
                .ToArray());
        }

        /// <summary>Write JSON for a switch-panel settings record.</summary>
        public static JsonElement WriteSwitchPanel(SwitchPanelSettings settings)
        {
            var switches = new JsonArray();
            foreach (var definition in settings.Switches)
            {
                var entry = new JsonObject
                {
                    ["name"] = definition.Name,
                    ["kind"] = EnumName(definition.Kind),
                    ["column"] = definition.Column,
                    ["bit"] = definition.Bit,
                };
                // idleHigh is written only when true; leaving it out reads back as false, so the
                // round trip holds.
                if (definition.IdleHigh)
                {
                    entry["idleHigh"] = true;
                }

                switches.Add(entry);
            }

            return ToElement(new JsonObject { ["switches"] = switches });
        }

        // ----- switch bank --------------------------------------------------------

        /// <summary>Changed keys overlay onto <paramref name="defaults"/>; the <c>"switches"</c> array replaces the registry (names/defaults/labels).</summary>
        public static SwitchBankSettings ReadSwitchBank(JsonElement json, SwitchBankSettings defaults)
        {
            // Without a "switches" array the registry is kept unchanged.
            if (Child(json, "switches") is not { ValueKind: JsonValueKind.Array } switches)
            {
                return defaults;
            }

            var list = new List<BankSwitch>();
            // Each entry defaults to an empty name, off, and no label; a label that is missing or
            // not a string reads as null.
            list.AddRange(switches.EnumerateArray()
                .Select(s => new BankSwitch(
                    Text(s, "name") ?? string.Empty,
                    Bool(s, "on", false),
                    Text(s, "label"))));
            return new SwitchBankSettings(list.ToArray());
        }

        /// <summary>Write JSON for a switch-bank settings record (the live registry).</summary>
        public static JsonElement WriteSwitchBank(SwitchBankSettings settings)
        {
            var switches = new JsonArray();
            foreach (var definition in settings.Switches)
            {
                var entry = new JsonObject { ["name"] = definition.Name, ["on"] = definition.On };
                // Leaving out a null label matches the read side, where an absent label becomes
                // null.
                if (definition.Label is not null)
                {
                    entry["label"] = definition.Label;
                }

                switches.Add(entry);
            }

            return ToElement(new JsonObject { ["switches"] = switches });
        }

        // ----- reels ----------------------------------------------------------

        /// <summary>Changed keys overlay onto <paramref name="defaults"/>; <c>driveOrder</c>/<c>opposed</c> re-derive the phase table.</summary>
        public static ReelSettings ReadReel(JsonElement json, ReelSettings defaults)
        {
            ArgumentNullException.ThrowIfNull(defaults);
            var phases = defaults.Phases;
            // Only a "driveOrder" array rebuilds the phase table; "opposed" alone, without
            // driveOrder, is ignored.
            if (Child(json, "driveOrder") is { ValueKind: JsonValueKind.Array } driveOrder)
            {
                var order = driveOrder.EnumerateArray().Select(p => (byte)p.GetInt32()).ToArray();
                // The opposed pair is used only when the array has exactly two entries; any other
                // length falls back to a plain sequence table.
                phases = Child(json, "opposed") is { ValueKind: JsonValueKind.Array } opposed && opposed.GetArrayLength() == 2
                    ? ReelPhaseTable.HalfStepWithOpposed(order, (byte)opposed[0].GetInt32(), (byte)opposed[1].GetInt32())
                    : ReelPhaseTable.FromSequence(order);
            }

            var index = defaults.Index;
            // Each index field overlays the default window separately, so {"index":{"length":4}}
            // keeps the default start and pattern.
            if (Child(json, "index") is { ValueKind: JsonValueKind.Object } indexEntry)
            {
                index = new ReelIndexWindow(
                    Int(indexEntry, "start", index.Start),
                    Int(indexEntry, "length", index.Length),
                    (byte)Int(indexEntry, "pattern", index.Pattern));
            }

            var initialPhase = defaults.InitialPhase;
            // A present number sets the initial phase, a present non-number (such as null) clears
            // it, and an absent key keeps the default.
            if (Child(json, "initialPhase") is { } ip)
            {
                initialPhase = ip.ValueKind == JsonValueKind.Number ? ip.GetInt32() : null;
            }

            return new ReelSettings(
                Int(json, "positions", defaults.PositionsPerRevolution),
                phases,
                ParseEnum(Text(json, "decode"), defaults.Decode),
                index,
                initialPhase,
                Int(json, "initialPosition", defaults.InitialPosition),
                ParseEnum(Text(json, "jumps"), defaults.Jumps),
                0);
        }

        /// <summary>Write JSON for a reel settings record.</summary>
        public static JsonElement WriteReel(ReelSettings settings)
        {
            ArgumentNullException.ThrowIfNull(settings);
            var driveOrder = new JsonArray();
            // Only the drive order is written; ReadReel rebuilds the phase table from it plus any
            // opposed pair.
            foreach (var phase in settings.Phases.DriveOrder)
            {
                driveOrder.Add(phase);
            }

            var reel = new JsonObject
            {
                ["positions"] = settings.PositionsPerRevolution,
                ["driveOrder"] = driveOrder,
                ["decode"] = EnumName(settings.Decode),
                ["jumps"] = EnumName(settings.Jumps),
                ["index"] = new JsonObject
                {
                    ["start"] = settings.Index.Start,
                    ["length"] = settings.Index.Length,
                    ["pattern"] = settings.Index.Pattern,
                },
                ["initialPhase"] = settings.InitialPhase,
                ["initialPosition"] = settings.InitialPosition,
            };
            // Written only for exactly two patterns, matching the length ReadReel requires before
            // it uses HalfStepWithOpposed.
            if (settings.Phases.OpposedPatterns.Count == 2)
            {
                reel["opposed"] = new JsonArray(
                    settings.Phases.OpposedPatterns[0],
                    settings.Phases.OpposedPatterns[1]);
            }

            return ToElement(reel);
        }
    }
}
