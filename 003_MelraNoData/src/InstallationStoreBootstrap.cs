using System.Collections.Generic;

namespace MelraNo.Data
{
    /// <summary>
    /// Copies settings that an earlier location holds into the current store.
    ///
    /// Only a value the destination lacks and the source has is taken, so migrating
    /// again never overwrites what the current build has since stored there.
    /// </summary>
    public static class InstallationStoreBootstrap
    {
        public static IReadOnlyList<string> MigrateFrom(
            AppConfig source, AppConfig destination, IEnumerable<string> keys)
        {
            var taken = new List<string>();
            foreach (string key in keys)
            {
                // An empty destination value counts as missing and gets filled; a non-empty one
                // always wins.
                if (!string.IsNullOrEmpty(destination.Get(key)))
                    continue;

                string value = source.Get(key);
                if (string.IsNullOrEmpty(value))
                    continue;

                destination.Set(key, value);
                taken.Add(key);
            }
            // Only the keys actually copied are returned, in the order they were given.
            return taken;
        }
    }
}
