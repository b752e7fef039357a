/*
 * Exception that pairs its message with a string code callers can match on.
 */
using System;

namespace MelraNo.Cloud.Sync
{
    public sealed class SyncException : Exception
    {
        public string Code { get; }

        public SyncException(string code, string message) : base(message)
        {
            Code = code;
        }
    }
}
