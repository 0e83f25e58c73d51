using System;

namespace PortablePersonality.Protocol
{
    /// <summary>
    /// Commands of the Portable Personality protocol (sent as one byte in the frame header).
    /// </summary>
    public enum PpCommand : byte
    {
        INVALID = 0,
        SEND_INITSESSION,
        SEND_INITSESSION_ACK,
        SEND_METADATA,
        SEND_LIST,
        SEND_ITEM,
        SEND_INFO,
        SEND_END_SESSION,
        SEND_PROFILE_INFO,
        REQ_PROFILE_INFO,
        SEND_PROFILE,
        REQ_PROFILE,
        SEND_CLEAN_PROFILE,
        REQ_CLEAN_PROFILE,
        SEND_REG_PROFILE_LISTENER,
        SEND_URI,
        SEND_SERVICE_URI,
        SEND_MSG,
        REQ_CLIENT_INFO,
        SEND_CLIENT_INFO,
        SEND_RELAY,
        SEND_DONE,
        SEND_EVENT_PROFILE_UPDATED,
        SEND_EVENT_PROFILE_DISTRIBUTED,
        SEND_EVENT_SYNCHRONIZED,
        CANCEL_PROFILING_SESSION,
        SUCCEED_PROFILING_SESSION,
        FAIL_PROFILING_SESSION,

        // one command, several names
        SEND_INIT_SESSION = SEND_INITSESSION,
        START_PROFILING_SESSION = SEND_INITSESSION,
        FINISH_PROFILING_SESSION = SEND_END_SESSION,
    }

    /// <summary>
    /// Merge modes of info nodes (stored in the profiles' mergemode attribute).
    /// </summary>
    public enum PpMergeMode : int
    {
        MERGE_KEY = 1,
        UNION_KEY,
        UNION,
        ADD_KEY,
        PLUS_KEY,
        MULTIPLY_KEY,
        INTERSECT_KEY,
        AND_KEY,
        OR_KEY,
        XOR_KEY,

        // sort modes of XmlListChildNodeComparer
        NewerWinsReverse = 101,
        OlderWinsReverse,
        NewerLoserWithOldChangesReverse,
        OlderLoserWithNewChangesReverse,
        NewerLoser,
        OlderLoser,
        NewerWinsBooleanReverse,
        OlderWinsBooleanReverse,
        PropagateFalseReverse,

        // the mode of a merge key info
        mergeModeMergeOnConflict = MERGE_KEY,
        mergeModeReject = MERGE_KEY,
    }

    public enum PpProfilingMode : int
    {
        Normal = 0,
        Append = 1,

        profilingModeHigh = Normal,
    }

    [Flags]
    public enum EventType : int
    {
        ProfileUpdated = 1,
        ProfileDistributed = 2,
        Synchronized = 4,
    }
}
