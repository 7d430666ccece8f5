/*
 * Checks the cached pilot words after a join clearance for a request to change the join type, and
 * pushes at most one new clearance script. Overhead is checked first, then straight-in, then
 * downwind. A request for the join type already assigned is skipped, and the next one down is
 * tried. For example, with "overhead" and "straight" both heard and Overhead assigned, the
 * straight-in clearance is pushed. With no match, the returned script has no communications.
 */
namespace AICommunicationSystem.VFR;

public class UK_VFR_JoinTypeResultEvaluatorScript : ScriptGenerator
{
    private readonly VFRJoinType assignedJoinType;

    public UK_VFR_JoinTypeResultEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI,
        bool isProxy, VFRJoinType assignedJoinType)
        : base(targetAircraft, controllerAI, isProxy)
    {
        this.assignedJoinType = assignedJoinType;
    }

    public override Script GenerateScript()
    {
        var commonData = ControllerAI.CommonData;

        Script script = new(OnScriptComplete);

        // These words come from the alternative-request actions, which set cacheTranscription. The
        // usual fallback to LastWords applies when the current list is empty.
        var cachedWords = commonData.SpeechTranscription.Words;
        if (cachedWords.Count == 0) 
            cachedWords = commonData.SpeechTranscription.LastWords;
        
        var wantsOverhead = false;
        var wantsStraightIn = false;
        var wantsDownwind = false;
        
        // All three flags are collected across every word before choosing, so word order does not
        // affect the priority.
        foreach (var word in cachedWords)
        {
            var lower = word.ToLower();
            if (lower.Contains("overhead")) wantsOverhead = true;
            if (lower.Contains("straight")) wantsStraightIn = true;
            if (lower.Contains("downwind")) wantsDownwind = true;
        }
        
        if (wantsOverhead && assignedJoinType != VFRJoinType.Overhead)
        {
            var evaluation = script.NewEvaluatorCommunication(false);
            evaluation.pushScriptOnStart = new UK_VFR_OverheadJoinClearanceScript(TargetAircraft, 
                ControllerAI, IsProxy);
        }
        else if (wantsStraightIn && assignedJoinType != VFRJoinType.StraightIn)
        {
            var evaluation = script.NewEvaluatorCommunication(false);
            evaluation.pushScriptOnStart = new UK_VFR_StraightInClearanceScript(TargetAircraft, 
                ControllerAI, IsProxy);
        }
        else if (wantsDownwind && assignedJoinType != VFRJoinType.Downwind)
        {
            var evaluation = script.NewEvaluatorCommunication(false);
            evaluation.pushScriptOnStart = new UK_VFR_JoinClearanceScript(TargetAircraft, ControllerAI, IsProxy);
        }
        
        return script;
    }
}
