using System;
using System.Collections.Generic;
using UnityEngine;

public class EventManager : Singleton<EventManager>
{
    Dictionary<AppEvent, Action<EventParameter>> eventDictionary;

    /// <summary>
    /// The dictionary exists only after Awake runs; the static methods below dereference it
    /// directly.
    /// </summary>
    void Awake()
    {
        if (eventDictionary == null)
        {
            eventDictionary = new Dictionary<AppEvent, Action<EventParameter>>();
        }
    }
    
    /// <summary>
    /// Listeners for one event type are combined into a single multicast delegate stored under that
    /// key.
    /// </summary>
    public static void StartListening(AppEvent eventType, Action<EventParameter> listener)
    {
       
        
        if (Instance.eventDictionary.TryGetValue(eventType, out Action<EventParameter> thisEvent))
        {
            //add more events to this existing event
            thisEvent += listener;
            //update the dictionary
            Instance.eventDictionary[eventType] = thisEvent;
        }
        else
        {
            //add event to dictionary for first int
            thisEvent += listener;
            Instance.eventDictionary.Add(eventType, thisEvent);
        }
    }

    public static void StopListening(AppEvent eventType, Action<EventParameter> listener)
    {
 
        
        if (Instance.eventDictionary.TryGetValue(eventType, out Action<EventParameter> thisEvent))
        {
            //remove event from  the dictionary

            thisEvent -= listener;
            Instance.eventDictionary[eventType] = thisEvent;
 
        }
    }

    public static void TriggerEvent(AppEvent eventType, EventParameter eventParameter)
    {

        Action<EventParameter> thisEvent = null;
        if (Instance.eventDictionary.TryGetValue(eventType, out thisEvent))

        {
            // A key whose listeners were all removed holds null, so there is no one to call.
            thisEvent?.Invoke(eventParameter);
            
            return;
        }
    }
}
public class EventParameter
{
    public String StringEvent;
    public int INTEvent;


}
