/*
 * Supplies one quick-menu entry whose label and action both go through EvictionController.Instance
 * and do nothing while it is null.
 */
using System;
using System.Collections.Generic;

namespace TenantEviction
{
    public static class QuickMenuHook
    {
        public static IEnumerable<(string id, Func<string> text, Action action)> Entries()
        {
            yield return ("gtfo.evict",
                () =>
                {
                    return EvictionController.Instance?.EvictLabel();
                },
                () =>
                {
                    EvictionController.Instance?.EvictFromMenu();
                });
        }
    }
}
