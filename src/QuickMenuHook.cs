using System;
using System.Collections.Generic;
using HarmonyLib;

namespace TenantEviction
{
    // Supplies an "evict" entry for a quick menu: a readout label and the action it runs.
    public static class QuickMenuHook
    {
        public static IEnumerable<(string name, Func<string> readout, Action invoke)> Entries()
        {
            // Both delegates go through Instance, so before the controller's first Update the
            // label is null and the action does nothing.
            yield return ("gtfo.evict",
                () => EvictionController.Instance?.EvictLabel(),
                () => EvictionController.Instance?.EvictFromMenu());
        }
    }
}
