/*
 * Eight job states; JobRunner reports Killed and TimedOut from these.
 */
using System;

namespace CaeJob
{
    [Serializable]
    public enum JobStatus
    {
        None,
        InQueue,
        Running,
        OK,
        Killed,
        TimedOut,
        Failed,
        FailedWithResults
    }
}
