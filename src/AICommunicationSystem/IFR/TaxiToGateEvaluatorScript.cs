using System.Linq;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Asks an arrival for its parking and gives the taxi route to it.
    /// </summary>
    public class TaxiToGateEvaluatorScript : ScriptGenerator
    {
        private bool isCommand;
        private bool verifyCallsign;

        public TaxiToGateEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCommand, bool verifyCallsign) : base(targetAircraft, controllerAI, isProxy)
        {
            this.isCommand = isCommand;
            this.verifyCallsign = verifyCallsign;
        }

        /// <summary>
        /// Assigns the free gate closest to the aircraft, then gives the route to it.
        /// </summary>
        public override Script GenerateScript()
        {
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            UnityEngine.Vector3 position = TargetAircraft.WorldPosition.Position;
            flags.assignedGate = ControllerAI.Airport.airportInstance.GateController.ReturnAllAvailableGates()
                .OrderBy(gate => UnityEngine.Vector3.Distance(gate.Position, position)).FirstOrDefault();
            flags.gateAssignmentComplete = flags.assignedGate != null;

            return new TaxiToGateInstructionFinal(TargetAircraft, ControllerAI, IsProxy, isCommand || !verifyCallsign).GenerateScript();
        }
    }
}
