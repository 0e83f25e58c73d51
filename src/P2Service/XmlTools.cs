/*
 * Helpers over profile XML: they read id-based merge keys and info values from item and list
 * elements, read the sources section, and remove sources. The document element's first child holds
 * the source entries, each with key and ver attributes and a Guid as text. Its second child holds
 * the profile data, whose info children name their sources in a src attribute. RemoveSources
 * deletes matching source entries, then RemoveSourcesRecursiveHelper strips their keys from every
 * src attribute and prunes elements left empty, bottom up. List-valued attributes are split on
 * PpProtocolCodec.SeperatorForList.
 */
using PortablePersonality.Protocol;
using System;
using System.Collections.Generic;
using System.Xml;

namespace PortablePersonality.Service
{
    internal static class XmlTools
    {
        public static string[] GetMergeKeyValues(XmlNode xmlNode, bool forceValues)
        {
            return XmlTools.GetMergeKeyValues(xmlNode, null, forceValues);
        }
        /// <summary>
        /// Builds an identity for a node: its local name, its id, then for item nodes the single
        /// value of each listed merge key in order. For example, an item with id 7 and merge key
        /// "name" whose info holds value "x" gives ["item", "7", "x"]. Nodes without an id give
        /// null.
        /// </summary>
        public static string[] GetMergeKeyValues(XmlNode xmlNode, string[] arrMergeKeys, bool forceValues)
        {
            string[] val;
            if (!XmlTools.HasAttribute(xmlNode, "id")) return null;
            List<string> los = new List<string>(2);
            los.Add(xmlNode.LocalName);
            los.Add(xmlNode.Attributes["id"].Value);
            if (xmlNode.LocalName == "item" && null != arrMergeKeys)
            {
                for (int i = 0; i < arrMergeKeys.Length; i++)
                {
                    // A key with no matching info or no usable value comes back null and is
                    // skipped; more than one value throws PpException.
                    if (null == (val = XmlTools.GetValueFromItemNode(xmlNode, arrMergeKeys[i])))
                        continue;
                    if (val.Length > 1)
                        throw new PpException("Merge Key cannot have multiple value elements");
                    los.AddRange(val);
                }
            }
            return los.ToArray();
        }

        public static string[] GetValueFromItemNode(XmlNode itemNode, string infoId)
        {
            if (itemNode.LocalName != "item")
                throw new ArgumentException("Node not an ITEM node");
            // Returns the values of the first child whose id equals infoId; that child must be an
            // info element, or GetValueFromInfoNode throws ArgumentException.
            if (!itemNode.HasChildNodes) return null;
            foreach (XmlNode iNode in itemNode.ChildNodes)
            {
                if (!XmlTools.HasAttribute(iNode, "id")) continue;
                if (infoId == iNode.Attributes["id"].Value)
                    return XmlTools.GetValueFromInfoNode(iNode);

            }
            return null;
        }

        public static string[] GetValueFromInfoNode(XmlNode infoNode)
        {
            if (infoNode.LocalName != "info")
                throw new ArgumentException("Node not an INFO node");
            if (!infoNode.HasChildNodes)
                return null;
            List<string> los = new List<string>(infoNode.ChildNodes.Count);
            foreach (XmlNode node in infoNode.ChildNodes)
            {
                if (node.LocalName == "value")
                {
                    // Only value elements with exactly one child and non-blank text count; the
                    // text is kept untrimmed, and null stands for no usable value.
                    if (node.ChildNodes.Count == 1)
                    {
                        if (node.FirstChild.Value.Trim().Length > 0)
                            los.Add(node.FirstChild.Value);
                    }
                }
            }
            return (los.Count > 0 ? los.ToArray() : null);
        }
        public static string[] ExtractMergeKeys(XmlNode listNode)
        {
            if (!XmlTools.HasAttribute(listNode, "mergekeys")) return null;

            XmlAttribute att = listNode.Attributes["mergekeys"];
            // Each character of the separator string is a split point; pieces are trimmed and
            // empty ones dropped, so an attribute holding only separators gives null.
            string[] retVal = att.Value.Split(PpProtocolCodec.SeperatorForList.ToCharArray());
            retVal = Tools.TrimAndRemoveEmptyElements(retVal);
            
            return (retVal.Length > 0 ? retVal : null);
        }
        /// <summary>
        /// Returns the former parent, or null when the node was the document element and was
        /// removed from the document itself; the node must have a parent, otherwise ParentNode is
        /// null and the call throws.
        /// </summary>
        public static XmlNode RemoveNode(XmlNode xmlNode)
        {
            XmlNode parentNode = null;
            if (null == xmlNode) return null;
            if (XmlNodeType.Document != xmlNode.ParentNode.NodeType)
            {
                parentNode = xmlNode.ParentNode;
                parentNode.RemoveChild(xmlNode);
            }
            else
            {
                parentNode = null;
                xmlNode.OwnerDocument.RemoveChild(xmlNode);
            }
            return parentNode;
        }

        public static bool HasAttribute(XmlNode xmlNode, string attr)
        {
            // Attributes is null for nodes other than elements, so callers must pass elements.
            return (xmlNode.Attributes.GetNamedItem(attr) != null);
        }

        public static string[] SplitValues(string rawString, string seperator)
        {
            return Tools.TrimAndRemoveEmptyElements(rawString.Split(seperator.ToCharArray()));
        }

        public static bool IsMergeKey(XmlNode infoNode)
        {
            if ("info" != infoNode.Name) throw new ArgumentException("Node must be an Info Element");
            if (!XmlTools.HasAttribute(infoNode, "id")) throw new ArgumentException("id tag missing in Profile Element");

            string infoId = infoNode.Attributes["id"].Value;
            // Walks from the info node up to the nearest list ancestor; when that list names no
            // merge keys every info counts as a merge key, otherwise only those whose id is
            // listed.
            XmlNode listNode = infoNode;
            while (listNode.ParentNode != null)
            {
                if ("list" == listNode.Name) break;
                listNode = listNode.ParentNode;
            }
            if ("list" != listNode.Name) throw new PpException("Parent List not found for Info Element");

            string[] arrMergeKeys = XmlTools.ExtractMergeKeys(listNode);
            if (null == arrMergeKeys) return true;
            if (0 == arrMergeKeys.Length) return true;

            return (-1 != Array.IndexOf(arrMergeKeys, infoId));
        }
        public static DirtyMemoryProfile CreateDirtyMemoryProfile(IMemoryProfile profile)
        {
            ProfileSource[] sources = RetrieveProfileSources(profile.Xml);
            return new DirtyMemoryProfile(profile.AccountName, profile.Xml, sources);
        }

        public static ProfileSource[] RetrieveProfileSources(XmlDocument xmlDoc)
        {
            try
            {
                // The sources section is taken as the first child of the document element; a
                // missing node or attribute, a malformed Guid or a bad version makes the catch
                // rethrow as ArgumentException carrying the original text.
                XmlNode sourcesNode = xmlDoc.DocumentElement.FirstChild;
                ProfileSource[] sourcearray = new ProfileSource[sourcesNode.ChildNodes.Count];
                string val, srcver;
                for (int i = 0; i < sourcesNode.ChildNodes.Count; i++)
                {
                    srcver = sourcesNode.ChildNodes[i].Attributes["ver"].Value;
                    val = sourcesNode.ChildNodes[i].FirstChild.Value;
                    sourcearray[i] = new ProfileSource(new Guid(val), UInt64.Parse(srcver));
                }
                return sourcearray;
            }
            catch (Exception e)
            {
                throw new ArgumentException("Sources could not be retrieved from Xml Profile. Exception: " + e.ToString());
            }
        }

        public static ProfileSource[] RemoveSources(ref XmlDocument xmlProfile, ProfileSource[] remove)
        {
            // Reduces the sources to their Guids and delegates.
            Guid[] arrGuids = new Guid[remove.Length];
            for (int i = 0; i < arrGuids.Length; i++)
                arrGuids[i] = remove[i].Guid;
            return RemoveSources(ref xmlProfile, arrGuids);
        }

        /// <summary>
        /// Edits xmlDoc in place and returns the sources that remain.
        /// </summary>
        public static ProfileSource[] RemoveSources(ref XmlDocument xmlDoc, Guid[] remove)
        {
            XmlNode sourceNode = xmlDoc.DocumentElement.FirstChild;
            Stack<ProfileSource> stkSources = new Stack<ProfileSource>(sourceNode.ChildNodes.Count);
            Stack<string> stkRemoveIndex = new Stack<string>(remove.Length);

            Guid guid = Guid.Empty;
            string index, val, srcver;
            for (int index2 = 0; (index2 < sourceNode.ChildNodes.Count); index2++)
            {
                val = sourceNode.ChildNodes[index2].FirstChild.Value;
                index = sourceNode.ChildNodes[index2].Attributes["key"].Value;
                guid = new Guid(val);
                
                if (-1 != Array.IndexOf(remove, guid))
                {
                    // After the removal, index2 steps back so the loop revisits the same position,
                    // which now holds the next sibling; the removed entry's key is saved for
                    // pruning the profile data.
                    XmlTools.RemoveNode(sourceNode.ChildNodes[index2--]);
                    stkRemoveIndex.Push(index);
                    continue;
                }
                
                srcver = sourceNode.ChildNodes[index2].Attributes["ver"].Value;
                // Stack ToArray yields reverse document order, so with sources A, B, C and B
                // removed the result is [C, A].
                stkSources.Push(new ProfileSource(guid, UInt64.Parse(srcver)));
            }
            
            // With no sources left, the whole profile data is cleared, attributes included, and
            // only its id is put back.
            if (0 == sourceNode.ChildNodes.Count)
            {
                string profileid = xmlDoc.DocumentElement.ChildNodes[1].Attributes["id"].Value;
                xmlDoc.DocumentElement.ChildNodes[1].RemoveAll();
                ((XmlElement)xmlDoc.DocumentElement.ChildNodes[1]).SetAttribute("id", profileid);
                return new ProfileSource[0];
            }

            // Strips every removed key from the src attributes below the profile data.
            RemoveSourcesRecursiveHelper(xmlDoc.DocumentElement.ChildNodes[1], stkRemoveIndex.ToArray());
            
            return stkSources.ToArray();
        }

        /// <summary>
        /// Returns true when pNode removed itself, telling the caller to step its index back, since
        /// the next sibling has shifted into that position.
        /// </summary>
        private static bool RemoveSourcesRecursiveHelper(XmlNode pNode, string[] removeKeys)
        {
            if ("info" != pNode.LocalName)
            {
                for (int i = 0; i < pNode.ChildNodes.Count; )
                {
                    if (RemoveSourcesRecursiveHelper(pNode.ChildNodes[i], removeKeys))
                    {
                        --i;
                    }
                    ++i;
                }

                // Any non-info node left without children removes itself; this includes leaf nodes
                // such as text and, at the top, the profile data element itself.
                if (pNode.ChildNodes.Count == 0)
                {
                    RemoveNode(pNode);
                    return true;
                }

                return false;
            }

            for (int i = 0; i < pNode.ChildNodes.Count; )
            {
                // Every child of an info node must carry a src attribute. Its keys minus the
                // removed ones are written back; if src lists keys 1 and 2 and 2 is removed, only
                // 1 remains, and if none remain the child is dropped and i steps back.
                XmlAttribute srcAtt = pNode.ChildNodes[i].Attributes["src"];
                string[] rawVal = SplitValues(srcAtt.Value, PpProtocolCodec.SeperatorForList);

                rawVal = Tools.BuildRelativeComplement<string>(rawVal, removeKeys);
                if (0 == rawVal.Length)
                {
                    RemoveNode(pNode.ChildNodes[i]);
                    --i;
                }
                else
                {
                    srcAtt.Value = String.Join(PpProtocolCodec.SeperatorForList, rawVal);
                }
                ++i;
            }

            // An info node with no remaining children removes itself and reports it to the caller.
            if (!pNode.HasChildNodes)
            {
                RemoveNode(pNode);
                return true;
            }

            return false;
        }
    }
}
