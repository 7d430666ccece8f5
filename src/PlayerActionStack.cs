/*
 * Holds the player's available request and response actions as an asset and keeps each list
 * ordered by priority after every add. It raises OnActionsUpdated after every add or clear so
 * listeners can rebuild. Readers get read-only views, and ResyncAllActions raises the event with
 * no change.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;

[CreateAssetMenu(menuName = "BeyondATC/Player Action Stack")]
public class PlayerActionStack : ScriptableObject
{
    [SerializeField] List<AICommunicationSystem.PlayerAction> requestActions = new List<AICommunicationSystem.PlayerAction>();
    [SerializeField] List<AICommunicationSystem.PlayerAction> responseActions = new List<AICommunicationSystem.PlayerAction>();

    public delegate void ActionsUpdatedHandler();
    public event ActionsUpdatedHandler OnActionsUpdated;

    /// <summary>
    /// Each access wraps the current list without copying it; because sorting replaces the list, a
    /// view kept across a later add still shows the old list.
    /// </summary>
    public ReadOnlyCollection<AICommunicationSystem.PlayerAction> RequestActions => new(requestActions);
    public ReadOnlyCollection<AICommunicationSystem.PlayerAction> ResponseActions => new(responseActions);

    public bool HasResponses => ResponseActions.Count > 0;
    public bool HasRequestActions => RequestActions.Count > 0;

    /// <summary>
    /// With clear set, the old entries are dropped before the new one goes in, and the event fires
    /// once, after sorting.
    /// </summary>
    public void AddRequestAction(AICommunicationSystem.PlayerAction action, bool clear = false)
    {
        if (clear)
        {
            requestActions.Clear();
        }
        requestActions.Add(action);
        SortRequestActions();
        OnActionsUpdated?.Invoke();
    }

    public void AddRequestActions(List<AICommunicationSystem.PlayerAction> actions, bool clear = false)
    {
        if (clear)
        {
            requestActions.Clear();
        }
        requestActions.AddRange(actions);
        SortRequestActions();
        OnActionsUpdated?.Invoke();
    }

    public void AddResponseAction(AICommunicationSystem.PlayerAction action, bool clear = false)
    {
        if (clear)
        {
            responseActions.Clear();
        }
        responseActions.Add(action);
        SortResponseActions();
        OnActionsUpdated?.Invoke();
    }

    public void AddResponseActions(List<AICommunicationSystem.PlayerAction> actions, bool clear = false)
    {
        if (clear)
        {
            responseActions.Clear();
        }
        responseActions.AddRange(actions);
        SortResponseActions();
        OnActionsUpdated?.Invoke();
    }

    public void ClearRequestActions()
    {
        requestActions.Clear();
        OnActionsUpdated?.Invoke();
    }

    public void ClearResponseActions()
    {
        responseActions.Clear();
        OnActionsUpdated?.Invoke();
    }

    public void ClearAllActions()
    {
        requestActions.Clear();
        responseActions.Clear();
        OnActionsUpdated?.Invoke();
    }

    public void ResyncAllActions()
    {
        OnActionsUpdated?.Invoke();
    }

    private void SortRequestActions()
    {
        // OrderBy is stable, so equal priorities keep their insertion order: priorities 2, 1, 2
        // become 1, 2, 2, with the two 2s in the order they were added.
        requestActions = requestActions.OrderBy(o => o.priority).ToList();
    }

    private void SortResponseActions()
    {
        responseActions = responseActions.OrderBy(o => o.priority).ToList();
    }

    /// <summary>
    /// Unity calls this when the asset loads in the editor or is edited in the inspector, so both
    /// lists are emptied at those times and listeners are notified.
    /// </summary>
    private void OnValidate()
    {
        ClearAllActions();
    }
}
