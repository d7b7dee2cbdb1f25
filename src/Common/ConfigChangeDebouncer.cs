using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace ProgressivePowers.Common;

// Coalesces a burst of changes into a single call of the newest action once the burst has settled.
//
// Keyed rather than global so one setting's drag doesn't hold back an unrelated earlier change.
internal static class ConfigChangeDebouncer
{
    private static readonly Dictionary<object, Action> pendingActions = new();
    private static readonly Dictionary<object, float> fireAt = new();
    private static readonly HashSet<object> running = new();

    internal static void Schedule(object key, Action action)
    {
        float delay = ValConfig.ConfigApplyDelay != null ? ValConfig.ConfigApplyDelay.Value : 0f;
        // A missing setting or a delay of zero or less applies the change at once, with no
        // coroutine.
        if (delay <= 0f)
        {
            action();
            return;
        }

        ThreadingHelper helper = ThreadingHelper.Instance;
        if (helper == null) return;

        pendingActions[key] = action;
        // Real time, so a paused or slowed game clock does not stretch the wait.
        fireAt[key] = Time.realtimeSinceStartup + delay;
        // The waiting coroutine rereads the deadline and action, so with a 0.5 s delay, changes at
        // 0 s and 0.3 s fire once, at 0.8 s.
        if (running.Contains(key)) return;

        running.Add(key);
        helper.StartCoroutine(Run(key));
    }

    private static IEnumerator Run(object key)
    {
        while (fireAt.TryGetValue(key, out float t) && Time.realtimeSinceStartup < t)
            yield return null;

        pendingActions.TryGetValue(key, out Action action);

        // Cleared before the action runs, or a write made from inside it would have its own event
        // read as part of the burst just settled and be silently swallowed.
        pendingActions.Remove(key);
        fireAt.Remove(key);
        running.Remove(key);

        action?.Invoke();
    }
}
