// Replacement for the utility library PWUtil5: GUID, string, registry and file helpers.
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

using Microsoft.Win32;

namespace PWUtil5
{
    public static class clsGuid
    {
        /// <summary>A new GUID in upper case, with braces when withbraces is set.</summary>
        public static string GetGuid(bool withbraces)
        {
            return Guid.NewGuid().ToString(withbraces ? "B" : "D").ToUpperInvariant();
        }
    }

    public static class clsStringUtil
    {
        public static string RemoveBraces(string text)
        {
            return text.Replace("{", "").Replace("}", "");
        }

        /// <summary>Turns the escape sequences \n and \t of a message text into line breaks and tabs.</summary>
        public static string FormatString(string text)
        {
            return text.Replace("\\n", Environment.NewLine).Replace("\\t", "\t");
        }

        /// <summary>Replaces each %s placeholder, in order, with the next value.</summary>
        public static string FillString(string text, params string[] filllist)
        {
            int index = 0;
            int pos = text.IndexOf("%s", StringComparison.Ordinal);
            while (pos >= 0 && index < filllist.Length)
            {
                text = text.Substring(0, pos) + filllist[index] + text.Substring(pos + 2);
                pos = text.IndexOf("%s", pos + filllist[index].Length, StringComparison.Ordinal);
                index++;
            }
            return text;
        }

        /// <summary>
        /// Cuts text at the first separator: text keeps the leading segment and part receives the
        /// rest ("" when there is no separator), in lower case when toLwr is set.
        /// </summary>
        public static void NextString(ref string text, string separator, ref string part, bool toLwr)
        {
            int pos = text.IndexOf(separator, StringComparison.Ordinal);
            part = pos < 0 ? "" : text.Substring(pos + separator.Length);
            if (pos >= 0)
            {
                text = text.Substring(0, pos);
            }
            if (toLwr)
            {
                part = part.ToLowerInvariant();
            }
        }
    }

    public static class clsRegistry
    {
        /// <summary>Reads root\keypath\subkey, value valuename; defaultvalue when key or value is missing.</summary>
        public static object GetRegValue(RegistryKey root, string keypath, string subkey, string valuename, object defaultvalue)
        {
            using (RegistryKey key = root.OpenSubKey(keypath + "\\" + subkey))
            {
                return key == null ? defaultvalue : key.GetValue(valuename, defaultvalue);
            }
        }
    }

    public static class clsFile
    {
        /// <summary>Lets every user of the machine read and write the file.</summary>
        public static void AllowAllAccess(string filename)
        {
            File.SetAttributes(filename, File.GetAttributes(filename) & ~FileAttributes.ReadOnly);
            try
            {
                FileSecurity security = File.GetAccessControl(filename);
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl, AccessControlType.Allow));
                File.SetAccessControl(filename, security);
            }
            catch (Exception e)
            {
                // Platforms without access control lists (Mono on Unix) keep the plain file rights.
                PWDebug.ShowData(0, "AllowAllAccess(" + filename + "): " + e.Message);
            }
        }
    }
}
