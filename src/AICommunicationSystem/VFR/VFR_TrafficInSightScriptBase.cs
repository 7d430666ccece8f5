/*
 * Base for VFR traffic-in-sight replies: GenerateScript creates a script tied to OnScriptComplete
 * and lets the derived region class fill it. Unlike the other VFR bases it caches no common data,
 * so builders read ControllerAI.CommonData themselves.
 */
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    // Base for traffic-in-sight responses to VFR pilots; derived region
    // scripts build the communication.
    public abstract class VFR_TrafficInSightScriptBase : ScriptGenerator
    {
        protected abstract void BuildTrafficInSightCommunication(Script script);

        protected VFR_TrafficInSightScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);
            BuildTrafficInSightCommunication(script);
            return script;
        }
    }
}
