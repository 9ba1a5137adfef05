/*
 * Produces the text lines the device understands, all beginning with the "APEX:" prefix. These are
 * fixed ping, pong and off lines, one command per display state, and a clamped brightness command.
 * A check restricts hand-typed commands to a small character set, and Wire adds the newline
 * terminator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using APEX.Motorsport.StartLight.SimHub.Core;

namespace APEX.Motorsport.StartLight.SimHub.Serial
{
    public static class ApexProtocol
    {
        public const int BaudRate = 115200;
        public const string Prefix = "APEX:";
        public const string Ping = "APEX:PING";
        public const string Pong = "APEX:PONG";
        public const string Off = "APEX:OFF";

        /// <summary>
        /// Each state maps to one command, and None shares the Off string. A state added to the
        /// enum but not here makes ForState throw.
        /// </summary>
        private static readonly IReadOnlyDictionary<ApexDisplayState, string> Commands = new Dictionary<ApexDisplayState, string>
        {
            [ApexDisplayState.None] = Off,
            [ApexDisplayState.StartArmed] = "APEX:START:0",
            [ApexDisplayState.StartLight1] = "APEX:START:1",
            [ApexDisplayState.StartLight2] = "APEX:START:2",
            [ApexDisplayState.StartLight3] = "APEX:START:3",
            [ApexDisplayState.StartLight4] = "APEX:START:4",
            [ApexDisplayState.StartLight5] = "APEX:START:5",
            [ApexDisplayState.StartGo] = "APEX:START:GO",
            [ApexDisplayState.Green] = "APEX:GREEN",
            [ApexDisplayState.LocalYellow] = "APEX:YELLOW",
            [ApexDisplayState.WavingYellow] = "APEX:WAVING_YELLOW",
            [ApexDisplayState.DoubleYellow] = "APEX:DOUBLE_YELLOW",
            [ApexDisplayState.FullCourseYellow] = "APEX:FCY",
            [ApexDisplayState.SafetyCar] = "APEX:SC",
            [ApexDisplayState.VirtualSafetyCar] = "APEX:VSC",
            [ApexDisplayState.Blue] = "APEX:BLUE",
            [ApexDisplayState.Red] = "APEX:RED",
            [ApexDisplayState.White] = "APEX:WHITE",
            [ApexDisplayState.Checkered] = "APEX:CHECKERED",
            [ApexDisplayState.Black] = "APEX:BLACK",
            [ApexDisplayState.Penalty] = "APEX:PENALTY",
            [ApexDisplayState.Repair] = "APEX:REPAIR",
            [ApexDisplayState.Disqualified] = "APEX:DSQ",
            [ApexDisplayState.Debris] = "APEX:DEBRIS",
            [ApexDisplayState.OneLapToGreen] = "APEX:ONE_LAP_GREEN",
            [ApexDisplayState.PitLane] = "APEX:PIT",
            [ApexDisplayState.PitLimiter] = "APEX:PIT_LIMITER",
            [ApexDisplayState.PitLimiterWarning] = "APEX:PIT_WARNING",
            [ApexDisplayState.SpotterLeft] = "APEX:SPOTTER_LEFT",
            [ApexDisplayState.SpotterRight] = "APEX:SPOTTER_RIGHT",
            [ApexDisplayState.SpotterBoth] = "APEX:SPOTTER_BOTH",
            [ApexDisplayState.Rain] = "APEX:RAIN"
        };

        public static string ForBrightness(int brightness)
        {
            // The value is clamped to 0..255 and printed with the invariant culture, so 300
            // becomes "APEX:BRIGHTNESS:255" and -5 becomes "APEX:BRIGHTNESS:0".
            int clamped = brightness < 0 ? 0 : brightness > 255 ? 255 : brightness;
            return Prefix + "BRIGHTNESS:" + clamped.ToString(CultureInfo.InvariantCulture);
        }

        public static string ForState(ApexDisplayState state)
        {
            string command;
            // Any value without an entry throws instead of producing a command, including an
            // integer cast to the enum outside its members.
            if (!Commands.TryGetValue(state, out command)) throw new ArgumentOutOfRangeException(nameof(state));
            return command;
        }

        // Bounded charset validation for user-typed firmware commands.
        public static bool TryValidateDeveloperCommand(string input, out string command)
        {
            // The trimmed text is written to command even when validation fails. Null input
            // becomes empty and then fails the prefix test.
            command = (input ?? string.Empty).Trim();
            // The prefix test is ordinal, so "apex:" is rejected, and the 80-character limit
            // includes the prefix.
            if (!command.StartsWith(Prefix, StringComparison.Ordinal) || command.Length > 80) return false;
            for (int i = 0; i < command.Length; i++)
            {
                char c = command[i];
                // Only uppercase ASCII letters, digits, colons and underscores pass.
                // "APEX:START:GO" is accepted, while "APEX:start" stops at 's' and "APEX:A B" at
                // the space.
                if ((c < 'A' || c > 'Z') && (c < '0' || c > '9') && c != ':' && c != '_') return false;
            }
            return true;
        }

        public static string Wire(string command) { return command + "\n"; }
    }
}
