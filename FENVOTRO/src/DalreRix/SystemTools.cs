/*
 * Exposes a Version that is parsed once, at type initialization, from the first regex match in the
 * runtime OS description; if that match does not parse as a version, the value is null.
 */
using DalreRix;
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace DalreRix
{
    public class SystemTools
    {
        private static readonly Version MinimumWindows10Version = GetMinimumWindows10Version();

        private static Version GetMinimumWindows10Version()
        {
            Regex regx = new(StringLookup.db(770456367));
            Version.TryParse(regx.Match(RuntimeInformation.OSDescription).Value, out Version? result);

            return result;
        }

        public static Version WindowsVersion { get => MinimumWindows10Version; }
    }

}
