// Stand-in for the Quarira analytics service over Unity Gaming Services (not the real one): initialises once and keeps recorded events in a list.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

public static class QuariraAnalyticsService
{
    private static readonly List<string> Events = new List<string>();
    private static bool _initialized;

    public static IReadOnlyList<string> RecordedEvents => Events;

    public static Task EnsureUnityServicesInitializedForExternalUse()
    {
        if (!_initialized)
        {
            _initialized = true;
            Debug.Log("[Analytics] services initialised");
        }

        return Task.CompletedTask;
    }

    public static void RecordEvent(string eventName, IDictionary<string, object> parameters = null)
    {
        string entry = parameters == null ? eventName : eventName + " " + string.Join(", ", parameters.Select(p => p.Key + "=" + p.Value));
        Events.Add(entry);
        Debug.Log("[Analytics] " + entry);
    }
}
