using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace PortablePersonality.Service
{
    /// <summary>
    /// Creates a profile from a recorded session.
    /// </summary>
    public class ClientProfileCreator
    {
        /// <summary>
        /// This is the id of the list element that holds all recorded content. Every parent path
        /// sent by the client is taken relative to it: with sep being
        /// PpProtocolCodec.SeperatorForParents, parent "a" becomes "profile" sep "a".
        /// </summary>
        private const string CONTENT_ROOT_NODE_ID = "profile";

        #region members

        Client m_client = null;
        /// <summary>
        /// Holds the full path of every open element, innermost on top, e.g. "profile", then
        /// "profile" sep "a", then "profile" sep "a" sep "b".
        /// </summary>
        Stack<String> m_idStack = null;
        /// <summary>
        /// There is one frame per open list or item, plus one for the scope around the content
        /// root. A frame is { merge key ids as String[] or null, key values of the siblings
        /// accepted so far }.
        /// </summary>
        Stack<Object[]> m_mergeKeysStack = null;
        XmlDocument m_currentXmlDoc = null;
        XmlElement m_currentElem = null;
        String m_currentAccountName = "";
        PortablePersonality.Protocol.PpProfilingMode m_currentProfilingMode = Config.DefaultProfilingMode;
        bool m_bSessionOpen = false;
        Guid m_guid = Guid.Empty;

        #endregion

        /// <summary>
        /// Private default constructor. Not to be used.
        /// </summary>
        private ClientProfileCreator()
        {
        }

        /// <summary>
        /// Public constructor. Call with client as parameter to initialize members.
        /// </summary>
        /// <param name="client"></param>
        public ClientProfileCreator(Client client)
        {
            this.m_idStack = new Stack<String>();
            this.m_mergeKeysStack = new Stack<Object[]>();

            this.m_client = client;
        }

        /// <summary>
        /// Gets the current GUID of the session.
        /// </summary>
        public Guid Guid
        {
            get { return this.m_guid; }
        }

        /// <summary>
        /// Processes the command.
        /// </summary>
        /// <param name="command">Command to process.</param>
        /// <returns>true if command is processed successfully.</returns>
        public bool ProcessCommand(Client client, Command command)
        {
            try
            {
                // Content commands need an open session, INIT needs a closed one and END an open
                // one. Otherwise false is returned and the document is left untouched.
                switch (command.CommandType)
                {
                    //Creates an info node and its elements if not already existing
                    case Protocol.PpCommand.SEND_INFO:
                        if (m_bSessionOpen)
                            return RecvCmd_SendInfo(command);
                        else return false;
                    //Creates an item node and its elements if not already existing
                    case Protocol.PpCommand.SEND_ITEM:
                        if (m_bSessionOpen)
                            return RecvCmd_SendItem(command);
                        else return false;
                    //Creates a list node and its elements if not already existing
                    case Protocol.PpCommand.SEND_LIST:
                        if (m_bSessionOpen)
                            return RecvCmd_SendList(command);
                        else return false;
                    //Open a new session
                    case Protocol.PpCommand.SEND_INIT_SESSION:
                        if (!m_bSessionOpen)
                        {
                            m_bSessionOpen = true;
                        }
                        else return false;
                        return RecvCmd_SendInitSession(command);
                    //Close a session
                    case Protocol.PpCommand.SEND_END_SESSION:
                        if (!m_bSessionOpen)
                            return false;
                        // The flag is cleared before the end work runs, so the session counts as
                        // closed even if ending fails or throws, and a new INIT is then accepted.
                        m_bSessionOpen = false;
                        return RecvCmd_SendEndSession(command);
                    default://Unknown command
                        return false;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Initializes a new xml document and its root nodes.
        /// </summary>
        /// <param name="command">Command to extract parameters from.</param>
        /// <returns>true if creating the init nodes of the xml document was successful.</returns>
        private bool RecvCmd_SendInitSession(Command command)
        {
            // Args are [0] session Guid, [1] profiling mode, [2] account name. A wrong type throws
            // InvalidCastException out of ProcessCommand, unlike the other commands.
            Guid guid = (Guid)command.Args[0];
            m_guid = guid;
            m_client.ClientInfo.GUID = m_guid;
            this.m_currentProfilingMode = (Protocol.PpProfilingMode)command.Args[1];
            this.m_currentAccountName = (String)command.Args[2];

            m_currentXmlDoc = new XmlDocument();
            XmlDeclaration xmldecl;
            xmldecl = m_currentXmlDoc.CreateXmlDeclaration("1.0", Encoding.UTF8.WebName, null);
            m_currentXmlDoc.AppendChild(xmldecl);

            // Builds <root><sources><src key="1" ver="1">guid</src></sources><list
            // id="profile"/></root>. Each value element written in CreateXmlNodeInfo carries
            // src="1", the same key as this src entry.
            XmlElement root = m_currentXmlDoc.CreateElement("root");
            XmlElement sources = m_currentXmlDoc.CreateElement("sources");
            XmlElement src = m_currentXmlDoc.CreateElement("src");
            src.SetAttribute("key", m_currentXmlDoc.NamespaceURI, "1");
            src.SetAttribute("ver", m_currentXmlDoc.NamespaceURI, "1");
            src.AppendChild(m_currentXmlDoc.CreateTextNode(guid.ToString()));
            sources.AppendChild(src);
            XmlElement list = m_currentXmlDoc.CreateElement("list");
            list.SetAttribute("id", ClientProfileCreator.CONTENT_ROOT_NODE_ID);
            root.AppendChild(sources);
            root.AppendChild(list);
            m_currentXmlDoc.AppendChild(root);
            m_currentElem = list;
            m_idStack.Push(ClientProfileCreator.CONTENT_ROOT_NODE_ID);
            // Two frames are pushed. The top one is the content root list's own child frame. The
            // lower one is the scope the root list itself is checked in when it is closed at
            // session end, because closing a list pops its own frame and then the one below it.
            m_mergeKeysStack.Push(new Object[] { null, new List<Object[]>() });
            m_mergeKeysStack.Push(new Object[] { null, new List<Object[]>() });
            return true;
        }

        /// <summary>
        /// Creates an item node.
        /// </summary>
        /// <param name="command">Command to extract parameters from.</param>
        /// <returns>true if item node with its attributes was successfully created.</returns>
        private bool RecvCmd_SendItem(Command command)
        {
            try
            {
                String id = (String)command.Args[0];
                String parent = (String)command.Args[1];
                return CreateXmlNodeItem(id, parent);
            }
            catch (InvalidCastException)
            {
                return false;
            }
        }

        /// <summary>
        /// Creates a list node.
        /// </summary>
        /// <param name="command">Command to extract parameters from.</param>
        /// <returns>true if list node with its attributes was successfully created.</returns>
        private bool RecvCmd_SendList(Command command)
        {
            // Only list commands check the argument count; the others rely on the casts, and only
            // InvalidCastException is turned into false.
            if (command.ArgCount != 4)
            {
                return false;
            }
            try
            {
                String id = (String)command.Args[0];
                String[] sort = (String[])command.Args[1];
                String[] mergekeys = (String[])command.Args[2];
                String parent = (String)command.Args[3];
                return CreateXmlNodeList(id, sort, mergekeys, parent);
            }
            catch (InvalidCastException)
            {
                return false;
            }
        }

        /// <summary>
        /// Creates an info node.
        /// </summary>
        /// <param name="command">Command to extract parameters from.</param>
        /// <returns>true if info node with its attributes and children was successfully created.</returns>
        private bool RecvCmd_SendInfo(Command command)
        {
            try
            {
                String id = (String)command.Args[0];
                String value = (String)command.Args[1];
                // The boxed argument must be exactly an int; any other numeric type fails the
                // unboxing cast and the command returns false.
                int mergemode = (int)command.Args[2];
                String parent = (String)command.Args[3];
                return CreateXmlNodeInfo(id, value, mergemode, parent);
            }
            catch (InvalidCastException)
            {
                return false;
            }
        }

        /// <summary>
        /// Ends the session and updates the account profile with the session's document.
        /// </summary>
        /// <param name="command">Command to extract parameters from.</param>
        /// <returns>true if the account profile was successfully updated.</returns>
        private bool RecvCmd_SendEndSession(Command command)
        {
            //Close all opened nodes up to the content root
            CloseOpenNodes(ClientProfileCreator.CONTENT_ROOT_NODE_ID);
            List<String> errorMsg = new List<String>();
            XmlNode tempNode;
            // Validates the content root itself. If this fails, the whole document is dropped and
            // nothing reaches the profile manager.
            bool bResult = CloseAndValidateNode(m_currentElem, ref errorMsg, out tempNode);
            if (!bResult)
            {
                m_currentXmlDoc = null;
                m_client.AddWarning(errorMsg.ToArray());
                m_client.AddError("Deleting XML document, because root node has no child nodes.");
                return false;
            }
            m_mergeKeysStack.Clear();

            bResult = ProfileManager.Instance.UpdateAccountProfile(new Protocol.MemoryProviderProfile(m_currentAccountName, m_currentXmlDoc, m_client.ClientInfo), m_client.ClientInfo, m_currentProfilingMode, ref errorMsg);
            if (!bResult)
            {
                m_currentXmlDoc = null;
                m_client.AddError(errorMsg.ToArray());
                return false;
            }
            else
            {
                // Success with collected messages still counts as success; the messages become
                // client warnings.
                bResult = (errorMsg.Count <= 0);
                if (!bResult)
                {
                    m_client.AddWarning(errorMsg.ToArray());
                }
            }
            // The document is released here as on the failure paths above, so a finished session
            // cannot be changed further.
            m_currentXmlDoc = null;
            return true;
        }

        /// <summary>
        /// Creates the XML node list.
        /// </summary>
        /// <param name="id">The id of the node to create.</param>
        /// <param name="arrSort">The sort descriptors.</param>
        /// <param name="arrMergeKeys">The merge keys.</param>
        /// <param name="parent">The parent of the node to create.</param>
        /// <returns>true if node was successfully created.</returns>
        private bool CreateXmlNodeList(String id, String[] arrSort, String[] arrMergeKeys, String parent)
        {
            // For example, parent "" gives "profile", and parent "a" sep "b" gives "profile" sep
            // "a" sep "b". The named node must still be open, see CloseOpenNodes.
            parent = (parent.Length != 0) ? ClientProfileCreator.CONTENT_ROOT_NODE_ID + Protocol.PpProtocolCodec.SeperatorForParents + parent : ClientProfileCreator.CONTENT_ROOT_NODE_ID;
            if (!CreateXmlNode("list", id, parent))
                return false;
            if (arrSort != null)
            {
                // Blank entries are trimmed and dropped; if none remain, the attribute is left out
                // rather than written empty.
                arrSort = Tools.TrimAndRemoveEmptyElements(arrSort);
                if (arrSort.Length > 0)
                {
                    string sortvalues = String.Join(Protocol.PpProtocolCodec.SeperatorForList, arrSort);
                    m_currentElem.SetAttribute("sort", m_currentXmlDoc.NamespaceURI, sortvalues);
                }
            }
            if (arrMergeKeys != null)
            {
                arrMergeKeys = Tools.TrimAndRemoveEmptyElements(arrMergeKeys);
                if (arrMergeKeys.Length > 0)
                {
                    string mergekeys = String.Join(Protocol.PpProtocolCodec.SeperatorForList, arrMergeKeys);
                    m_currentElem.SetAttribute("mergekeys", m_currentXmlDoc.NamespaceURI, mergekeys);
                }
            }
            // This frame is the list's child scope, and items closed inside it are compared on
            // these keys. A null argument leaves null here, but an all-blank array leaves an empty
            // array, and CreateXmlNodeInfo treats the two differently.
            m_mergeKeysStack.Push(new Object[] { arrMergeKeys, new List<Object[]>() });
            return true;
        }

        /// <summary>
        /// Creates the XML node information.
        /// </summary>
        /// <param name="id">The id of the node to create.</param>
        /// <param name="value">The value of the node to create.</param>
        /// <param name="mergeMode">The merge mode of the node to create.</param>
        /// <param name="parent">The parent of the node to create.</param>
        /// <returns>true if node was successfully created.</returns>
        private bool CreateXmlNodeInfo(String id, String value, int mergeMode, String parent)
        {
            // The merge mode is checked before the parent is prefixed, so the warning shows the
            // path as the client sent it.
            if (!Protocol.PpConverter.IsValidMergeMode(mergeMode))
            {
                if (Config.AbortOnError)
                {
                    throw new XmlException("Invalid merge mode " + mergeMode);
                }
                else
                {
                    mergeMode = (int)Config.DefaultMergeMode;
                    m_client.AddWarning("Invalid merge mode of Info Node \"" + parent + Protocol.PpProtocolCodec.SeperatorForParents + id + "\" was corrected to default merge mode " + Config.DefaultMergeMode);
                }
            }
            parent = (parent.Length != 0) ? ClientProfileCreator.CONTENT_ROOT_NODE_ID + Protocol.PpProtocolCodec.SeperatorForParents + parent : ClientProfileCreator.CONTENT_ROOT_NODE_ID;
            // Moving to the parent first lets m_currentElem tell whether the info sits directly in
            // a list or in an item.
            if (!CloseOpenNodes(parent))
                return false;
            String[] mergekeys = null;
            Object[] removed = null;
            // Inside an item the top frame is the item's own keyless frame. It is popped briefly
            // to read the enclosing list's merge keys and pushed back at once. Directly inside a
            // list, the list's frame is already on top.
            if (!m_currentElem.Name.Equals("list"))
            {
                removed = m_mergeKeysStack.Pop();
            }
            if (m_mergeKeysStack.Count > 0)
            {
                mergekeys = (String[])m_mergeKeysStack.Peek()[0];
            }
            if (removed != null)
            {
                m_mergeKeysStack.Push(removed);
            }
            // With merge keys, only infos whose id is one of the keys are forced to MergeKeyMode.
            // With no keys (null), every info is forced. A mismatch throws when AbortOnError is
            // set and is otherwise corrected with a warning.
            if (mergekeys != null)
            {
                foreach (String key in mergekeys)
                {
                    if (key.Equals(id))
                    {
                        if (mergeMode != (int)Config.MergeKeyMode)
                        {
                            if (Config.AbortOnError)
                            {
                                string error = "Info nodes which are merge keys must always have merge mode " + Config.MergeKeyMode;
                                m_client.AddError(error);
                                throw new XmlException(error);
                            }
                            else
                            {
                                m_client.AddWarning("Changing merge mode of key info node from " + (Protocol.PpMergeMode)mergeMode + " to " + Config.MergeKeyMode);
                                mergeMode = (int)Config.MergeKeyMode;
                            }
                        }
                        break;
                    }
                }
            }
            else
            {
                if (mergeMode != (int)Config.MergeKeyMode)
                {
                    if (Config.AbortOnError)
                    {
                        string error = "Info nodes which are merge keys must always have merge mode " + Config.MergeKeyMode;
                        m_client.AddError(error);
                        throw new XmlException(error);
                    }
                    else
                    {
                        m_client.AddWarning("Changing merge mode of key info node from " + (Protocol.PpMergeMode)mergeMode + " to " + Config.MergeKeyMode);
                        mergeMode = (int)Config.MergeKeyMode;
                    }
                }
            }
            if (!CreateXmlNode("info", id, parent))
                return false;
            m_currentElem.SetAttribute("mergemode", m_currentXmlDoc.NamespaceURI, mergeMode.ToString());
            // Every info gets a value child, so it always passes the "at least one child" rule in
            // CloseAndValidateNode.
            XmlElement content = m_currentXmlDoc.CreateElement("value");
            content.SetAttribute("src", m_currentXmlDoc.NamespaceURI, "1");
            m_currentElem.AppendChild(content);//Append value node part to XML element node part.
            // The text child is added even for a null value, so every value element has a text
            // node, empty when no value was sent.
            XmlText text = m_currentXmlDoc.CreateTextNode("");
            content.AppendChild(text);
            if (value != null)
            {
                text.Value = value;
            }
            return true;
        }

        /// <summary>
        /// Creates an XML node item.
        /// </summary>
        /// <param name="id">The id of the node to create.</param>
        /// <param name="parent">The parent of the node to create.</param>
        /// <returns>true if node was successfully created.</returns>
        private bool CreateXmlNodeItem(String id, String parent)
        {
            parent = (parent.Length != 0) ? ClientProfileCreator.CONTENT_ROOT_NODE_ID + Protocol.PpProtocolCodec.SeperatorForParents + parent : ClientProfileCreator.CONTENT_ROOT_NODE_ID;
            if (!CreateXmlNode("item", id, parent))
                return false;
            // Items get a keyless frame of their own, and infos closed inside the item are
            // compared for duplicates against it.
            m_mergeKeysStack.Push(new Object[] { null, new List<Object[]>() });
            return true;
        }

        /// <summary>
        /// Creates an XML node.
        /// </summary>
        /// <param name="tag">The tag.</param>
        /// <param name="id">The id of the node to create.</param>
        /// <param name="parent">The parent of the node to create.</param>
        /// <returns>true if node was successfully created.</returns>
        private bool CreateXmlNode(String tag, String id, String parent)
        {
            // Closing first makes the parent the current element, so the new node is appended to
            // it; an unknown parent throws from CloseOpenNodes.
            if (!CloseOpenNodes(parent))
                return false;
            XmlElement elem = m_currentXmlDoc.CreateElement(tag);
            elem.SetAttribute("id", m_currentXmlDoc.NamespaceURI, id);//Append ID of node to XML element node part.
            m_currentElem.AppendChild(elem);
            // The full path is pushed so a later command can name this node as its parent.
            m_idStack.Push((parent.Length == 0) ? id : parent + Protocol.PpProtocolCodec.SeperatorForParents + id);//Remember ID and parent of node on stack.
            m_currentElem = elem;
            return true;
        }

        /// <summary>
        /// Closes the open nodes.
        /// </summary>
        /// <param name="parent">The parent.</param>
        private bool CloseOpenNodes(String parent)
        {
            // Pops and validates every open node above the named parent, innermost first. If the
            // parent is not on the stack, everything down to and including the content root is
            // closed before the XmlException is thrown, so no further content can be added in this
            // session.
            String currentParent = String.Empty;
            while (m_idStack.Count > 0)
            {
                if (parent.Equals(currentParent = m_idStack.Peek()))
                {
                    break;
                }
                else
                {
                    List<String> errorMsg = new List<String>();
                    XmlNode tempNode;
                    if (!CloseAndValidateNode(m_currentElem, ref errorMsg, out  tempNode))
                    {
                        // The rejected node is already detached; whatever XmlTools.RemoveNode
                        // returned becomes the current element.
                        m_currentElem = (XmlElement)tempNode;
                        if (Config.AbortOnError)
                        {
                            m_client.AddError(errorMsg.ToArray());
                            throw new XmlException();
                        }
                        else
                        {
                            m_client.AddWarning(errorMsg.ToArray());
                        }
                    }
                    else
                    {
                        m_currentElem = (XmlElement)m_currentElem.ParentNode;
                    }
                    m_idStack.Pop();
                }
            }
            // An empty parent is accepted even when nothing on the stack matched.
            if (parent.Equals(currentParent) || parent.Length == 0)
                return true;
            else
                throw new XmlException("Specified parent \"" + parent + "\" not found.");
        }

        /// <summary>
        /// Closes and validates a specified node
        /// </summary>
        /// <param name="xmlNode"></param>
        /// <param name="errorMsg"></param>
        /// <param name="currentNode"></param>
        /// <returns></returns>
        private bool CloseAndValidateNode(XmlNode xmlNode, ref List<String> errorMsg, out XmlNode currentNode)
        {
            // The rules are checked in order. List and item drop their own frame. The tag must be
            // list, item, info or value. Anything but value needs a child. An item must sit in a
            // list. Its merge key values must exist and differ from those of siblings closed
            // before it. Any failure detaches the node and returns false with a message in
            // errorMsg.
            currentNode = xmlNode;

            if (xmlNode.Name.Equals("list") || xmlNode.Name.Equals("item"))
            {
                // This pop happens before any early return, so a rejected list or item never
                // leaves its own frame on the stack, where it would be mistaken for the parent's
                // frame.
                this.m_mergeKeysStack.Pop();
            }
            if (!(xmlNode.Name.Equals("list") || xmlNode.Name.Equals("item") || xmlNode.Name.Equals("info") || xmlNode.Name.Equals("value")))
            {
                //mark this node as a candidate for deleting by that we remove it first from its parent node.
                currentNode = XmlTools.RemoveNode(xmlNode);
                errorMsg.Add("Invalid Node tag \"" + xmlNode.Name + "\". Removing node: " + xmlNode.OuterXml);
                return false;
            }
            else if (xmlNode.Name != "value" && !xmlNode.HasChildNodes)
            {
                //mark this node as a candidate for deleting by that we remove it first from its parent node.
                currentNode = XmlTools.RemoveNode(xmlNode);
                errorMsg.Add(xmlNode.Name + " node must have at least one child node. Removing node: " + xmlNode.OuterXml);
                return false;
            }
            else if (xmlNode.Name.Equals("item") && !xmlNode.ParentNode.Name.Equals("list"))
            {
                errorMsg.Add("Item Node's parent must be a list node: " + xmlNode.OuterXml);
                currentNode = XmlTools.RemoveNode(xmlNode);
                return false;
            }


            //check for duplicate keys
            String[] mergekeys = null;
            List<Object[]> existingKeys = null;
            // The frame now on top belongs to the parent; it is pushed back on every path below.
            Object[] objPeek = this.m_mergeKeysStack.Pop();
            mergekeys = (String[])objPeek[0];
            existingKeys = (List<Object[]>)objPeek[1];
            String[] keys = XmlTools.GetMergeKeyValues(xmlNode, mergekeys, false);
            if (keys == null)
            {
                //mark this node as a candidate for deleting by that we remove it first from its parent node.
                errorMsg.Add(xmlNode.Name + " node misses merge keys. Removing node: " + xmlNode.OuterXml);
                currentNode = XmlTools.RemoveNode(xmlNode);

                this.m_mergeKeysStack.Push(new Object[] { mergekeys, existingKeys });
                return false;
            }

            // Entry i of existingKeys lines up with the parent's i-th child. This holds because
            // only accepted children are recorded, and every rejected child is detached before the
            // next sibling is added.
            if (existingKeys.Count > 0)
            {
                for (int i = 0; i < existingKeys.Count; i++)
                {
                    if (Tools.IsEqual<String>((String[])existingKeys[i], keys, false))
                    {
                        if (Config.MergeDuplicateKeys)
                        {
                            if (mergekeys != null)
                            {
                                errorMsg.Add("Duplicate merge keys [" + String.Join("; ", mergekeys) + "] found. Merging " + xmlNode.Name + " nodes: " + currentNode.OuterXml);

                            }
                            else
                            {
                                errorMsg.Add("Duplicate item nodes found (No merge keys were specified). Merging " + xmlNode.Name + " nodes: " + currentNode.OuterXml);
                            }

                            // This is the earlier sibling with equal keys. The new node is merged
                            // into it, the result replaces it in place, and the new node is then
                            // detached below.
                            XmlNode target = xmlNode.ParentNode.ChildNodes[i];

                            Dictionary<Protocol.ProfileSource, String> srcVersions = new Dictionary<Protocol.ProfileSource, String>(1);
                            // The merge is attributed to this session's Guid with version 1.
                            srcVersions.Add(new Protocol.ProfileSource(this.Guid, 1UL), "1");
                            ProfileMerger.AddNodes(xmlNode, ref target, ref srcVersions, ref errorMsg);
                            xmlNode.ParentNode.ReplaceChild(target, xmlNode.ParentNode.ChildNodes[i]);
                        }
                        else
                        {
                            if (mergekeys != null)
                            {
                                errorMsg.Add("Duplicate merge keys [" + String.Join("; ", mergekeys) + "] found. Deleting " + xmlNode.Name + " nodes: " + currentNode.OuterXml);
                            }
                            else
                            {
                                errorMsg.Add("Duplicate " + xmlNode.Name + " nodes found (No merge keys were specified). Deleting " + xmlNode.Name + " node: " + currentNode.OuterXml);
                            }
                        }
                        //mark this node as a candidate for deleting
                        currentNode = XmlTools.RemoveNode(xmlNode);
                        this.m_mergeKeysStack.Push(new Object[] { mergekeys, existingKeys });
                        return false;
                    }

                }
            }
            // Keys are recorded only after every check has passed, which keeps the index alignment
            // used above.
            existingKeys.Add(keys);

            this.m_mergeKeysStack.Push(new Object[] { mergekeys, existingKeys });
            return true;
        }
    }
}
