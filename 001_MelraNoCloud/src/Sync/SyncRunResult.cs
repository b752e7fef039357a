/*
 * Closed set of run results: the private constructor lets only the four nested records derive, so
 * matching on them covers every case.
 */
namespace MelraNo.Cloud.Sync
{
    public abstract record SyncRunResult
    {
        private SyncRunResult() { }

        public sealed record Ok(int Counters, int Contexts) : SyncRunResult;
        public sealed record DeviceNotActive : SyncRunResult;
        public sealed record NoSession : SyncRunResult;
        public sealed record Failure(string Code, string Message) : SyncRunResult;
    }
}
