/*
 * Static helpers for the service: lookups by GUID or account name, array comparison and set-style
 * operations, cleanup of string lists, interface checks by name, and writing an XmlDocument to
 * disk through a temporary file. The set operations keep the order of their first argument and
 * compare with Equals, so ProfileSource values match by GUID and version, while types without an
 * Equals override match only by reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using PortablePersonality.Protocol;

namespace PortablePersonality.Service
{
    internal static class Tools
    {
        public static int IndexOf(ProfileSource[] sources, Guid guid)
        {
            // Returns -1 when no source has the GUID.
            return Array.FindIndex(sources, source => source.Guid == guid);
        }

        public static int IndexOf(P2UserAccount[] accounts, string accountName)
        {
            return Array.FindIndex(accounts, account => account.AccountName == accountName);
        }

        public static bool Contains(P2UserAccount[] accounts, string accountName)
        {
            return -1 != IndexOf(accounts, accountName);
        }

        /// <summary>Both null are equal, one null is not.</summary>
        public static bool IsEqual<T>(T[] a, T[] b, bool ignoreOrder)
        {
            if (a == null || b == null)
                return a == b;
            if (a.Length != b.Length)
                return false;
            if (!ignoreOrder)
            {
                for (int i = 0; i < a.Length; i++)
                {
                    if (!Equals(a[i], b[i]))
                        return false;
                }
                return true;
            }
            // Each item of a removes one matching item from a copy of b, so repeats count: {1,1,2}
            // against {1,2,2} leaves {2,2} after the first 1 and fails on the second.
            List<T> rest = new List<T>(b);
            foreach (T item in a)
            {
                if (!rest.Remove(item))
                    return false;
            }
            return true;
        }

        /// <summary>The items of both, without repeats.</summary>
        public static T[] Union<T>(T[] a, T[] b)
        {
            List<T> result = new List<T>();
            foreach (T item in Combine(a, b))
            {
                // Keeps the first occurrence in order; {1,2} and {2,3} give {1,2,3}. Each Contains
                // scans the list, so the cost grows with the square of the item count.
                if (!result.Contains(item))
                    result.Add(item);
            }
            return result.ToArray();
        }

        /// <summary>All items of both.</summary>
        public static T[] Combine<T>(T[] a, T[] b)
        {
            List<T> result = new List<T>(a);
            result.AddRange(b);
            return result.ToArray();
        }

        public static T[] Intersection<T>(T[] a, T[] b)
        {
            // Keeps a's order and repeats: {1,1,2} with {1} gives {1,1}.
            return Array.FindAll(a, item => -1 != Array.IndexOf(b, item));
        }

        /// <summary>The items of a that are not in b.</summary>
        public static T[] BuildRelativeComplement<T>(T[] a, T[] b)
        {
            return Array.FindAll(a, item => -1 == Array.IndexOf(b, item));
        }

        public static string[] TrimAndRemoveEmptyElements(string[] values)
        {
            List<string> result = new List<string>();
            foreach (string value in values)
            {
                // Null entries and entries of only whitespace are dropped; the rest are stored
                // trimmed.
                if (value != null && value.Trim().Length > 0)
                    result.Add(value.Trim());
            }
            return result.ToArray();
        }

        public static string RemoveFileExtension(FileInfo fileInfo)
        {
            return Path.GetFileNameWithoutExtension(fileInfo.Name);
        }

        /// <summary>True when obj implements every named interface.</summary>
        public static bool SupportsInterface(object obj, params string[] interfaceNames)
        {
            foreach (string name in interfaceNames)
            {
                // With no names given the loop never runs, so the result is true even for a null
                // obj.
                if (obj == null || obj.GetType().GetInterface(name) == null)
                    return false;
            }
            return true;
        }

        /// <summary>Writes to path.tmp first, then moves it over path.</summary>
        public static void SaveXml(XmlDocument xml, string path, bool overwrite)
        {
            // The document is written in full and the writer closed before the target is touched,
            // so a failed write leaves the old file as it was.
            string tmpPath = path + ".tmp";
            using (XmlWriter writer = XmlWriter.Create(tmpPath, Config.Instance.XmlSettings))
            {
                xml.Save(writer);
            }
            // File.Replace needs an existing target; without overwrite, File.Move throws if path
            // already exists.
            if (overwrite && File.Exists(path))
                File.Replace(tmpPath, path, null);
            else
                File.Move(tmpPath, path);
        }
    }
}
