using UnityEngine;

namespace AICommunicationSystem
{
    /// <summary>
    /// A condition an aircraft must meet before a controller handles it.
    /// </summary>
    public abstract class TaskRequisite : ScriptableObject
    {
        public abstract bool ReturnRequisiteSuccess(Aircraft aircraft);
    }
}
