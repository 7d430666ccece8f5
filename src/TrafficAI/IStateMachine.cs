/*
 * Lets a state push another state type as a substate onto its parent machine.
 */
namespace TrafficAI
{
    public interface IStateMachine
    {
        void PushSubstate<T>() where T : TrafficLogicStateBase;
    }
}
