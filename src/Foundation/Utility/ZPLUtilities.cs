/*
 * Rescales a ZPL label by multiplying the dot-valued parameters of known commands by a factor,
 * leaving other commands and field data untouched. The text is split on '^', and each command's
 * two-letter code, or just A for font commands, is looked up in DotParameters. The listed
 * comma-separated positions are rewritten with rounded scaled integers, and the pieces are joined
 * back with '^'.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DorvoZo.Foundation.Utility
{
    public static class ZPLUtilities
    {
        /// <summary>
        /// Parameters in dots (by position) of the positioning, label size, font, graphic and barcode commands
        /// </summary>
        private static readonly Dictionary<string, int[]> DotParameters = new Dictionary<string, int[]>
        {
            { "FO", new[] { 0, 1 } }, { "FT", new[] { 0, 1 } }, { "LH", new[] { 0, 1 } }, { "LT", new[] { 0 } }, { "LS", new[] { 0 } },
            { "PW", new[] { 0 } }, { "LL", new[] { 0 } },
            { "A", new[] { 1, 2 } }, { "CF", new[] { 1, 2 } }, { "FB", new[] { 0 } },
            { "GB", new[] { 0, 1, 2 } }, { "GC", new[] { 0, 1 } }, { "GD", new[] { 0, 1, 2 } }, { "GE", new[] { 0, 1, 2 } },
            { "BY", new[] { 0, 2 } }, { "BC", new[] { 1 } }, { "B3", new[] { 2 } }, { "BE", new[] { 1 } }, { "BU", new[] { 1 } }
        };

        /// <summary>
        /// Scales a label made for 203 dpi by the given factor; field data stays as it is
        /// </summary>
        public static string ScaleZPL(string zpl, float factor)
        {
            var parts = zpl.Split('^');
            // Index 0 is the text before the first caret and is never a command. Parts that are
            // not rewritten keep their exact text through the split and rejoin.
            for (int i = 1; i < parts.Length; i++)
            {
                // A font command is ^A followed by a font letter, so only A is the code and the
                // letter stays in parameter 0. For example, ^A0N,30,30 at factor 1.5 becomes
                // ^A0N,45,45.
                string command = parts[i].StartsWith("A") ? "A" : parts[i].Length >= 2 ? parts[i].Substring(0, 2) : "";
                if (!DotParameters.TryGetValue(command, out int[] positions))
                    continue;

                var parameters = parts[i].Substring(command.Length).Split(',');
                foreach (int position in positions)
                {
                    if (position < parameters.Length && int.TryParse(parameters[position], NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                    {
                        string scaled = ((int)Math.Round(value * factor)).ToString(CultureInfo.InvariantCulture);
                        // Replacing only the trimmed text keeps any surrounding spaces; a missing
                        // or non-numeric parameter is left as it was. For example, ^FO50,100 at
                        // 1.5 becomes ^FO75,150. Math.Round rounds halves to even, so 5 at factor
                        // 0.5 gives 2.
                        parameters[position] = parameters[position].Replace(parameters[position].Trim(), scaled);
                    }
                }
                parts[i] = command + string.Join(",", parameters);
            }
            return string.Join("^", parts);
        }
    }
}
