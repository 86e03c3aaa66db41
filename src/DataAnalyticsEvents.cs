/*
 * Records one event, customScentCreated, carrying the formula's name and the number of entries in
 * its formula data list.
 */
using System.Collections.Generic;
using SELDEREX.Data;

/// <summary>
/// The app's analytics events.
/// </summary>
public static class DataAnalyticsEvents
{
    public static void RecordCustomScentCreated(SavedFormula formula)
    {
        QuariraAnalyticsService.RecordEvent("customScentCreated", new Dictionary<string, object>
        {
            { "scentName", formula.name },
            { "odorCount", formula.formulaDataList.Count },
        });
    }
}
