using GalriRo.Helpers;
using GalriRo.Models;
using RouteSystemManager.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace RouteSystemManager.Services
{
    /// <summary>
    /// Program codes are line * 1000 + direction + an odd step. For example, line value 4 and
    /// direction value 0 give 4001, 4003, 4005.
    /// </summary>
    public static class ProgramMetadataService
    {
        // Renumbers existing programs in list so that the edited program fits and doesn't overwrite others
        public static void UpdateProgramCodes (List<ProgramData> programs, ProgramData edited)
        {
            if (programs == null || edited == null)
                return;

            // 1) Store the original program code
            int originalCode = edited.ProgramCode;

            // 2) Temporarily set the edited program's code to something unused
            //    so it doesn't count in collision checks
            edited.ProgramCode = int.MinValue;

            // 3) Run the collision-shift logic
            ShiftUp(programs, originalCode);

            // 4) Restore the original code
            edited.ProgramCode = originalCode;
        }

        /// <summary>
        /// Moves the program at code up by 2, but first pushes whatever sits at code + 2 further
        /// up. It assigns only after the recursive call, so the moved program isn't found again.
        /// Matching is on ProgramCode alone, across consists.
        /// </summary>
        private static void ShiftUp (List<ProgramData> programs, int code)
        {
            var collision = programs.FirstOrDefault(x => x.ProgramCode == code);

            if (collision == null)
                return;

            // A step of 2 keeps the code's parity, so 4001 becomes 4003.
            int newCode = code + 2;
            ShiftUp(programs, newCode);

            collision.ProgramCode = newCode;
        }

        /// <summary>
        /// Needs at least one station. Otherwise it shows an error and returns with program
        /// unchanged. A null allPrograms counts as no used codes.
        /// </summary>
        public static void Calculate (ProgramData program, List<ProgramData> allPrograms, bool isNew)
        {
            try
            {
                if (program?.Stations == null || program.Stations.Count == 0)
                    throw new ArgumentException("Program must have at least one station");
            }
            catch (ArgumentException ae)
            {
                MessageBox.Show(ae.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Assign class and terminal
            program.Class = RouteSystemService.CurrentSystem.Name;
            // The terminal comes from the last station in list order.
            program.Terminal = program.Stations.Last().Station.TerminalType;

            if (isNew)
            {
                // Get set of used program codes from the list
                var usedCodes = allPrograms?.Where(p => p.Line == program.Line && p.Direction == program.Direction && p.Consist == program.Consist).Select(p => p.ProgramCode).ToHashSet() ?? new HashSet<int>();

                // Base code: line offset + direction offset
                int baseCode = ((int) program.Line * 1000) + (int) program.Direction + 1;
                // Used codes are only those with the same line, direction and consist, so another
                // consist may hold the same code.
                int code = baseCode;

                // Increment by 2 until an unused code is found
                while (usedCodes.Contains(code))
                    code += 2;

                program.ProgramCode = code;
            }
            // If editing, keep existing program.ProgramCode as is
        }

        // Generates a display code for a program, e.g. "4D001"
        public static string GenerateDisplayCode (ProgramData program)
        {
            string lineText = "Unknown";
            string directionText = "Unknown";

            if (RouteSystemService.CurrentSystem != null)
            {
                lineText = EnumDisplayHelper.GetEnumDescription(typeof(LineType), program.Line);
                directionText = EnumDisplayHelper.GetEnumDescription(typeof(DirectionType), program.Direction);
            }

            // Decimal division keeps the half so that Ceiling rounds up. For example, 4001 gives 1
            // and 4003 gives 3 then 2, shown as 001 and 002.
            int cardinalIndex = (int) Math.Ceiling((decimal) (program.ProgramCode % 1000) / 2);
            return $"{lineText}{directionText}{cardinalIndex:D3}";
        }

        /// <summary>
        /// Inverse of GenerateDisplayCode. The first character is the line description, the second
        /// the direction and the rest the index, so only single-character descriptions can match.
        /// With line value 4 and direction value 0, "4D001" gives 4001.
        /// </summary>
        public static int ConvertDisplayCodeToProgramCode (string displayCode)
        {
            // Example: "4D001"
            if (string.IsNullOrWhiteSpace(displayCode) || displayCode.Length < 4)
                throw new ArgumentException("Invalid display code format.");

            string lineName = displayCode[0].ToString();
            char directionLetter = displayCode[1];
            string cardinalPart = displayCode.Substring(2);

            // Find line by description
            if (!Enum.GetValues(typeof(LineType)).Cast<LineType>().Any(lt => EnumDisplayHelper.GetEnumDescription(typeof(LineType), lt) == lineName))
                throw new ArgumentException("Invalid line name in display code.");
            LineType line = Enum.GetValues(typeof(LineType)).Cast<LineType>().First(lt => EnumDisplayHelper.GetEnumDescription(typeof(LineType), lt) == lineName);

            // Find direction by description
            if (!Enum.GetValues(typeof(DirectionType)).Cast<DirectionType>().Any(dt => EnumDisplayHelper.GetEnumDescription(typeof(DirectionType), dt) == directionLetter.ToString()))
                throw new ArgumentException("Invalid direction letter in display code.");
            DirectionType direction = Enum.GetValues(typeof(DirectionType)).Cast<DirectionType>().First(dt => EnumDisplayHelper.GetEnumDescription(typeof(DirectionType), dt) == directionLetter.ToString());

            // int.TryParse accepts leading zeros, so "001" gives 1. Zero or a negative index is
            // rejected.
            if (!int.TryParse(cardinalPart, out int cardinalIndex) || cardinalIndex <= 0)
                throw new ArgumentException("Invalid cardinal index in display code.");

            // Reverse the GenerateDisplayCode calc: programCode = line*1000 + direction + cardinalIndex*2-1
            return ((int) line * 1000) + ((int) direction) + (cardinalIndex * 2 - 1);
        }
    }
}
