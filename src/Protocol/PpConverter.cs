/*
 * Small conversions and checks for protocol values: the name of a command, whether an integer is
 * one of the ten merge modes from MERGE_KEY to XOR_KEY, and whether an account name has the
 * allowed length and characters.
 */
using System;

namespace PortablePersonality.Protocol
{
    public static class PpConverter
    {
        /// <summary>
        /// Only the merge modes proper; the sort modes from 101 upward are left out, so
        /// IsValidMergeMode(101) is false.
        /// </summary>
        private static readonly PpMergeMode[] s_mergeModes = {
            PpMergeMode.MERGE_KEY, PpMergeMode.UNION_KEY, PpMergeMode.UNION, PpMergeMode.ADD_KEY, PpMergeMode.PLUS_KEY,
            PpMergeMode.MULTIPLY_KEY, PpMergeMode.INTERSECT_KEY, PpMergeMode.AND_KEY, PpMergeMode.OR_KEY, PpMergeMode.XOR_KEY };

        public static string PpCommand2String(PpCommand command)
        {
            // Aliases share their number with a command, so the returned name may differ from the
            // alias used in code.
            return command.ToString();
        }

        /// <summary>True for the merge modes that the merge engine knows.</summary>
        public static bool IsValidMergeMode(int mergeMode)
        {
            return -1 != Array.IndexOf(s_mergeModes, (PpMergeMode)mergeMode);
        }

        /// <summary>An account name has 8 to 16 letters or digits.</summary>
        public static bool IsValidUsernameFormat(string accountName)
        {
            // Example: "abc12345" passes with 8 characters and "abc-1234" fails on '-';
            // char.IsLetterOrDigit also accepts letters outside ASCII.
            if (accountName == null || accountName.Length < 8 || accountName.Length > 16)
                return false;
            foreach (char c in accountName)
            {
                if (!char.IsLetterOrDigit(c))
                    return false;
            }
            return true;
        }
    }
}
