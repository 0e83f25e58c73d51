/*
 * Merges, subtracts, validates and flattens profile XML documents whose root holds a sources
 * element followed by a tree of list, item, info and value elements. Each value element has a src
 * attribute that lists keys of the sources element's src entries. Merging translates the left
 * operand's keys into the right operand's key space and adds src entries for sources the result
 * lacks. The public entry points go through MergeProfiles or MergeNodes into the mutually
 * recursive MergeListNodes, MergeItemNodes and MergeInfoNodes, which end in MergeValueNodes, where
 * values are combined according to the info's mergemode. The right operand is changed in place and
 * serves as the result, and the merge code reads id, src and mergemode attributes that
 * ValidateAndRepairProfile checks or repairs. CreateCleanProfile turns a merged tree into a plain
 * tree of elements named after the ids.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;
using PortablePersonality.Protocol;

namespace PortablePersonality.Service
{
    /// <summary>
    /// Holds no state of its own: every method works only on the nodes, dictionaries and message
    /// lists passed to it.
    /// </summary>
    internal static class ProfileMerger
    {
        /// <summary>
        /// Tells the shared merge routines what to do with matching nodes: MERGE combines the left
        /// operand into the right one, SUBTRACT runs the same matching but applies the inverse
        /// arithmetic and drops unmatched result nodes, and MERGE_DUPLICATE_KEYS treats one list as
        /// both operands to fold repeated entries together.
        /// </summary>
        private enum PpXmlProcessingMode
        {
            MERGE = 0,
            MERGE_DUPLICATE_KEYS,
            SUBTRACT,
            UPDATE_SOURCES,
        }

        #region public methods
        /// <summary>
        /// Brings oldAndResult up to date with update by comparing source versions. A source found
        /// in both profiles whose update version is not newer is stripped from update, and one
        /// whose update version is newer is stripped from oldAndResult. Example: old holds A v3 and
        /// B v2, update holds A v4 and C v1; A goes to toSubtract, C is skipped, A's values leave
        /// old, and update is then merged in. update.Xml is pruned in place, and
        /// oldAndResult.Sources is reread from the resulting XML.
        /// </summary>
        public static bool UpdateProfile(DirtyMemoryProfile update, ref DirtyMemoryProfile oldAndResult, ref List<string> errorMsg)
        {
            // Guids to strip: toAdd names sources to strip from update, because old already has
            // that version or a newer one; toSubtract names sources to strip from oldAndResult,
            // because update has a newer version.
            Stack<Guid> toAdd = new Stack<Guid>(), toSubtract = new Stack<Guid>();
            foreach (ProfileSource contributer in update.Sources) {
                int i;
                // Sources that appear only in update are skipped here; they stay in update.Xml and
                // reach the result through the merge below.
                if (-1 != (i = Tools.IndexOf(oldAndResult.Sources, contributer.Guid))) {
                    // Equal versions count as already present, so sending the same version again
                    // changes nothing.
                    if (contributer.Version <= oldAndResult.Sources[i].Version)
                        toAdd.Push(contributer.Guid);
                    else
                        toSubtract.Push(contributer.Guid);
                }
            }
            // Every update source is already known at the same or a newer version, and this
            // includes an update with no sources (0 equals 0), so the old profile is left as it
            // is.
            if (toAdd.Count == update.Sources.Length)
                    return true;
            else if (toSubtract.Count == oldAndResult.Sources.Length) {
                oldAndResult.Xml = (XmlDocument)update.Xml.Clone();
                oldAndResult.Sources = XmlTools.RetrieveProfileSources(oldAndResult.Xml);
                return true;
            } else {
                XmlDocument workdoc;
                // Strips the already-known sources from update's own document; RemoveSources takes
                // the document by ref, so it is read back into update.Xml afterwards.
                if (toAdd.Count > 0) {
                    workdoc = update.Xml;
                    XmlTools.RemoveSources(ref workdoc, toAdd.ToArray());
                    update.Xml = workdoc;
                }
                // Strips the sources whose newer versions arrive with update, so the merge below
                // does not combine an old value with its replacement.
                if (toSubtract.Count > 0) {
                    workdoc = oldAndResult.Xml;
                    XmlTools.RemoveSources(ref workdoc, toSubtract.ToArray());
                    oldAndResult.Xml = workdoc;
                }
                // Merges the pruned update into the pruned old profile. Errors go to errorMsg, and
                // the merge result becomes the return value.
                workdoc = oldAndResult.Xml;
                bool retVal = AddProfiles(update.Xml, ref workdoc, ref errorMsg);
                oldAndResult.Xml = workdoc;
                // Sources are reread from the merged XML even when the merge reports failure, so
                // they match whatever the document now holds.
                oldAndResult.Sources = XmlTools.RetrieveProfileSources(workdoc);
                return retVal;
            }
        }
 
        /// <summary>
        /// Merges left into rightAndResult in MERGE mode. Returns false when either document lacks
        /// the sources-plus-list shape, or when the two top-level lists name different merge keys.
        /// </summary>
        public static bool AddProfiles(XmlDocument left, ref XmlDocument rightAndResult, ref List<string> errorMsg)
        {
            return MergeProfiles(left, ref rightAndResult, PpXmlProcessingMode.MERGE, ref errorMsg);
        }
        /// <summary>
        /// Same traversal in SUBTRACT mode. Matched values get the inverse arithmetic, and
        /// unmatched left nodes are still appended. At each list and item level, the original
        /// result nodes that no left node matched are removed.
        /// </summary>
        public static bool SubtractProfiles(XmlDocument left, ref XmlDocument rightAndResult, ref List<string> errorMsg)
        {
            return MergeProfiles(left, ref rightAndResult, PpXmlProcessingMode.SUBTRACT, ref errorMsg);
        }
        /// <summary>
        /// Folds entries of the document's top-level list that repeat an earlier sibling, by
        /// passing the document as both operands in MERGE_DUPLICATE_KEYS mode.
        /// </summary>
        public static bool RemoveDuplicateNodes(ref XmlDocument xmlProfile, ref List<string> errorMsg)
        {
            return MergeProfiles(null, ref xmlProfile, PpXmlProcessingMode.MERGE_DUPLICATE_KEYS, ref errorMsg);
        }
        /// <summary>
        /// Merges two nodes with the same name. leftOpSources maps left src keys to sources, and
        /// rightOpAndResultSources maps result sources to keys; the second one gains entries for
        /// sources the result lacked.
        /// </summary>
        public static bool AddNodes(XmlNode left, ref XmlNode rightAndResult, Dictionary<string, ProfileSource> leftOpSources, ref Dictionary<ProfileSource, string> rightOpAndResultSources, ref List<string> errorMsg)
        {
            return MergeNodes(left, ref rightAndResult, PpXmlProcessingMode.MERGE, leftOpSources, ref rightOpAndResultSources, ref errorMsg);
        }

        /// <summary>
        /// Overload for two nodes of the same document. The single source table is inverted to
        /// key-to-source for the left operand and also serves as the result table, so src keys that
        /// resolve to a known source keep their number.
        /// </summary>
        public static bool AddNodes(XmlNode left, ref XmlNode rightAndResult, ref Dictionary<ProfileSource, string> dictSources, ref List<string> errorMsg)
        {
            // The inversion uses Dictionary.Add, so two sources that share one key throw
            // ArgumentException.
            Dictionary<string, ProfileSource> dictLeftOpSources = new Dictionary<string,ProfileSource>(dictSources.Count);
            foreach (KeyValuePair<ProfileSource, string> contributer in dictSources)
            {
                dictLeftOpSources.Add(contributer.Value, contributer.Key);
            }
            return MergeNodes(left, ref rightAndResult, PpXmlProcessingMode.MERGE, dictLeftOpSources, ref dictSources, ref errorMsg);
        }

        /// <summary>
        /// Subtracts left from rightAndResult at node level with the given source tables;
        /// MergeNodes throws ArgumentException when the node names differ.
        /// </summary>
        public static bool SubtractNodes(XmlNode left, ref XmlNode rightAndResult, Dictionary<string, ProfileSource> leftOpSources, ref Dictionary<ProfileSource, string> rightOpAndResultSources, ref List<string> errorMsg)
        {
            return MergeNodes(left, ref rightAndResult, PpXmlProcessingMode.SUBTRACT, leftOpSources, ref rightOpAndResultSources, ref errorMsg);
        }
        /// <summary>
        /// Checks the root shape (exactly two children, the first named sources) and returns false
        /// without a message when it fails; then it repairs the sources element and the list tree.
        /// The source table maps each key attribute to a ProfileSource built from the Guid text and
        /// the ver attribute, so a src entry without a parseable ver or Guid throws here.
        /// </summary>
        public static bool ValidateAndRepairProfile(ref XmlDocument xmlProfile, ref List<string> errorMsg)
        {
            if (xmlProfile.DocumentElement == null)
                return false;
            if (!xmlProfile.DocumentElement.HasChildNodes)
                return false;
            if (xmlProfile.DocumentElement.ChildNodes.Count != 2)
                return false;
            if (!xmlProfile.DocumentElement.ChildNodes[0].Name.Equals("sources"))
                return false;
            XmlNode sourcesNode = xmlProfile.DocumentElement.ChildNodes[0],
                listNode = xmlProfile.DocumentElement.ChildNodes[1];
            if (!ValidateAndRepairSourcesNode(ref sourcesNode, ref errorMsg))
                return false;
            // The repair methods take the node by ref, so whatever they hand back is put back into
            // the first slot.
            xmlProfile.DocumentElement.ReplaceChild(sourcesNode, xmlProfile.DocumentElement.ChildNodes[0]);
            Dictionary<string, ProfileSource> dictSources = new Dictionary<string,ProfileSource>(sourcesNode.ChildNodes.Count);
            foreach (XmlNode source in sourcesNode.ChildNodes)
            {
                // Two src entries with the same key attribute make Dictionary.Add throw
                // ArgumentException.
                dictSources.Add(source.Attributes["key"].Value, new ProfileSource(new Guid(source.FirstChild.Value), ulong.Parse(source.Attributes["ver"].Value)));
            }
            // Stops with false when the list ends up with no children; a merge-key info with a
            // conflicting mode under Config.AbortOnError throws out of here instead.
            if (!ValidateAndRepairListNode(ref listNode, ref dictSources, ref errorMsg))
                return false;
            xmlProfile.DocumentElement.ReplaceChild(listNode, xmlProfile.DocumentElement.ChildNodes[1]);
            return true;
        }

        /// <summary>
        /// Builds a standalone document with a UTF-8 declaration and a pp root. The dirty
        /// document's second child is taken as its root, and that root's second child as the
        /// top-level list. The top-level list element itself is not kept: only the clean forms of
        /// its children are imported under pp. When cleaning fails the method returns false, and
        /// outCleanProfileXml is still assigned, but without a root element.
        /// </summary>
        public static bool CreateCleanProfile(XmlDocument dirtyProfileXml, out XmlDocument outCleanProfileXml)
        {
            // the clean profile xml document as created from the dirty one.
            outCleanProfileXml = new XmlDocument();
            XmlDeclaration dec = outCleanProfileXml.CreateXmlDeclaration("1.0", Encoding.UTF8.WebName, null);
            outCleanProfileXml.AppendChild(dec);
            XmlElement rootNode = outCleanProfileXml.CreateElement("pp");
            // Starts as the pp element, but the cleaning code overwrites it through its out
            // parameter. After the call it holds the clean list element, which belongs to the
            // dirty document.
            XmlNode rootChild = rootNode;
            // this will return the root list node with all its child nodes cleaned (an info directly under it as under any list)
            if (!CreateCleanProfileRecursive(dirtyProfileXml.ChildNodes[1].ChildNodes[1], ref rootChild))
                return false;
            // iterate through the dirty profile creating a clean one as we go
            foreach (XmlNode sourceList in rootChild.ChildNodes)
            {
                // The clean elements belong to the dirty document, so each one is deep-imported
                // before it is appended. Importing copies the node, so rootChild's children stay
                // in place while the loop runs.
                rootNode.AppendChild(outCleanProfileXml.ImportNode(sourceList, true));
            }
            // The root is attached last, after the declaration, so the declaration stays the first
            // child.
            outCleanProfileXml.AppendChild(rootNode);
            return true;
        }
        #endregion public methods

        #region private methods
        /// <summary>
        /// Checks both documents for a root with two children and a leading sources element, builds
        /// the two source tables, and merges the second children of the roots as lists. In
        /// MERGE_DUPLICATE_KEYS mode the right document is also the left one, so both tables
        /// describe the same sources. Building either table throws when a src entry lacks key or
        /// ver, or has text that is not a Guid.
        /// </summary>
        private static bool MergeProfiles(XmlDocument leftOp, ref XmlDocument rightOpAndResult, PpXmlProcessingMode mode, ref List<string> errorMsg)
        {
            // Must run before the shape checks, which read leftOp; RemoveDuplicateNodes passes
            // null for it.
            if (mode == PpXmlProcessingMode.MERGE_DUPLICATE_KEYS)
                leftOp = rightOpAndResult;
            if (rightOpAndResult.DocumentElement == null)
                return false;
            if (!rightOpAndResult.DocumentElement.HasChildNodes)
                return false;
            if (rightOpAndResult.DocumentElement.ChildNodes.Count != 2 || leftOp.DocumentElement.ChildNodes.Count != 2)
                return false;
            if (!rightOpAndResult.DocumentElement.ChildNodes[0].Name.Equals("sources") || !leftOp.DocumentElement.ChildNodes[0].Name.Equals("sources"))
                return false;
            XmlNode sourcesNodeRightOp = rightOpAndResult.DocumentElement.ChildNodes[0],
                sourcesNodeLeftOp = leftOp.DocumentElement.ChildNodes[0];
            Dictionary<ProfileSource, string> dictSourcesRightOp = new Dictionary<ProfileSource, string>(sourcesNodeRightOp.ChildNodes.Count);
            foreach (XmlNode source in sourcesNodeRightOp.ChildNodes)
            {
                // The right table maps source to key, the direction MapSourceKeys needs to find or
                // create result keys. The left table maps key to source, so left src attributes
                // can be resolved.
                dictSourcesRightOp.Add(new ProfileSource(new Guid(source.FirstChild.Value), ulong.Parse(source.Attributes["ver"].Value)), source.Attributes["key"].Value);
            }
            Dictionary<string, ProfileSource> dictSourcesLeftOp = new Dictionary<string,ProfileSource>(sourcesNodeLeftOp.ChildNodes.Count);
            foreach (XmlNode source in sourcesNodeLeftOp.ChildNodes)
            {
                dictSourcesLeftOp.Add(source.Attributes["key"].Value, new ProfileSource(new Guid(source.FirstChild.Value), ulong.Parse(source.Attributes["ver"].Value)));
            }
            XmlNode rightOpAndResultNodeListNode = rightOpAndResult.DocumentElement.ChildNodes[1];
            // Passes null as the left list in duplicate mode; MergeListNodes then uses the right
            // list in its place.
            if (!MergeListNodes(mode == PpXmlProcessingMode.MERGE_DUPLICATE_KEYS ? null : leftOp.DocumentElement.ChildNodes[1], ref rightOpAndResultNodeListNode,
                mode, dictSourcesLeftOp, ref dictSourcesRightOp, ref errorMsg))
                return false;
            return true;
        }

        /// <summary>
        /// Dispatches by element name. Both nodes must have the same name, else ArgumentException
        /// is thrown, and names other than info, item and list throw as well.
        /// </summary>
        private static bool MergeNodes(XmlNode leftOp, ref XmlNode rightOpAndResult, PpXmlProcessingMode mode, Dictionary<string, ProfileSource> leftOpSources, ref Dictionary<ProfileSource, string> rightOpAndResultSources, ref List<string> errorMsg)
        {
            if (!rightOpAndResult.Name.Equals(leftOp.Name))
                throw new ArgumentException("Node types do not match");
            if (rightOpAndResult.Name.Equals("info") && leftOp.Name.Equals("info"))
            {
                return MergeInfoNodes(leftOp, ref rightOpAndResult, mode, leftOpSources, ref rightOpAndResultSources, ref errorMsg);
            }
            else if (rightOpAndResult.Name.Equals("item") && leftOp.Name.Equals("item"))
            {
                return MergeItemNodes(leftOp, ref rightOpAndResult, mode, leftOpSources, ref rightOpAndResultSources, ref errorMsg);
            }
            else if (rightOpAndResult.Name.Equals("list") && leftOp.Name.Equals("list"))
            {
                return MergeListNodes(leftOp, ref rightOpAndResult, mode, leftOpSources, ref rightOpAndResultSources, ref errorMsg);
            }
            throw new ArgumentException("Invalid Node Types \"" + rightOpAndResult.Name +"\"");
        }

        /// <summary>
        /// Merges the children of two list elements. Both lists must name the same merge keys, or
        /// neither may name any; otherwise false is returned before anything changes. Each left
        /// child is compared with the result's children by name and id, then by merge-key values
        /// for items or by merge keys for nested lists. A matched pair is merged recursively; an
        /// unmatched left child is deep-imported into the result and its src keys are remapped.
        /// Once the key check passes the method returns true, whatever the children's merges
        /// report.
        /// </summary>
        private static bool MergeListNodes(XmlNode leftOp, ref XmlNode rightOpAndResult, PpXmlProcessingMode mode, Dictionary<string, ProfileSource> leftOpSources, ref Dictionary<ProfileSource, string> rightOpAndResultSources, ref List<string> errorMsg)
        {
            bool appendNode;
            XmlNode curLeftOpNode, curRightOpAndResultNode;
            int iCountRightOpAndResultNodeCount;
            string[][] rightOpAndResultKeys, leftOpKeys;
            int iCountLeftOpNodes, iCountRightOpAndResultNodes;

            // Duplicate folding compares a list with itself; the inner loop then starts after the
            // current child, so each pair is examined once and a node never matches itself.
            if (mode == PpXmlProcessingMode.MERGE_DUPLICATE_KEYS)
                leftOp = rightOpAndResult;

            if (rightOpAndResult.Name != "list" || leftOp.Name != "list")
                return false;

            // Slot 0 holds the list's merge key names, and slot 1 holds the key values of the
            // child currently being compared.
            rightOpAndResultKeys = new string[2][];
            rightOpAndResultKeys[0] = XmlTools.ExtractMergeKeys(rightOpAndResult);
            leftOpKeys = new string[2][];
            leftOpKeys[0] = XmlTools.ExtractMergeKeys(leftOp);

            // Exclusive or of the two null tests: it is true exactly when one list names merge
            // keys and the other does not.
            if (leftOpKeys[0] == null ^ rightOpAndResultKeys[0] == null)
            {
                // merge keys were specified in only one of the lists, so they cannot be merged
                return false;
            }
            else
            {
                if (leftOpKeys[0] != null && rightOpAndResultKeys[0] != null)
                {
                    // Lists that name different merge keys could pair unrelated items, so the
                    // merge is refused and the result is left as it was.
                    if (!Tools.IsEqual(rightOpAndResultKeys[0], leftOpKeys[0], false))
                        return false; // merging would create ambigious information
                }
            }
            // in SUBTRACT mode, the result's nodes that no left operand's node matches leave the result (the relative complement)
            List<XmlNode> unmatchedNodes = new List<XmlNode>();
            // Snapshot of the result's children before anything is appended. Appended nodes are
            // never in it, so the SUBTRACT sweep at the end removes only original result children.
            foreach (XmlNode resultNode in rightOpAndResult.ChildNodes)
                unmatchedNodes.Add(resultNode);
            for (iCountLeftOpNodes = 0; iCountLeftOpNodes < leftOp.ChildNodes.Count; iCountLeftOpNodes++)
            {
                appendNode = false;
                curLeftOpNode = leftOp.ChildNodes[iCountLeftOpNodes];
                // The bound is read again for each left child, so nodes appended for earlier left
                // children are compared too; the node appended for this child comes only after the
                // inner loop.
                iCountRightOpAndResultNodes = rightOpAndResult.ChildNodes.Count;

                if (!XmlTools.HasAttribute(curLeftOpNode, "id"))
                    XmlTools.RemoveNode(curLeftOpNode); // SHOULD NOT HAPPEN, already removed in ValidateAndRepairNode

                // Only item children carry merge-key values. For lists and infos, leftOpKeys[1]
                // keeps whatever the last item set, and only the item branch below reads it.
                if (curLeftOpNode.Name.Equals("item")) {
                    leftOpKeys[1] = XmlTools.GetMergeKeyValues(curLeftOpNode, leftOpKeys[0], false);
                    if (leftOpKeys[1] == null) {
                        // we don't have merge keys, we have to match IDs, so we remove nodes without IDs
                        XmlTools.RemoveNode(curLeftOpNode);
                        iCountRightOpAndResultNodes--;
                    }
                }
                // Start index: i + 1 in duplicate mode, where leftOp is the result list itself;
                // otherwise 0, so every result child is compared.
                for (iCountRightOpAndResultNodeCount = mode == PpXmlProcessingMode.MERGE_DUPLICATE_KEYS ? iCountLeftOpNodes + 1 : 0;
                    iCountRightOpAndResultNodeCount < iCountRightOpAndResultNodes;
                    iCountRightOpAndResultNodeCount++)
                {
                    // Any exception while comparing or merging one pair is swallowed, including
                    // the XmlException below for an unknown element name, and the scan moves on to
                    // the next result child.
                    try
                    {
                        curRightOpAndResultNode = rightOpAndResult.ChildNodes[iCountRightOpAndResultNodeCount];
                        if (!XmlTools.HasAttribute(curRightOpAndResultNode, "id"))
                            XmlTools.RemoveNode(curRightOpAndResultNode); // SHOULD NOT HAPPEN, already removed in ValidateAndRepairNode
                        // A pair becomes a candidate only when element name and id agree; every
                        // other pair falls through with appendNode unchanged.
                        if (curRightOpAndResultNode.Name == curLeftOpNode.Name && curRightOpAndResultNode.Attributes["id"].Value == curLeftOpNode.Attributes["id"].Value)
                        {
                            // we have two nodes of same type with same ID
                            if (curRightOpAndResultNode.Name == "list")
                            {
                                // we have two list nodes with same ID
                                if (!Tools.IsEqual(XmlTools.ExtractMergeKeys(curRightOpAndResultNode), XmlTools.ExtractMergeKeys(curLeftOpNode), true))
                                    // the two list' specified merge keys differ, so don't touch them, we cannot handle this
                                    continue;
                                else
                                    if (MergeListNodes(curLeftOpNode, ref curRightOpAndResultNode, mode, leftOpSources, ref rightOpAndResultSources, ref errorMsg)) // recursion - merge child nodes
                                        appendNode = true;
                            }
                            else if (curRightOpAndResultNode.Name == "item")
                            {
                                // The result item's values for the list's merge keys. The key
                                // names were checked equal to the left list's names above, so both
                                // value arrays line up position by position.
                                rightOpAndResultKeys[1] = XmlTools.GetMergeKeyValues(curRightOpAndResultNode, rightOpAndResultKeys[0], false);
                                if (null == rightOpAndResultKeys[1])
                                {
                                    // invalid node, we don't have merge keys, we have to match IDs, so we remove nodes without IDs
                                    XmlTools.RemoveNode(curRightOpAndResultNode);
                                    iCountRightOpAndResultNodes--;
                                }
                                // Items with the same id but different merge-key values are
                                // separate entries, so the scan goes on; only equal values lead to
                                // merging their children.
                                if (!Tools.IsEqual(leftOpKeys[1], rightOpAndResultKeys[1], true))
                                    continue; // not the same item, so adding is not a problem
                                else if (MergeItemNodes(curLeftOpNode, ref curRightOpAndResultNode, mode, leftOpSources, ref rightOpAndResultSources, ref errorMsg)) // recursion - merge child nodes
                                    appendNode = true;
                            }
                            else if (curRightOpAndResultNode.Name == "info")
                            {
                                if (MergeInfoNodes(curLeftOpNode, ref curRightOpAndResultNode, mode, leftOpSources, ref rightOpAndResultSources, ref errorMsg)) // recursion - merge child nodes
                                    appendNode = true;
                            }
                            else
                                throw new XmlException("invalid XML nodes: " + curRightOpAndResultNode.ToString() + " and " + curLeftOpNode.ToString());
                            // now do what we have to do with the node, depending on what happened with the nodes ;)
                            if (appendNode)
                            {
                                // In MERGE and SUBTRACT, a left child merges into at most one
                                // result child. The match is struck from unmatchedNodes, so
                                // SUBTRACT keeps it, and the scan stops.
                                if (mode == PpXmlProcessingMode.MERGE || mode == PpXmlProcessingMode.SUBTRACT)
                                {
                                    unmatchedNodes.Remove(curRightOpAndResultNode);
                                    break; // we are done withh this node
                                }
                                else if (mode == PpXmlProcessingMode.MERGE_DUPLICATE_KEYS)
                                {
                                    // first we replace the first occurance with the now merged node ...
                                    rightOpAndResult.ReplaceChild(curLeftOpNode, leftOp.ChildNodes[iCountLeftOpNodes]);
                                    // ... then we delete the second occurance
                                    rightOpAndResult.RemoveChild(rightOpAndResult.ChildNodes[iCountRightOpAndResultNodeCount--]);
                                    // Removing the later sibling shifts the following ones down.
                                    // The index was stepped back above and the bound shrinks here,
                                    // so the sibling now in that slot is still visited.
                                    iCountRightOpAndResultNodes--;
                                }
                            }
                        }
                    }
                    catch (Exception) // this should not happen, because the nodes are checked before
                    {
                        // do nothing, go to next node
                    }
                } // right operand child nodes
                // No result child absorbed this left child. MERGE and SUBTRACT both append a deep
                // copy into the result's document, so a left child with no counterpart shows up in
                // the result even when subtracting.
                if (!appendNode)
                {
                    // then append (or do nothing OR REMOVE and continue)
                    switch (mode)
                    {
                        case PpXmlProcessingMode.MERGE:
                        case PpXmlProcessingMode.SUBTRACT:
                            XmlNode appendedNode = rightOpAndResult.AppendChild(rightOpAndResult.OwnerDocument.ImportNode(curLeftOpNode, true));
                            // The copy's src keys still use the left document's numbering; this
                            // rewrites them to result keys and writes src entries for any new
                            // sources.
                            MapAppendedNodeSources(appendedNode, leftOpSources, ref rightOpAndResultSources);
                            break;
                        case PpXmlProcessingMode.MERGE_DUPLICATE_KEYS:
                            // here the nodes have been merged/deleted in the above inner for-loop
                            break;
                    }
                }
            } // left operand child nodes
            // Removes the original result children that no left child matched. Doing this after
            // the loop keeps the indexes used above valid.
            if (mode == PpXmlProcessingMode.SUBTRACT)
                foreach (XmlNode unmatchedNode in unmatchedNodes)
                    XmlTools.RemoveNode(unmatchedNode);
            return true;
        }

        /// <summary>
        /// Merges the children of two item elements that share an id. Children are paired by name
        /// and id only, never by merge-key values, and nested item elements are never paired. If
        /// any child of either item lacks an id, the whole call returns false, possibly after
        /// earlier children were already merged or appended.
        /// </summary>
        private static bool MergeItemNodes(XmlNode leftOp, ref XmlNode rightOpAndResult, PpXmlProcessingMode mode, Dictionary<string, ProfileSource> leftOpSources, ref Dictionary<ProfileSource, string> rightOpAndResultSources, ref List<string> errorMsg)
        {
            if (!XmlTools.HasAttribute(rightOpAndResult, "id") || !XmlTools.HasAttribute(leftOp, "id"))
                return false; // no ID - no node

            // Repeats the id and name precondition, so mismatched items handed in directly are
            // returned untouched.
            if (rightOpAndResult.Name != "item" || leftOp.Name != "item" || rightOpAndResult.Attributes["id"].Value != leftOp.Attributes["id"].Value)
                return false;

            bool appendNode;
            XmlNode curLeftOpNode, curRightOpAndResultNode;
            int curRightOpAndResultNodeCount, nodeCountRightOpAndResult;

            // in SUBTRACT mode, the result's nodes that no left operand's node matches leave the result (the relative complement)
            List<XmlNode> unmatchedNodes = new List<XmlNode>();
            // Same pre-merge snapshot as in MergeListNodes, so in SUBTRACT mode only original
            // children can be swept out.
            foreach (XmlNode resultNode in rightOpAndResult.ChildNodes)
                unmatchedNodes.Add(resultNode);
            for (int iLeftOpNode = 0; iLeftOpNode < leftOp.ChildNodes.Count; iLeftOpNode++)
            {
                appendNode = false;
                // Works on a deep clone, so the merges and appends below never change the left
                // item's own children.
                curLeftOpNode = leftOp.ChildNodes[iLeftOpNode].Clone();
                if (!XmlTools.HasAttribute(curLeftOpNode, "id"))
                    // no ID - no node
                    return false;
                // The bound is taken for each left child, as in MergeListNodes, so children
                // appended earlier are compared as well.
                nodeCountRightOpAndResult = rightOpAndResult.ChildNodes.Count;
                for (curRightOpAndResultNodeCount = 0; curRightOpAndResultNodeCount < nodeCountRightOpAndResult; curRightOpAndResultNodeCount++)
                {
                    try
                    {
                        curRightOpAndResultNode = rightOpAndResult.ChildNodes[curRightOpAndResultNodeCount];
                        if (!XmlTools.HasAttribute(curRightOpAndResultNode, "id"))
                            // no ID - no node
                            return false;

                        // item nodes within an item node must always have the same ID, else continue (as described in the Spec.)
                        if (curRightOpAndResultNode.Name == curLeftOpNode.Name && curRightOpAndResultNode.Name != "item" && curLeftOpNode.Name != "item" && curRightOpAndResultNode.Attributes["id"].Value == curLeftOpNode.Attributes["id"].Value)
                        {
                            // we have two nodes of same type with same ID
                            if (curRightOpAndResultNode.Name == "list")
                            {
                                // we have two list nodes with same ID
                                if (!Tools.IsEqual(XmlTools.ExtractMergeKeys(curRightOpAndResultNode), XmlTools.ExtractMergeKeys(curLeftOpNode), true))
                                    // the two list' specified merge keys differ, so don't touch them, we cannot handle this
                                    continue;
                                else if (MergeListNodes(curLeftOpNode, ref curRightOpAndResultNode, mode, leftOpSources, ref rightOpAndResultSources, ref errorMsg)) // recursion - merge child nodes
                                    appendNode = true;
                            }
                            else if (curRightOpAndResultNode.Name == "info")
                            {
                                if (MergeInfoNodes(curLeftOpNode, ref curRightOpAndResultNode, mode, leftOpSources, ref rightOpAndResultSources, ref errorMsg)) // recursion - merge child nodes
                                    appendNode = true;
                            }
                            else
                            {
                                // A pair with the same name and id that is neither list nor info
                                // (items are excluded above) is dropped from the result, and the
                                // bound shrinks with it.
                                XmlTools.RemoveNode(curRightOpAndResultNode); // the result item node makes not much sense
                                nodeCountRightOpAndResult--;
                            }
                            // now do what we have to do with the node, depending on what happened with the nodes ;)
                            if (appendNode)
                            {
                                // The merged node replaces the node at the current index, which is
                                // normally the same node. It is then struck from unmatchedNodes,
                                // and the scan for this left child ends.
                                if (mode == PpXmlProcessingMode.MERGE || mode == PpXmlProcessingMode.SUBTRACT)
                                {
                                    // replace the node in the result with the merged one
                                    rightOpAndResult.ReplaceChild(curRightOpAndResultNode, rightOpAndResult.ChildNodes[curRightOpAndResultNodeCount]);
                                    unmatchedNodes.Remove(curRightOpAndResultNode);
                                    break;
                                }
                                else if (mode == PpXmlProcessingMode.MERGE_DUPLICATE_KEYS)
                                {
                                    // first we replace the first occurance with the now merged node
                                    rightOpAndResult.ReplaceChild(curLeftOpNode, leftOp.ChildNodes[iLeftOpNode]);
                                    // then we delete the second occurance
                                    rightOpAndResult.RemoveChild(rightOpAndResult.ChildNodes[curRightOpAndResultNodeCount--]);
                                    nodeCountRightOpAndResult--;
                                }
                            }
                        }
                    }
                    catch (Exception) // this should not happen, because the nodes are checked before
                    {
                        // do nothing, go to next node
                    }
                } // right operand child nodes

                // Unmatched left children are appended as deep imports with remapped src keys, in
                // MERGE and in SUBTRACT.
                if (!appendNode)
                {
                    // then append (or do nothing OR REMOVE and continue)
                    switch (mode)
                    {
                        case PpXmlProcessingMode.MERGE:
                        case PpXmlProcessingMode.SUBTRACT:
                            XmlNode appendedNode = rightOpAndResult.AppendChild(rightOpAndResult.OwnerDocument.ImportNode(curLeftOpNode, true));
                            MapAppendedNodeSources(appendedNode, leftOpSources, ref rightOpAndResultSources);
                            break;
                        case PpXmlProcessingMode.MERGE_DUPLICATE_KEYS:
                            // here the nodes have been merged/deleted in the above inner for-loop
                            break;
                    }
                }
            } // left operand child nodes
            // SUBTRACT sweep of the original children that stayed unmatched.
            if (mode == PpXmlProcessingMode.SUBTRACT)
                foreach (XmlNode unmatchedNode in unmatchedNodes)
                    XmlTools.RemoveNode(unmatchedNode);
            return true;
        }

        /// <summary>
        /// Merges two info elements that hold value children. Both must be named info, carry an id,
        /// and have only value children with a src attribute, plus a mergemode that parses and is
        /// valid. A bad mergemode throws XmlException; the other failures return false. The ids and
        /// mergemodes must then be equal. Each left value is cloned, remapped to result keys and
        /// combined with the result's values through MergeValueNodes, and whatever is left over is
        /// appended. On any later exception, the result's values and the new table entries are
        /// rolled back.
        /// </summary>
        private static bool MergeInfoNodes(XmlNode leftOp, ref XmlNode rightOpAndResult, PpXmlProcessingMode mode, Dictionary<string, ProfileSource> leftOpSources, ref Dictionary<ProfileSource, string> rightOpAndResultSources, ref List<string> errorMsg)
        {
            // Original reference, assigned back to the ref parameter at the end of a successful
            // merge.
            XmlNode tmp = rightOpAndResult;
            // Serialized children kept for rollback; restoring InnerXml rebuilds the result's
            // value nodes as they were before this call.
            string unmergedValues = rightOpAndResult.InnerXml;

            PpMergeMode[] mergeModeType = new PpMergeMode[2];
            XmlNode[] curOpNode = new XmlNode[] { leftOp, rightOpAndResult };
            // Both operands go through the same checks, index 0 for the left one and index 1 for
            // the result, and mergeModeType keeps their modes in that order.
            for (int iCountOpNode = 0; iCountOpNode < 2; iCountOpNode++)
            {
                if (curOpNode[iCountOpNode].LocalName != "info")
                    return false;
                if (!XmlTools.HasAttribute(curOpNode[iCountOpNode], "id"))
                    return false;
                if (!curOpNode[iCountOpNode].HasChildNodes)
                    return false;
                foreach (XmlNode curPeerValueNode in curOpNode[iCountOpNode])
                {
                    if (curPeerValueNode.LocalName != "value")
                        return false;
                    if (!XmlTools.HasAttribute(curPeerValueNode, "src"))
                        return false;
                }
                try
                {
                    // A missing mergemode attribute also ends in the catch and becomes an
                    // XmlException. That exception is thrown outside the rollback try below, so it
                    // leaves MergeInfoNodes unhandled.
                    int intMergeMode = int.Parse(curOpNode[iCountOpNode].Attributes["mergemode"].Value);
                    if (PpConverter.IsValidMergeMode(intMergeMode))
                        mergeModeType[iCountOpNode] = (PpMergeMode)intMergeMode;
                    else
                        throw new Exception();
                }
                catch (Exception)
                {
                    throw new XmlException("invalid merge mode in XML node: " + curOpNode[iCountOpNode].ToString());
                }
            }

            if (rightOpAndResult.Attributes["id"].Value != leftOp.Attributes["id"].Value)
                // infos do not have the same ID, so the content is not the same, we cannot merge them
                return false;
            if (mergeModeType[0] != mergeModeType[1])
                // infos do not have the same mergemode, adding is too dangerous
                return false;
            // MERGE_KEY infos must hold exactly one value on each side, and both values must have
            // the same text; otherwise nothing is merged and false is returned.
            if (mergeModeType[0] == PpMergeMode.MERGE_KEY)
            {
                if (leftOp.ChildNodes.Count != 1 || rightOpAndResult.ChildNodes.Count != 1)
                {
                    return false;
                }
                // An empty value element gets an empty text child, so the comparison below and
                // later writes to FirstChild.Value have a node to work on.
                if (leftOp.ChildNodes[0].FirstChild == null)
                {
                    leftOp.ChildNodes[0].AppendChild(leftOp.OwnerDocument.CreateTextNode(""));
                }
                if (rightOpAndResult.ChildNodes[0].FirstChild == null)
                {
                    rightOpAndResult.ChildNodes[0].AppendChild(rightOpAndResult.OwnerDocument.CreateTextNode(""));
                }
                if (leftOp.ChildNodes[0].FirstChild.Value != rightOpAndResult.ChildNodes[0].FirstChild.Value)
                {
                    // different merge keys, according to specs, so return, we can't and (with integrity of the sync service in mind) don't want to do anything
                    return false;
                }
            }
            // Last-in-first-out work list of left value pieces still to be placed; MergeValueNodes
            // may split one left value into several pieces, and they are pushed here.
            Stack<XmlNode> cloneQueue = new Stack<XmlNode>();
            // Sources that remapping added to the result table during this call; they are used to
            // write new src entries, or removed again on failure.
            List<ProfileSource> addedSources = new List<ProfileSource>();
            try
            {
                // fix sources so they don't intersect
                foreach (XmlNode curPeerValueNode in leftOp.ChildNodes)
                {
                    XmlNode clone = curPeerValueNode.Clone();
                    cloneQueue.Push(clone);

                    // Rewrites the clone's src keys into result numbering before any comparison,
                    // so the set operations in MergeValueNodes compare keys of the same numbering.
                    MapSourceKeys(clone, leftOpSources, ref rightOpAndResultSources, addedSources);

                    // merge or subtract "same info" nodes
                    for (int cloneCount = 0; cloneCount < rightOpAndResult.ChildNodes.Count; cloneCount++)
                    {
                        XmlNode rightOpAndResultChild = rightOpAndResult.ChildNodes[cloneCount];
                        List<XmlNode> returnNodes = null;
                        // Takes the top piece; if the merge fails, the piece is pushed back and
                        // tried against the next result value.
                        XmlNode leftOpChild = cloneQueue.Pop();
                        // May rewrite the src of the result value or remove it from the info, and
                        // returns the left pieces that still need a place.
                        bool mergeResult = MergeValueNodes(leftOpChild, ref rightOpAndResultChild, mode, mergeModeType[0], out returnNodes, ref errorMsg);
                        // After a successful merge the scan restarts at the first result value,
                        // because result values may have been removed or rewritten. When the stack
                        // is empty, the left value has been fully absorbed.
                        if (mergeResult)
                        {
                            foreach (XmlNode cloneNode in returnNodes)
                            {
                                cloneQueue.Push(cloneNode);
                            }
                            if (cloneQueue.Count <= 0)
                            {
                                cloneCount = -1;
                                break;
                            }
                            // -1 plus the loop increment makes the next pass start at index 0.
                            cloneCount = -1;
                        }
                        else
                        {
                            // not merged, so keep the node for the next value node
                            cloneQueue.Push(leftOpChild);
                        }
                    }

                    // add the remaining one nodes (nodes that havn't been merged or modified)
                    while (cloneQueue.Count != 0)
                    {
                        // Leftover pieces are deep-imported and appended as separate value nodes
                        // of the result info.
                        rightOpAndResult.AppendChild(rightOpAndResult.OwnerDocument.ImportNode(cloneQueue.Pop(), true));
                    }
                }

                // add missing sources ("update sources" mode)
                AddSourceNodes(rightOpAndResult.OwnerDocument, addedSources, ref rightOpAndResultSources);
                rightOpAndResult = tmp;
            }
            catch (Exception e)
            {
                // Rollback: the source table entries added in this call are removed, and the value
                // nodes are restored from the saved XML.
                foreach (ProfileSource addedSource in addedSources)
                {
                    rightOpAndResultSources.Remove(addedSource);
                }
                rightOpAndResult.InnerXml = unmergedValues;
                // The exception text goes to errorMsg and the call reports false. A MERGE_KEY
                // value conflict or a parse error in MergeValueNodes therefore ends up as a
                // message, not an exception.
                errorMsg.Add(e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Maps the src keys of a left operand's value node to the keys of the same sources in the result. A source that the result
        /// lacks gets a new key and is added to addedSources.
        /// </summary>
        private static void MapSourceKeys(XmlNode valueNode, Dictionary<string, ProfileSource> leftOpSources, ref Dictionary<ProfileSource, string> rightOpAndResultSources, List<ProfileSource> addedSources)
        {
            // Left src keys, split on the protocol's list separator. Each key must exist in
            // leftOpSources, else the lookup below throws KeyNotFoundException.
            string[] leftOpMaps = valueNode.Attributes["src"].Value.Split(PpProtocolCodec.SeperatorForList.ToCharArray());
            string[] rightOpMaps = new string[leftOpMaps.Length];

            for (int count = 0; count < leftOpMaps.Length; count++)
            {
                ProfileSource leftOpSource = leftOpSources[leftOpMaps[count]];
                // Snapshot of the result's sources so Tools.IndexOf can search them by Guid. The
                // dictionary may gain an entry inside this loop, so the snapshot is taken again
                // for each key.
                ProfileSource[] keys = new ProfileSource[rightOpAndResultSources.Count];
                rightOpAndResultSources.Keys.CopyTo(keys, 0);
                int indexOfCompareSource;
                string newKey;

                if (-1 == (indexOfCompareSource = Tools.IndexOf(keys, leftOpSource.Guid)))
                {
                    // A source the result lacks gets the smallest positive integer not yet used as
                    // a key: existing keys 1, 2 and 4 give 3, and an empty table gives 1. Every
                    // existing key must therefore parse as an int.
                    int[] curKeys = new int[rightOpAndResultSources.Count];
                    int i = 0;
                    foreach (string curKey in rightOpAndResultSources.Values)
                    {
                        curKeys[i++] = int.Parse(curKey);
                    }
                    Array.Sort(curKeys);
                    int keyNumber;
                    for (keyNumber = 1; -1 != Array.IndexOf(curKeys, keyNumber); keyNumber++);
                    newKey = keyNumber.ToString();

                    // Registers the key at once, so the same source in this value node or a later
                    // one reuses it instead of getting another key.
                    rightOpAndResultSources[leftOpSource] = newKey;
                    addedSources.Add(leftOpSource);
                }
                else
                {
                    newKey = rightOpAndResultSources[keys[indexOfCompareSource]];
                }
                rightOpMaps[count] = newKey;
            }
            // Keys are stored sorted as strings, so 10 sorts before 2; src lists are rebuilt in
            // this sorted form throughout the merge.
            Array.Sort(rightOpMaps);
            valueNode.Attributes["src"].Value = String.Join(PpProtocolCodec.SeperatorForList, rightOpMaps);
        }

        /// <summary>Adds the sources that the mapping added to the result's sources node ("update sources" mode).</summary>
        private static void AddSourceNodes(XmlDocument resultDoc, List<ProfileSource> addedSources, ref Dictionary<ProfileSource, string> rightOpAndResultSources)
        {
            // For each added source, appends one src element with its key, version and Guid text
            // to the first child of the document element, which is the sources element. The key
            // must already be in the dictionary, or the lookup throws.
            foreach (ProfileSource addedSource in addedSources)
            {
                XmlElement sourceElement = resultDoc.CreateElement("src");
                sourceElement.SetAttribute("key", resultDoc.NamespaceURI, rightOpAndResultSources[addedSource]);
                sourceElement.SetAttribute("ver", resultDoc.NamespaceURI, addedSource.Version.ToString());
                sourceElement.AppendChild(resultDoc.CreateTextNode(addedSource.Guid.ToString()));
                resultDoc.DocumentElement.ChildNodes[0].AppendChild(sourceElement);
            }
        }

        /// <summary>Maps the src keys of the value nodes of a left operand's node that was appended to the result, as merged infos are mapped.</summary>
        private static void MapAppendedNodeSources(XmlNode appendedNode, Dictionary<string, ProfileSource> leftOpSources, ref Dictionary<ProfileSource, string> rightOpAndResultSources)
        {
            // Collects new sources across all value descendants, so each source gets one src
            // element, written once after every key has been mapped.
            List<ProfileSource> addedSources = new List<ProfileSource>();
            // The XPath descendant axis finds value elements at any depth under the appended list,
            // item or info.
            foreach (XmlNode valueNode in appendedNode.SelectNodes("descendant::value"))
                MapSourceKeys(valueNode, leftOpSources, ref rightOpAndResultSources, addedSources);
            AddSourceNodes(appendedNode.OwnerDocument, addedSources, ref rightOpAndResultSources);
        }

        /// <summary>
        /// <para>Merges value nodes.</para>
        /// <para>Merging two value nodes is a problem because of their larger amount and different meanings, determined by
        /// their merge mode attribute of their parent node. According to the specs, their map-attribues must always be kept
        /// up to date, to allow keeping track, which profile file and source they belong to, so that changes in profile files
        /// can be determined.</para>
        /// </summary>
        /// <param name="leftOp">Left operand/base node. This node is the one that is/are modified.</param>
        /// <param name="rightOpAndResult">Right operand node and Result/target node. Also the target node.</param>
        /// <param name="mode">Merge mode that determines the meaning of the merge process. If mode is MERGE_DUPLICATE_KEYS, leftOpNode is ignored.</param>
        /// <param name="mergeMode">Merge mode atribute of the merging nodes.</param>
        /// <param name="returnNodes">Reference to a queue (empty once the method has finished) that holds the rightOp node(s) and the leftOp node(s).</param>
        /// <returns>True if no error occured.</returns>
        private static bool MergeValueNodes(XmlNode leftOp, ref XmlNode rightOpAndResult, PpXmlProcessingMode mode, PpMergeMode mergeMode, out List<XmlNode> returnNodes, ref List<string> errorMsg)
        {
            // Returns true when the left node was absorbed or reshaped; returnNodes then holds the
            // left pieces that still need a place, and it is empty when nothing is left. Returns
            // false, with the unchanged left node in returnNodes, when the two nodes do not
            // interact. The result node may get a new src list or be removed from its parent.
            returnNodes = new List<XmlNode>();
            // analyse nodes
            string[] contents = new string[] {"",""};
            XmlNode[] nodes = new XmlNode[] { leftOp, rightOpAndResult };
            string[][] maps = new string[2][];

            for(int i = 0; i < 2; i++)
            {
                // A value element may be empty, which leaves its content empty, or hold exactly
                // one text node; anything else throws PpException.
                if (nodes[i].ChildNodes.Count >= 1)
                {
                    if (nodes[i].ChildNodes.Count == 1 && nodes[i].FirstChild.NodeType == XmlNodeType.Text)
                    {
                        contents[i] = nodes[i].FirstChild.Value;
                    }
                    else
                    {
                        throw new PpException("Value element must not have child nodes other than a text value");
                    }
                }
                // src keys of both sides; when called from MergeInfoNodes the left keys are
                // already in result numbering.
                maps[i] = nodes[i].Attributes["src"].Value.Split(PpProtocolCodec.SeperatorForList.ToCharArray());
            }
            String leftContent = contents[0], rightContent = contents[1];
            contents = null;
            String[] leftMaps = maps[0], rightMaps = maps[1];
            maps = null;
            nodes = null;
            bool numeric = false;
            int leftNum = 0, rightNum = 0;
            double leftDouble = 0, rightDouble = 0;
            bool leftBool = false, rightBool = false;
            
            // Numeric and boolean modes parse both contents first; any parse failure is thrown
            // again as a PpException that names both nodes.
            try
            {
                switch (mergeMode)
                {
                    case PpMergeMode.ADD_KEY:
                    case PpMergeMode.PLUS_KEY:
                    case PpMergeMode.MULTIPLY_KEY:
                    case PpMergeMode.INTERSECT_KEY:
                        // we expect integral numbers, don't want to bother with localization here
                        if (-1 != leftContent.IndexOf(".") || -1 != rightContent.IndexOf("."))
                        {
                            // we expect floating point numbers
                            numeric = true;
                            // A dot in either content switches both to double parsing with the
                            // invariant culture, so left 1.5 and right 2 are read as 1.5 and 2.0.
                            leftDouble = double.Parse(leftContent, CultureInfo.InvariantCulture);
                            rightDouble = double.Parse(rightContent, CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            numeric = false;
                            // With no dot on either side both contents must parse as int, using
                            // the current culture.
                            leftNum = int.Parse(leftContent);
                            rightNum = int.Parse(rightContent);
                        }
                        break;
                    case PpMergeMode.AND_KEY:
                    case PpMergeMode.OR_KEY:
                    case PpMergeMode.XOR_KEY:
                        // we expect "true" or "false" as a boolean
                        rightBool = bool.Parse(rightContent);
                        leftBool = bool.Parse(leftContent);
                        break;
                }
            }
            catch (Exception e)
            {
                throw new PpException("Error occurred when parsing values from VALUE nodes " + leftOp.ToString() + " and " + rightOpAndResult.ToString() + ". Exception: " + e.ToString());
            }

            // MERGE_KEY and UNION_KEY compare only the text. With equal text, MERGE and duplicate
            // folding unite the src lists on the result node and absorb the left node. In
            // SUBTRACT, the left node survives with only the keys it has beyond the result's, or
            // is absorbed when none remain. With different text, MERGE_KEY throws and UNION_KEY
            // hands the left node back unchanged.
            if (mergeMode == PpMergeMode.MERGE_KEY || mergeMode == PpMergeMode.UNION_KEY)
            {
                // content differs with the same merge key (no matter which one)
                // merging would create ambigious information
                if (leftContent == rightContent)
                {
                    if (mode == PpXmlProcessingMode.MERGE || mode == PpXmlProcessingMode.MERGE_DUPLICATE_KEYS)
                    {
                        string[] source = Tools.Union(rightMaps, leftMaps);
                        Array.Sort(source);
                        rightOpAndResult.Attributes["src"].Value = String.Join(PpProtocolCodec.SeperatorForList, source);
                        // Setting the local to null only drops this method's reference.
                        // returnNodes stays empty, which tells MergeInfoNodes the left value was
                        // absorbed.
                        leftOp = null;
                    }
                    else if (mode == PpXmlProcessingMode.SUBTRACT)
                    {
                        string[] diff = Tools.BuildRelativeComplement(leftMaps, rightMaps);
                        if (diff.Length == 0)
                        {
                            leftOp = null;
                        }
                        else
                        {
                            Array.Sort(diff);
                            leftOp.Attributes["src"].Value = String.Join(PpProtocolCodec.SeperatorForList, diff);
                            returnNodes.Add(leftOp);
                        }
                    }
                    return true;
                }
                else
                {
                    if (mergeMode == PpMergeMode.MERGE_KEY)
                    {
                        throw new PpException("Value nodes cannot be merged, because their MergeMode is MERGE_KEY, but their values differ");
                    }
                }
                returnNodes.Add(leftOp); // KEY_UNION mode
                return false;
            }
            else if (mergeMode == PpMergeMode.UNION)
            {
                // UNION keeps one node per distinct text. Equal text combines the src lists
                // through Tools.Combine and absorbs the left node; in SUBTRACT it is absorbed too,
                // without any change to the result. Different text hands the left node back, so it
                // is compared further or appended.
                if (leftContent == rightContent)
                {
                    if (mode == PpXmlProcessingMode.MERGE || mode == PpXmlProcessingMode.MERGE_DUPLICATE_KEYS)
                    {
                        string[] source = Tools.Combine(leftMaps, rightMaps);
                        Array.Sort(source);
                        rightOpAndResult.Attributes["src"].Value = String.Join(PpProtocolCodec.SeperatorForList, source);
                        leftOp = null;
                    }
                    return true;
                }
                else
                {
                    returnNodes.Add(leftOp); // UNION mode
                    return false;
                }
                    
            }

            // see specs 6.1.1
            string[] intersection = Tools.Intersection(leftMaps, rightMaps);
            // For the arithmetic and boolean modes, the source keys both nodes share decide the
            // work; only those keys get a combined value.
            string[] newMaps;
            // Equal text: the result node keeps the keys only one side has, so left src 1;2 and
            // result src 2;3 leave the result with 1;3, and it is removed when both src lists are
            // equal. With no shared keys the left node is absorbed here; otherwise the shared keys
            // are combined below.
            if (leftContent == rightContent)
            {
                string[] diff1 = Tools.BuildRelativeComplement(leftMaps, intersection),
                        diff2 = Tools.BuildRelativeComplement(rightMaps, intersection);
                newMaps = Tools.Union(diff1, diff2);
                if (newMaps.Length != 0)
                {
                    // add nodes with the content but other map
                    Array.Sort(newMaps);
                    rightOpAndResult.Attributes["src"].Value = String.Join(PpProtocolCodec.SeperatorForList, newMaps);
                }
                else
                {
                    // remove rightOpAndResult completely, because it is identical with leftOp
                    XmlTools.RemoveNode(rightOpAndResult);
                }
                if (intersection.Length == 0)
                    return true;
            }
            else
            {
                if (intersection.Length != 0)
                {

                    // Different text with shared sources: the result node keeps only those of its
                    // keys that the left node lacks, or is removed when none remain.
                    newMaps = Tools.BuildRelativeComplement(rightMaps, leftMaps);
                    if (newMaps.Length != 0)
                    {
                        Array.Sort(newMaps);
                        rightOpAndResult.Attributes["src"].Value = String.Join(PpProtocolCodec.SeperatorForList, newMaps);
                    }
                    else
                    {
                        XmlTools.RemoveNode(rightOpAndResult);
                    }
                    // Left keys outside the intersection keep the left text in a separate clone
                    // that goes back to the caller, so those sources keep their own value.
                    newMaps = Tools.BuildRelativeComplement(leftMaps, intersection);
                    if (newMaps.Length != 0)
                    {
                        // clone the left operand node into the queue to add the node(s) (with other content) that will be returned in the queue
                        XmlNode clone = leftOp.Clone();
                        Array.Sort(newMaps);
                        clone.Attributes["src"].Value = String.Join(PpProtocolCodec.SeperatorForList, newMaps);
                        returnNodes.Add(clone);
                    }
                }
                else
                {
                    // Different text and no shared source: the nodes are unrelated, so the left
                    // node goes back unchanged.
                    returnNodes.Add(leftOp);
                    return false;
                }
            }
            // The left node is narrowed to the shared keys, and its text becomes the combination
            // of both values; it is returned so MergeInfoNodes can place it among the remaining
            // result values. ADD_KEY example: left 2 with src 1;2 and result 5 with src 2;3 end as
            // result 5 for key 3, a clone 2 for key 1, and left 7 for key 2.
            if (intersection.Length != 0)
            {
                Array.Sort(intersection);
                leftOp.Attributes["src"].Value = String.Join(PpProtocolCodec.SeperatorForList, intersection);
                if (mode == PpXmlProcessingMode.MERGE || mode == PpXmlProcessingMode.MERGE_DUPLICATE_KEYS)
                {
                    // ADD_KEY and MULTIPLY_KEY store the plain sum or product; in the double case
                    // it is formatted with the invariant culture.
                    if (mergeMode == PpMergeMode.ADD_KEY)
                    {
                        leftOp.FirstChild.Value = numeric ? String.Format(CultureInfo.InvariantCulture, "{0}", leftDouble + rightDouble) : String.Format("{0}", leftNum + rightNum);
                    }
                    else if (mergeMode == PpMergeMode.MULTIPLY_KEY)
                    {
                        leftOp.FirstChild.Value = numeric ? String.Format(CultureInfo.InvariantCulture, "{0}", leftDouble * rightDouble) : String.Format("{0}", leftNum * rightNum);
                    }
                    else if (mergeMode == PpMergeMode.PLUS_KEY)
                    {
                        // PLUS_KEY adds but clamps at zero: 3 and -5 give 0 rather than -2.
                        if (numeric)
                        {
                            double sum = leftDouble + rightDouble;
                            leftOp.FirstChild.Value = sum > 0 ? String.Format(CultureInfo.InvariantCulture, "{0}", sum) : "0";
                        }
                        else
                        {
                            int sum = leftNum + rightNum;
                            leftOp.FirstChild.Value = sum > 0 ? String.Format("{0}", sum) : "0";
                        }
                    }
                    else if (mergeMode == PpMergeMode.INTERSECT_KEY)
                    {
                        // INTERSECT_KEY multiplies but writes 1 when the product is zero or below:
                        // 4 and 0 give 1.
                        if (numeric)
                        {
                            double sum = leftDouble * rightDouble;
                            leftOp.FirstChild.Value = sum > 0 ? String.Format(CultureInfo.InvariantCulture, "{0}", sum) : "1";
                        }
                        else
                        {
                            int sum = leftNum * rightNum;
                            leftOp.FirstChild.Value = sum > 0 ? String.Format("{0}", sum) : "1";
                        }
                    }
                    else if (mergeMode == PpMergeMode.AND_KEY)
                    {
                        // Boolean results are written through String.Format, so they read True or
                        // False.
                        leftOp.FirstChild.Value = String.Format("{0}", (leftBool) && (rightBool));
                    }
                    if (mergeMode == PpMergeMode.OR_KEY)
                    {
                        leftOp.FirstChild.Value = String.Format("{0}", (leftBool) || (rightBool));
                    }
                    if (mergeMode == PpMergeMode.XOR_KEY)
                    {
                        leftOp.FirstChild.Value = String.Format("{0}", (leftBool) ^ (rightBool));
                    }
                }
                else if (mode == PpXmlProcessingMode.SUBTRACT)
                {
                    // SUBTRACT applies the inverse operation. ADD_KEY subtracts; MULTIPLY_KEY
                    // divides, with integer division for ints, so 7 and 2 give 3, and an int zero
                    // on the right throws DivideByZeroException, which MergeInfoNodes turns into a
                    // message. Boolean modes leave the left text unchanged.
                    if (mergeMode == PpMergeMode.ADD_KEY)
                    {
                        leftOp.FirstChild.Value = numeric ? String.Format(CultureInfo.InvariantCulture, "{0}", leftDouble - rightDouble) : String.Format("{0}", leftNum - rightNum);
                    }
                    else if (mergeMode == PpMergeMode.MULTIPLY_KEY)
                    {
                        leftOp.FirstChild.Value = numeric ? String.Format(CultureInfo.InvariantCulture, "{0}", leftDouble / rightDouble) : String.Format("{0}", leftNum / rightNum);
                    }
                    else if (mergeMode == PpMergeMode.PLUS_KEY)
                    {
                        // PLUS_KEY subtraction stops at zero: 3 minus 5 gives 0, and 5 minus 3
                        // gives 2.
                        if (numeric)
                        {
                            leftOp.FirstChild.Value = leftDouble > rightDouble ? String.Format(CultureInfo.InvariantCulture, "{0}", leftDouble - rightDouble) : "0";
                        }
                        else
                        {
                            leftOp.FirstChild.Value = leftNum > rightNum ? String.Format("{0}", leftNum - rightNum) : "0";
                        }
                    }
                    else if (mergeMode == PpMergeMode.INTERSECT_KEY)
                    {
                        // INTERSECT_KEY divides only when the left value is larger and writes 1
                        // otherwise: 6 and 3 give 2, and 2 and 3 give 1.
                        if (numeric)
                        {
                            leftOp.FirstChild.Value = leftDouble > rightDouble ? String.Format(CultureInfo.InvariantCulture, "{0}", leftDouble / rightDouble) : "1";
                        }
                        else
                        {
                            leftOp.FirstChild.Value = leftNum > rightNum ? String.Format("{0}", leftNum / rightNum) : "1";
                        }
                    }
                } // end intersection of sources non-empty
            }

            // Returned with true so MergeInfoNodes compares it again with the remaining result
            // values.
            returnNodes.Add(leftOp);
            return true;
        }

        /// <summary>
        /// Sends a node to its repair method by element name. Any other name throws
        /// ArgumentException, which ValidateAndRepairListNode does not catch, so an unexpected
        /// element under a list ends validation with that exception.
        /// </summary>
        private static bool ValidateAndRepairNode(ref XmlNode xmlNode, ref Dictionary<string, ProfileSource> dictSources, ref List<string> errorMsg)
        {
            if (xmlNode.Name.Equals("info"))
                return ValidateAndRepairInfoNode(ref xmlNode, ref dictSources, ref errorMsg);
            else if (xmlNode.Name.Equals("item"))
                return ValidateAndRepairItemNode(ref xmlNode, ref dictSources, ref errorMsg);
            else if (xmlNode.Name.Equals("list"))
                return ValidateAndRepairListNode(ref xmlNode, ref dictSources, ref errorMsg);
            else if (xmlNode.Name.Equals("sources"))
                return ValidateAndRepairSourcesNode(ref xmlNode, ref errorMsg);
            throw new ArgumentException("Invalid Node Type \"" + xmlNode.Name + "\"");
        }

        /// <summary>
        /// Repairs each child in place. Children that fail repair, or lack values for the list's
        /// merge keys, are dropped. A later child whose key values repeat an earlier one is folded
        /// into it or dropped, depending on Config.MergeDuplicateKeys. Returns false with a message
        /// when the list has no children, before or after repair.
        /// </summary>
        private static bool ValidateAndRepairListNode(ref XmlNode listNode, ref Dictionary<string, ProfileSource> dictSources, ref List<string> errorMsg)
        {
            // The only repair method that creates errorMsg when it is null; the others add to it
            // directly.
            if (errorMsg == null)
                errorMsg = new List<string>();
            if (listNode.Name != "list")
                throw new ArgumentException("Node is not a list node");
            if (!listNode.HasChildNodes)
            {
                // A list whose parent is the document node itself is reported as the root.
                if (listNode.ParentNode.NodeType != XmlNodeType.Document)
                    errorMsg.Add("List node must have at least one child node: " + listNode.OuterXml);
                else
                    errorMsg.Add("Root node must have at least one child node: " + listNode.OuterXml);
                return false;
            }
            string[] mergeKeys = XmlTools.ExtractMergeKeys(listNode), curMergeKeyValues = null;
            // Pairs of child position and merge-key values for the children kept so far. Children
            // are removed only at the current index, which lies after every stored position, so
            // the stored positions stay valid.
            List<object[]> mergeProcessedNodes = new List<object[]>(listNode.ChildNodes.Count);
            for (int i = 0; i < listNode.ChildNodes.Count; i++)
            {
                XmlNode curNode = listNode.ChildNodes[i];
                if (!ValidateAndRepairNode(ref curNode, ref dictSources, ref errorMsg))
                {
                    // Removing at i and stepping i back makes the next child, now shifted into
                    // slot i, the next one checked.
                    XmlTools.RemoveNode(listNode.ChildNodes[i--]);
                }
                else
                {
                    listNode.ReplaceChild(curNode, listNode.ChildNodes[i]); // replace with repaired node
                    // Null means the child lacks a value for one of the list's merge keys, and the
                    // child is dropped.
                    if (null == (curMergeKeyValues = XmlTools.GetMergeKeyValues(listNode.ChildNodes[i], mergeKeys, false)))
                    {
                        // invalid node at position i, no keys
                        errorMsg.Add("Removing child node because it misses a merge key: " + listNode.ChildNodes[i].OuterXml);
                        XmlTools.RemoveNode(listNode.ChildNodes[i--]);
                    }
                    else
                    {
                        bool duplicateFound = false;
                        for (int j = 0; j < mergeProcessedNodes.Count; j++)
                        {
                            // A kept child with the same key values makes this child a duplicate
                            // of it.
                            if (Tools.IsEqual((String[])mergeProcessedNodes[j][1], curMergeKeyValues, false))
                            {
                                int posOfDuplicate = (int)mergeProcessedNodes[j][0];
                                // With Config.MergeDuplicateKeys, the later child is merged into
                                // the earlier one through AddNodes, and the merged node is put
                                // back in the earlier slot. In both branches the later child is
                                // removed afterwards.
                                if (Config.MergeDuplicateKeys)
                                {
                                    // just merge both nodes to one
                                    if (mergeKeys != null)
                                        errorMsg.Add("Duplicate merge keys [" + String.Join("; ", mergeKeys) + "] found. Merging " + curNode.Name + " nodes: " + listNode.ChildNodes[posOfDuplicate].OuterXml + " and " + listNode.ChildNodes[i].OuterXml);
                                    else
                                        errorMsg.Add("Duplicate list child nodes found (No merge keys were specified, so the combination of id attribute and node type must be unique). Merging nodes: " + listNode.ChildNodes[posOfDuplicate].OuterXml + " and " + listNode.ChildNodes[i].OuterXml);
                                    XmlNode result = listNode.ChildNodes[posOfDuplicate];
                                    // Inverted to source-to-key, the direction AddNodes takes for
                                    // the result table; it is rebuilt for every duplicate, and
                                    // entries AddNodes adds to it do not reach dictSources.
                                    Dictionary<ProfileSource, string> dictSourcesResult = new Dictionary<ProfileSource,string>(dictSources.Count);
                                    foreach (KeyValuePair<string, ProfileSource> contributer in dictSources)
                                    {
                                        dictSourcesResult.Add(contributer.Value, contributer.Key);
                                    }
                                    AddNodes(listNode.ChildNodes[i], ref result, ref dictSourcesResult, ref errorMsg);
                                    listNode.ReplaceChild(result, listNode.ChildNodes[posOfDuplicate]); // replace with merged node
                                }
                                else
                                {
                                    // just remove the later occurrence of the node
                                    if (mergeKeys != null)
                                        errorMsg.Add("Duplicate merge keys [" + String.Join("; ", mergeKeys) + "] found. Deleting " + curNode.Name + " node: " + listNode.ChildNodes[posOfDuplicate].OuterXml);
                                    else
                                        errorMsg.Add("Duplicate " + curNode.Name + " nodes found (No merge keys were specified). Deleting " + curNode.Name + " node: " + listNode.ChildNodes[posOfDuplicate].OuterXml);
                                }
                                // The later duplicate is removed in both branches, after the merge
                                // or after the message.
                                XmlTools.RemoveNode(listNode.ChildNodes[i--]);
                                duplicateFound = true;
                                break;
                            }
                        }
                        // this node has not been validated before, so we must add it to mergeProcessedNodes
                        if (!duplicateFound)
                            mergeProcessedNodes.Add(new object[] { i, curMergeKeyValues });
                    }
                }
            }
            // Repairs may have removed every child.
            if (!listNode.HasChildNodes)
            {
                if (listNode.ParentNode.NodeType != XmlNodeType.Document)
                    errorMsg.Add("List node must have at least one child node: " + listNode.OuterXml);
                else
                    errorMsg.Add("Root node must have at least one child node: " + listNode.OuterXml);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same repair scheme as ValidateAndRepairListNode, applied to an item's children, which
        /// must be info or list elements. Duplicates are found with no key names passed, so item
        /// children are not compared by a merge-key list. The item needs an id and at least one
        /// child, before and after repair.
        /// </summary>
        private static bool ValidateAndRepairItemNode(ref XmlNode itemNode, ref Dictionary<string, ProfileSource> dictSources, ref List<string> errorMsg)
        {
            if (itemNode.Name != "item")
                throw new ArgumentException("Node is not an item node");
            if (!itemNode.HasChildNodes)
            {
                errorMsg.Add("Item node must have at least one child node: " + itemNode.OuterXml);
                return false;
            }
            if (!XmlTools.HasAttribute(itemNode, "id"))
            {
                errorMsg.Add("Item node does not have the \"id\" attribute: " + itemNode.OuterXml);
                return false;
            }
            string[] curChildNodeMergeKeys = null;
            List<object[]> mergeProcessedNodes = new List<object[]>(itemNode.ChildNodes.Count);
            for (int i = 0; i < itemNode.ChildNodes.Count; i++)
            {
                XmlNode curChildNode = itemNode.ChildNodes[i];
                // Any other child, including a nested item or a bare value, is removed with a
                // message.
                if (!curChildNode.Name.Equals("info") && !curChildNode.Name.Equals("list"))
                {
                    // this is an item node, so the child node MUST be an info OR a list node
                    errorMsg.Add("Item nodes must only have child nodes of type info or list. Removing node: " + curChildNode.OuterXml);
                    XmlTools.RemoveNode(itemNode.ChildNodes[i--]);
                }
                else if (!ValidateAndRepairNode(ref curChildNode, ref dictSources, ref errorMsg))
                {
                    XmlTools.RemoveNode(itemNode.ChildNodes[i--]);
                }
                else
                {
                    itemNode.ReplaceChild(curChildNode, itemNode.ChildNodes[i]); // replace with repaired node
                    // No key names are passed for item children; a null result drops the child.
                    if (null == (curChildNodeMergeKeys = XmlTools.GetMergeKeyValues(itemNode.ChildNodes[i], null, false)))
                    {
                        // invalid node at position i, no keys
                        errorMsg.Add("Removing child node because it misses a merge key: " + itemNode.ChildNodes[i].OuterXml);
                        XmlTools.RemoveNode(itemNode.ChildNodes[i--]);
                    }
                    else
                    {
                        bool itemFound = false;
                        for (int j = 0; j < mergeProcessedNodes.Count; j++)
                        {
                            if (Tools.IsEqual((String[])mergeProcessedNodes[j][1], curChildNodeMergeKeys, false))
                            {
                                int itemPos = (int)mergeProcessedNodes[j][0];
                                if (Config.MergeDuplicateKeys)
                                {
                                    // just merge both nodes to one
                                    errorMsg.Add("Duplicate item child nodes found. Merging nodes: " + itemNode.ChildNodes[itemPos].OuterXml + " and " + itemNode.ChildNodes[i].OuterXml);
                                    // Merged like list duplicates: the later child goes into the
                                    // earlier one through AddNodes with the inverted source table,
                                    // and the later one is removed below.
                                    XmlNode result = itemNode.ChildNodes[itemPos];
                                    Dictionary<ProfileSource, string> dictSourcesResult = new Dictionary<ProfileSource, string>(dictSources.Count);
                                    foreach (KeyValuePair<string, ProfileSource> contributer in dictSources)
                                    {
                                        dictSourcesResult.Add(contributer.Value, contributer.Key);
                                    }
                                    AddNodes(itemNode.ChildNodes[i], ref result, ref dictSourcesResult, ref errorMsg);
                                    itemNode.ReplaceChild(result, itemNode.ChildNodes[itemPos]); // replace with merged node
                                }
                                else
                                {
                                    // just remove the later occurrence of the node
                                    errorMsg.Add("Duplicate item child nodes found. Deleting " + curChildNode.Name + " node: " + itemNode.ChildNodes[itemPos].OuterXml);
                                }
                                XmlTools.RemoveNode(itemNode.ChildNodes[i--]);
                                itemFound = true;
                                break;
                            }
                        }
                        // this child node has not been validated before, so we must add it to mergeProcessedNodes
                        if (!itemFound)
                            mergeProcessedNodes.Add(new object[] { i, curChildNodeMergeKeys });
                    }
                }
            }
            if (!itemNode.HasChildNodes)
            {
                errorMsg.Add("Item node must have at least one child node: " + itemNode.OuterXml);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks id and mergemode, rejects an info directly under the document node, limits
        /// MERGE_KEY infos to one value, and gives empty infos and empty values empty content. If
        /// the info's id is a merge key of its nearest list ancestor, its mergemode must equal
        /// Config.MergeKeyMode. Otherwise the mode is rewritten with a message, or, with
        /// Config.AbortOnError, a message is added and XmlException thrown.
        /// </summary>
        private static bool ValidateAndRepairInfoNode(ref XmlNode infoNode, ref Dictionary<string, ProfileSource> dictSources, ref List<string> errorMsg)
        {
            if (infoNode.Name != "info")
                throw new ArgumentException("Node is not an info node");
            if (!XmlTools.HasAttribute(infoNode, "id"))
            {
                errorMsg.Add("Info node does not have the \"id\" attribute: " + infoNode.OuterXml);
                return false;
            }
            if (!XmlTools.HasAttribute(infoNode, "mergemode"))
            {
                errorMsg.Add("Info node does not have the \"mergemode\" attribute: " + infoNode.OuterXml);
                return false;
            }
            try
            {
                // A failed int.Parse and an invalid mode number both end in the catch and give
                // false with a message.
                int intMergeMode = int.Parse(infoNode.Attributes["mergemode"].Value);
                if (!PpConverter.IsValidMergeMode(intMergeMode))
                    throw new Exception();
            }
            catch (Exception)
            {
                errorMsg.Add("Invalid merge mode in info node: " + infoNode.ToString());
                return false;
            }
            if (infoNode.HasChildNodes)
            {
                // Parsed again here; the check above already confirmed that this parse succeeds.
                int intMergeMode = int.Parse(infoNode.Attributes["mergemode"].Value);
                if (intMergeMode == (int)PpMergeMode.MERGE_KEY)
                {
                    // MERGE key info nodes must have only one child
                    if (infoNode.ChildNodes.Count > 1)
                    {
                        errorMsg.Add("Info node with merge mode " + PpMergeMode.MERGE_KEY.ToString() + " must not have more then one child nodes: " + infoNode.OuterXml);
                        return false;
                    }
                }
            }
            if (infoNode.ParentNode.NodeType == XmlNodeType.Document)
            {
                errorMsg.Add("Info node must not be the root node: " + infoNode.ToString());
                return false;
            }
            if (!infoNode.HasChildNodes)
            {
                // An info without values gets one empty value with an empty src, so code that
                // requires at least one value child finds one.
                XmlElement valueElement = infoNode.OwnerDocument.CreateElement("value");
                valueElement.SetAttribute("src", "");
                XmlText valueText = infoNode.OwnerDocument.CreateTextNode("");
                valueElement.AppendChild(valueText);
                infoNode.AppendChild(valueElement);
            }
            foreach (XmlNode valueNode in infoNode.ChildNodes)
            {
                // Each child without content gets an empty text node, so reading FirstChild.Value
                // yields an empty string.
                if (!valueNode.HasChildNodes)
                {
                    XmlText valueText = valueNode.OwnerDocument.CreateTextNode("");
                    valueNode.AppendChild(valueText);
                }
            }

            // Climbs to the nearest ancestor named list; that list's merge keys decide whether
            // this info is a key.
            XmlNode curParentNode = infoNode.ParentNode;
            while (!curParentNode.Name.Equals("list")) // we assume we find a list node at least once
                curParentNode = curParentNode.ParentNode;

            // check if they have to be converted for Config.MergeKeyMode
            string[] mergeKeys = XmlTools.ExtractMergeKeys(curParentNode);
            if (null != mergeKeys)
            {
                foreach (string curMergeKey in mergeKeys)
                {
                    // Example: a list whose merge keys include an info's id, where the info's
                    // mergemode differs from Config.MergeKeyMode, gets that mode rewritten, or
                    // aborts under Config.AbortOnError.
                    if (curMergeKey.Equals(infoNode.Attributes["id"].Value) && (int)Config.MergeKeyMode != int.Parse(infoNode.Attributes["mergemode"].Value))
                    {
                        if (Config.AbortOnError)
                        {
                            errorMsg.Add("Info nodes which are merge keys must always have merge mode " + Config.MergeKeyMode.ToString());
                            throw new XmlException();
                        }
                        else
                        {
                            errorMsg.Add("Changing merge mode of key info node from " + ((PpMergeMode)Int32.Parse(infoNode.Attributes["mergemode"].Value)).ToString() + " to " + Config.MergeKeyMode.ToString());
                            infoNode.Attributes["mergemode"].Value = ((int)Config.MergeKeyMode).ToString();
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Checks that the sources element is the first child of the document element, then removes
        /// src entries that are misnamed, lack a key, or do not hold exactly one non-empty child;
        /// the ver attribute and the Guid text are not checked here. Returns false only when the
        /// position check fails.
        /// </summary>
        private static bool ValidateAndRepairSourcesNode(ref XmlNode sourcesNode, ref List<string> errorMsg)
        {
            if (sourcesNode.Name != "sources")
                throw new ArgumentException("Node is not a sources node");
            try
            {
                // Any exception during the position check, such as a node whose owner document has
                // no document element, counts as a misplaced sources element.
                if (!sourcesNode.OwnerDocument.DocumentElement.ChildNodes[0].Equals(sourcesNode))
                    throw new Exception();
            }
            catch (Exception)
            {
                errorMsg.Add("Sources node must be first child Node of the XML document's root node: " + sourcesNode.ToString());
                return false;
            }
            if (sourcesNode.HasChildNodes)
            {
                // Iterates backwards, so removing an entry never shifts the entries still to be
                // visited.
                for (int i = sourcesNode.ChildNodes.Count - 1; i >= 0; i--)
                {
                    XmlNode sourceNode = sourcesNode.ChildNodes[i];
                    if (!sourceNode.Name.Equals("src"))
                    {
                        errorMsg.Add("Sources contributer node must be named \"src\": " + sourceNode.InnerXml);
                        XmlTools.RemoveNode(sourceNode);
                    }
                    else if (!XmlTools.HasAttribute(sourceNode, "key"))
                    {
                        errorMsg.Add("Sources contributer node must have tag \"key\": " + sourceNode.InnerXml);
                        XmlTools.RemoveNode(sourceNode);
                    }
                    else if (!sourceNode.HasChildNodes)
                    {
                        errorMsg.Add("Sources contributer node must have a value: " + sourceNode.InnerXml);
                        XmlTools.RemoveNode(sourceNode);
                    }
                    else if (sourceNode.ChildNodes.Count != 1)
                    {
                        errorMsg.Add("Sources contributer node must have one child node: " + sourceNode.InnerXml);
                        XmlTools.RemoveNode(sourceNode);
                    }
                    else if (sourceNode.ChildNodes[0].Value.Equals(string.Empty))
                    {
                        errorMsg.Add("Sources contributer node must not have an empty value: " + sourceNode.InnerXml);
                        XmlTools.RemoveNode(sourceNode);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Recursively creates the clean form of a dirty item or list node, so that the clean profile can be stored in a profile file.
        /// </summary>
        /// <param name="dirtyNode">the node who's children are processed and saved in minimum form as child nodes of cleanNode</param>
        /// <param name="cleanNode">the clean node that takes the child nodes of dirtyNode (ref only for recursion speed)</param>
        /// <returns>true if successful</returns>
        private static bool CreateCleanProfileRecursive(XmlNode dirtyNode, ref XmlNode cleanNode)
        {
            // Names are compared without regard to case. An item gives one clean element. A list
            // gives an element named after its id that holds its children's clean forms, with
            // infos directly under the list flattened into it. Any other name leaves cleanNode as
            // passed and returns true.
            if (0 == String.Compare(dirtyNode.Name, "item", true))
            {
                // return list of clean nodes (usually just one, maybe more if contributers contribute different value nodes)
                if (!CreateCleanItemNode(dirtyNode, out cleanNode))
                    return false;
                return true;
            }
            else if (0 == String.Compare(dirtyNode.Name, "list", true))
            {
                // clean the list node itself
                if (!CreateCleanListNode(dirtyNode, out cleanNode))
                    return false;
                // create content of the clean node (clean child nodes of dirty list node are added to clean node itself)
                XmlNode cleanListChild = null;
                foreach (XmlNode dirtyChild in dirtyNode.ChildNodes)
                {
                    // An info that yields no clean element is skipped, and the list does not fail.
                    if (0 == String.Compare(dirtyChild.Name, "info", true))
                    {
                        // an info directly under a list is cleaned as the infos of an item
                        XmlNode[] cleanInfoNodes = null;
                        if (CreateCleanInfoNode(dirtyChild, out cleanInfoNodes))
                            foreach (XmlNode cleanInfoNode in cleanInfoNodes)
                                cleanNode.AppendChild(cleanInfoNode);
                        continue;
                    }
                    // cleanListChild is reused: each call overwrites it with the child's clean
                    // element, and that element is then appended.
                    if (!CreateCleanProfileRecursive(dirtyChild, ref cleanListChild))
                        return false;
                    cleanNode.AppendChild(cleanListChild);
                }
                return true;
            }
            return true;
        }

        /// <summary>
        /// Cleans a list node.
        /// </summary>
        /// <param name="dirtyNode">the dirty node to be cleaned</param>
        /// <param name="cleanNode">the clean node to be saved in the profile file</param>
        /// <returns>true if successful</returns>
        private static bool CreateCleanListNode(XmlNode dirtyNode, out XmlNode cleanNode)
        {
            // The clean element takes the list's id as its name and is created in the dirty
            // document; CreateElement throws XmlException if the id is not a valid XML name.
            string id = dirtyNode.Attributes["id"].Value;
            cleanNode = dirtyNode.OwnerDocument.CreateElement(id);
            return true;
        }

        /// <summary>
        /// Cleans an item node: creates an element named after the item's id that holds the clean forms of its info nodes.
        /// </summary>
        /// <param name="dirtyNode">the dirty node to be cleaned</param>
        /// <param name="cleanNode">the clean node to be saved in the profile file</param>
        /// <returns>true if successful</returns>
        private static bool CreateCleanItemNode(XmlNode dirtyNode, out XmlNode cleanNode)
        {
            // The item's id becomes the element name, as for lists.
            string id = dirtyNode.Attributes["id"].Value;
            cleanNode = dirtyNode.OwnerDocument.CreateElement(id);
            XmlNode[] cleanInfoNodes = null;
            for (int iInfoNodeCount = 0; iInfoNodeCount < dirtyNode.ChildNodes.Count; iInfoNodeCount++)
            {
                if (0 == String.Compare(dirtyNode.ChildNodes[iInfoNodeCount].Name, "list", true))
                {
                    // a list inside an item (validation allows it) is cleaned as any list
                    XmlNode cleanListChild = null;
                    if (!CreateCleanProfileRecursive(dirtyNode.ChildNodes[iInfoNodeCount], ref cleanListChild))
                        return false;
                    cleanNode.AppendChild(cleanListChild);
                    continue;
                }
                // The return value is not needed: a failed clean sets cleanInfoNodes to null, and
                // the next check skips it.
                CreateCleanInfoNode(dirtyNode.ChildNodes[iInfoNodeCount], out cleanInfoNodes);
                if (cleanInfoNodes == null)
                    continue;
                for (int iCleanInfoNodeCount = 0; iCleanInfoNodeCount < cleanInfoNodes.Length; iCleanInfoNodeCount++)
                    cleanNode.AppendChild(cleanInfoNodes[iCleanInfoNodeCount]);
            }
            return true;
        }

        /// <summary>
        /// Cleans an info node: creates elements named after the info's id from its value nodes, combined according to its merge mode.
        /// </summary>
        /// <param name="dirtyNode">the dirty node to be cleaned</param>
        /// <param name="cleanNodes">the clean nodes to be saved in the profile file</param>
        /// <returns>true if successful</returns>
        private static bool CreateCleanInfoNode(XmlNode dirtyNode, out XmlNode[] cleanNodes)
        {
            // Turns the value nodes of one info into elements named after its id. MERGE_KEY and
            // UNION_KEY give one element per value, and UNION gives one per source key of each
            // value. The arithmetic modes give one element with the combination over all sources,
            // and the boolean modes give one element from the values that parse. Returns false
            // with cleanNodes null when nothing was produced; an invalid mergemode throws.
            string id = dirtyNode.Attributes["id"].Value;
            string content;
            // Stack.ToArray returns the most recently pushed element first, so several clean
            // elements come out in reverse order of the value nodes.
            Stack<XmlNode> cleanNodesQueue = new Stack<XmlNode>();
            int mergeModeInt = int.Parse(dirtyNode.Attributes["mergemode"].Value);
            if (!PpConverter.IsValidMergeMode(mergeModeInt))
            {
                throw new Exception("Invalid Merge Mode in XML INFO node: " + dirtyNode.OuterXml);
            }
            PpMergeMode mergeMode = (PpMergeMode)mergeModeInt;
            XmlNode cleanNode = null;
            if (mergeMode == PpMergeMode.MERGE_KEY || mergeMode == PpMergeMode.UNION_KEY)
            {
                foreach (XmlNode dirtyChild in dirtyNode.ChildNodes)
                {
                    if (null != dirtyChild.FirstChild && null != dirtyChild.FirstChild.Value)
                        content = dirtyChild.FirstChild.Value;
                    else
                        content = "";
                    cleanNode = dirtyNode.OwnerDocument.CreateElement(id);
                    cleanNode.AppendChild(dirtyNode.OwnerDocument.CreateTextNode(content));
                    cleanNodesQueue.Push(cleanNode);
                }
            }
            else if (mergeMode == PpMergeMode.UNION)
            {
                string[] sources = null;
                foreach (XmlNode dirtyChild in dirtyNode.ChildNodes)
                {
                    content = "";
                    if (null != dirtyChild.FirstChild && null != dirtyChild.FirstChild.Value)
                        content = dirtyChild.FirstChild.Value;
                    // A value shared by several sources is written once per source key, so a text
                    // with two source keys yields two identical elements.
                    sources = XmlTools.SplitValues(dirtyChild.Attributes["src"].Value, PpProtocolCodec.SeperatorForList);
                    foreach (String curSource in sources)
                    {
                        cleanNode = dirtyNode.OwnerDocument.CreateElement(id);
                        cleanNode.AppendChild(dirtyNode.OwnerDocument.CreateTextNode(content));
                        cleanNodesQueue.Push(cleanNode);
                    }
                }
            }
            else if (mergeMode == PpMergeMode.ADD_KEY || mergeMode == PpMergeMode.PLUS_KEY || mergeMode == PpMergeMode.MULTIPLY_KEY || mergeMode == PpMergeMode.INTERSECT_KEY)
            {
                // Each value counts once per source key. With ADD_KEY, value 2 for two sources and
                // value 3 for one source give 2 + 2 + 3 = 7, and MULTIPLY_KEY gives 2 * 2 * 3 =
                // 12. Here PLUS_KEY only adds and INTERSECT_KEY only multiplies, without the
                // clamping used during merging.
                string[] sources = null;
                content = "";
                foreach (XmlNode dirtyChild in dirtyNode.ChildNodes)
                {
                    sources = XmlTools.SplitValues(dirtyChild.Attributes["src"].Value, PpProtocolCodec.SeperatorForList);
                    if (null != dirtyChild.FirstChild && null != dirtyChild.FirstChild.Value)
                    {
                        foreach (String curSource in sources)
                        {
                            // The values are collected into one string with each piece prefixed by
                            // the list separator, and that string is split again below.
                            content += PpProtocolCodec.SeperatorForList + dirtyChild.FirstChild.Value;
                        }
                    }
                }
                // Neutral start value: 1 for the multiplying modes and 0 for the adding ones.
                bool multiply = mergeMode == PpMergeMode.MULTIPLY_KEY || mergeMode == PpMergeMode.INTERSECT_KEY;
                // A dot anywhere in the collected values makes every piece parse as double with
                // the invariant culture; otherwise every piece parses as int.
                if (-1 != content.IndexOf("."))
                {
                    double dblResult = multiply ? 1 : 0;
                    string[] contentArray = XmlTools.SplitValues(content, PpProtocolCodec.SeperatorForList);
                    foreach (String curContent in contentArray)
                    {
                        // Pieces that fail to parse are skipped and leave the running result
                        // unchanged.
                        try
                        {
                            if (mergeMode == PpMergeMode.ADD_KEY || mergeMode == PpMergeMode.PLUS_KEY)
                            {
                                dblResult += double.Parse(curContent, CultureInfo.InvariantCulture);
                            }
                            else if (mergeMode == PpMergeMode.MULTIPLY_KEY || mergeMode == PpMergeMode.INTERSECT_KEY)
                            {
                                dblResult *= double.Parse(curContent, CultureInfo.InvariantCulture);
                            }
                        }
                        catch (Exception)
                        {
                            // if this node cannot be parsed, do nothing
                        }
                    }
                    cleanNode = dirtyNode.OwnerDocument.CreateElement(id);
                    // Written with the invariant culture, so the decimal separator stays a dot.
                    cleanNode.AppendChild(dirtyNode.OwnerDocument.CreateTextNode(dblResult.ToString(CultureInfo.InvariantCulture)));
                    cleanNodesQueue.Push(cleanNode);
                }
                else
                {
                    int intResult = multiply ? 1 : 0;
                    string[] contentArray = XmlTools.SplitValues(content, PpProtocolCodec.SeperatorForList);
                    foreach (String curContent in contentArray)
                    {
                        try
                        {
                            if (mergeMode == PpMergeMode.ADD_KEY || mergeMode == PpMergeMode.PLUS_KEY)
                            {
                                intResult += int.Parse(curContent);
                            }
                            else if (mergeMode == PpMergeMode.MULTIPLY_KEY || mergeMode == PpMergeMode.INTERSECT_KEY)
                            {
                                intResult *= int.Parse(curContent);
                            }
                        }
                        catch (Exception)
                        {
                            // if this node cannot be parsed, do nothing
                        }
                    }
                    cleanNode = dirtyNode.OwnerDocument.CreateElement(id);
                    cleanNode.AppendChild(dirtyNode.OwnerDocument.CreateTextNode(intResult.ToString()));
                    cleanNodesQueue.Push(cleanNode);
                }
            }
            else if (mergeMode == PpMergeMode.AND_KEY || mergeMode == PpMergeMode.OR_KEY || mergeMode == PpMergeMode.XOR_KEY)
            {
                // The first value that parses seeds the result, and later values are combined into
                // it. Values that fail to parse are skipped, and no element is made when none
                // parses. Example with AND_KEY: true, false, true gives False.
                bool bResult = false, assigned = false;
                foreach (XmlNode dirtyChild in dirtyNode.ChildNodes)
                {
                    if (null != dirtyChild.FirstChild && null != dirtyChild.FirstChild.Value)
                    {
                        try
                        {
                            if (!assigned)
                            {
                                bResult = bool.Parse(dirtyChild.FirstChild.Value);
                                assigned = true;
                                continue;
                            }
                            if (mergeMode == PpMergeMode.AND_KEY)
                            {
                                bResult &= bool.Parse(dirtyChild.FirstChild.Value);
                            }
                            else if (mergeMode == PpMergeMode.OR_KEY)
                            {
                                bResult |= bool.Parse(dirtyChild.FirstChild.Value);
                            }
                            else if (mergeMode == PpMergeMode.XOR_KEY)
                            {
                                bResult ^= bool.Parse(dirtyChild.FirstChild.Value);
                            }
                        }
                        catch (Exception)
                        {
                            // if this node cannot be parsed, do nothing
                        }
                    }
                }
                if (assigned)
                {
                    cleanNode = dirtyNode.OwnerDocument.CreateElement(id);
                    cleanNode.AppendChild(dirtyNode.OwnerDocument.CreateTextNode(bResult.ToString()));
                    cleanNodesQueue.Push(cleanNode);
                }
            }
            // At least one clean element was made.
            if (cleanNodesQueue.Count > 0)
            {
                cleanNodes = cleanNodesQueue.ToArray();
                return true;
            }
            cleanNodes = null;
            return false;
        }

        /// <summary>
        /// Reorders a list's children with an XmlListChildNodeComparer built from the sort
        /// attribute's key and the mergemode of the first child, inside any item, whose id matches
        /// that key without regard to case. Returns false for a node without an id, a node that is
        /// not a list, or a list where no item holds such a child. Returns true without changes
        /// when there is no sort attribute or the mode is invalid.
        /// </summary>
        private static bool SortListChildNodes(ref XmlNode xmlNode)
        {
            if (!XmlTools.HasAttribute(xmlNode, "id"))
                return false;
            if (0 != String.Compare(xmlNode.Name, "list", true))
                return false;
            if (!XmlTools.HasAttribute(xmlNode, "sort"))
                return true;
            string sortKey = xmlNode.Attributes["sort"].Value;
            string sortKeyMergeModeString = "";
            // The children are copied into an array first, because the child collection is emptied
            // before they are appended again.
            XmlNode[] nodes = new XmlNode[xmlNode.ChildNodes.Count];
            for (int iCount = 0; iCount < xmlNode.ChildNodes.Count; iCount++)
            {
                nodes[iCount] = xmlNode.ChildNodes[iCount];
            }
            bool keyNodeFound = false;
            foreach (XmlNode curNode in xmlNode.ChildNodes)
            {
                if (0 == String.Compare(curNode.Name, "item", true))
                {
                    // we have an item node
                    foreach (XmlNode curChildNode in curNode.ChildNodes)
                    {
                        if (0 == String.Compare(curChildNode.Attributes["id"].Value, sortKey, true))
                        {
                            // good, we have a sortkey, get the merge mode type
                            if (XmlTools.HasAttribute(curChildNode, "mergemode"))
                                sortKeyMergeModeString = curChildNode.Attributes["mergemode"].Value;
                            keyNodeFound = true;
                            break;
                        } // curChildNode of item node iteration
                    } // child nodes of item node iteration
                    if (keyNodeFound)
                        break;
                } // list node children iteration
            }
            // No item holds a child named by the sort key, so the list is reported as not
            // sortable.
            if (!keyNodeFound)
                return false;
            try
            {
                // Parses the recorded mergemode text as Int16, and the result widens to int for
                // the validity check.
                int sortKeyMergeMode = Int16.Parse(sortKeyMergeModeString);
                if (!PpConverter.IsValidMergeMode(sortKeyMergeMode))
                    return true;
                // sort the array with the appropriate comparer
                IComparer<XmlNode> comp = new XmlListChildNodeComparer(sortKey, (PpMergeMode)sortKeyMergeMode);
                // The array is sorted before the list is touched, so an exception thrown while
                // sorting leaves the children where they were.
                Array.Sort(nodes, comp);
                // remove all children
                xmlNode.RemoveAll();
                // apend old ones again, now in a new manner ;)
                foreach (XmlNode curNode in nodes)
                {
                    // Appending the nodes again in array order makes the sorted order the new
                    // child order.
                    xmlNode.AppendChild(curNode);
                }
            }
            catch (ArgumentException)
            {
                // do nothing
            }
            return true;
        }
        #endregion private methods
    }
}
