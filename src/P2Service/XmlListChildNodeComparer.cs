/*
 * Orders XML list entries by the text of an "info" element whose id attribute matches the sort
 * key, ignoring case. For "item" or "list" nodes the key comes from a matching info child. An
 * "info" node supplies its own text. The merge mode picks how keys compare: reverse numeric modes
 * sort descending as invariant-culture doubles, the two loser modes compare strings ascending
 * ignoring case, and Boolean reverse modes put true first. Any other mode throws
 * ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using PortablePersonality.Protocol;

namespace PortablePersonality.Service
{
    class XmlListChildNodeComparer : IComparer<XmlNode>
    {
        private string m_sortKey;
        private PpMergeMode m_mergeMode;

        /// <summary>
        /// Keeps the comparer from being built without a sort key and merge mode.
        /// </summary>
        private XmlListChildNodeComparer() { }

        public XmlListChildNodeComparer(string sortKey, PpMergeMode mergeMode)
        {
            m_sortKey = sortKey;
            m_mergeMode = mergeMode;
        }

        public int Compare(XmlNode left, XmlNode right)
        {
            // A node with no matching info element keeps the empty key. It sorts first in string
            // modes and fails parsing in numeric and Boolean modes.
            string[] sortKeys = { "", "" };
            XmlNode[] node = { left, right };

            for (int i = 0; i < 2; i++)
            {
                if (node[i].LocalName == "item" || node[i].LocalName == "list")
                {
                    foreach (XmlNode child in node[i].ChildNodes)
                    {
                        if (child.LocalName == "info" &&
                            0 == string.Compare(child.Attributes["id"].Value, m_sortKey, true))
                        {
                            // Only the first matching info child counts. The break stops the
                            // search even when that child has no text.
                            if (child.HasChildNodes) sortKeys[i] = child.FirstChild.Value;
                            break;
                        }
                    }
                }
                else if (node[i].LocalName == "info" &&
                    0 == string.Compare(node[i].Attributes["id"].Value, m_sortKey, true))
                {
                    // An info node compared directly uses its own text when its id matches.
                    if (node[i].HasChildNodes) sortKeys[i] = node[i].FirstChild.Value;
                }
            }
            string leftSortKey = sortKeys[0];
            string rightSortKey = sortKeys[1];

            switch (m_mergeMode)
            {
                case PpMergeMode.NewerWinsReverse:
                case PpMergeMode.OlderWinsReverse:
                case PpMergeMode.NewerLoserWithOldChangesReverse:
                case PpMergeMode.OlderLoserWithNewChangesReverse:
                    double leftNumber;
                    double rightNumber;
                    try
                    {
                        leftNumber = double.Parse(leftSortKey, CultureInfo.InvariantCulture);
                        rightNumber = double.Parse(rightSortKey, CultureInfo.InvariantCulture);
                    }
                    catch (FormatException)
                    {
                        // An empty key from a node without a matching info element also ends up
                        // here.
                        throw new ArgumentException("Cannot parse sort key to number");
                    }
                    // Arguments are swapped for descending order: keys 3 and 7 give 7.CompareTo(3)
                    // = 1, so 7 sorts before 3.
                    return rightNumber.CompareTo(leftNumber);

                case PpMergeMode.NewerLoser:
                case PpMergeMode.OlderLoser:
                    // Case-insensitive, so "apple" against "Banana" is negative and "apple" comes
                    // first.
                    return string.Compare(leftSortKey, rightSortKey, true);

                case PpMergeMode.NewerWinsBooleanReverse:
                case PpMergeMode.OlderWinsBooleanReverse:
                case PpMergeMode.PropagateFalseReverse:
                    bool leftB;
                    bool rightB;
                    try
                    {
                        leftB = bool.Parse(leftSortKey);
                        rightB = bool.Parse(rightSortKey);
                    }
                    catch (FormatException)
                    {
                        throw new ArgumentException("Cannot parse sort key to Boolean");
                    }
                    // Swapped so true sorts first: left true, right false gives
                    // false.CompareTo(true) = -1, placing left before right.
                    return rightB.CompareTo(leftB);

                default:
                    throw new ArgumentException("Merge mode incompatible with sort key");
            }
        }
    }
}
