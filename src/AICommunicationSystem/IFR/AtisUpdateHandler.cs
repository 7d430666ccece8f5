/*
 * Broadcasts a new ATIS cycle from a non-center controller's airport. It waits until the airport
 * has new ATIS ready, speech input is idle and a player is registered. The ready flag is consumed
 * only after those checks pass, so a pending update waits rather than being lost. Irrelevant
 * updates are consumed silently. Relevant ones are consumed and turned into a broadcast script
 * with no target aircraft.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    [CreateAssetMenu(menuName = "BeyondATC/AITasks/IFR/General/Atis Update Handler")]
    public class AtisUpdateHandler : AITaskBase
    {
        // PURPOSE
        //
        // See if new major Station ATIS information is out, and issue an ATIS broadcast 
        // in case pilots with the Clearance Frequency need it

        public override (bool, ScriptGenerator, Aircraft)
            OnEvaluate(ControllerAI atcAI, bool isProxy)
        {

            if (atcAI.IsCenter)
            {
                return (false, null, null);
            }

            if (atcAI.Airport == null)
            {
                return (false, null, null);
            }

            if (atcAI.Airport.airportInstance == null)
            {
                return (false, null, null);
            }

            if (!atcAI.Airport.airportInstance.NewAtisReady)
            {
                return (false, null, null);
            }

            // Leaves NewAtisReady set while speech is busy, so the broadcast is retried on a later
            // evaluation.
            if (atcAI.CommonData.SpeechState.State != Speech.SpeechInputState.Idle)
            {
                return (false, null, null);
            }

            if (!atcAI.IsPlayerRegistered)
            {
                return (false, null, null);
            }

            if (!atcAI.Airport.airportInstance.ReturnAtisRelevant())
            {
                // Consumed without broadcasting, so an irrelevant update is never retried.
                atcAI.Airport.airportInstance.ConsumeAtisReady();
                return (false, null, null);
            }

            atcAI.Airport.airportInstance.ConsumeAtisReady();
            
            // The broadcast targets no aircraft, so null is passed both here and in the returned
            // tuple.
            var script = new NewAtisCycleBroadcastScript(null, atcAI, isProxy);
            
            return (true, script, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI,
            CommonData commonData)
        {
            return null;
        }
    }
}
