/*
 * Groups one to three triggers with a trigger position and, in logical mode, the And/Or relations
 * between them. It produces the full command list that sets up triggering. GetDownloadCommands
 * writes the position first, then the logic and mode settings when the header is advanced, then
 * each trigger's own commands. On advanced headers, unused slots get type 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SyvaZo.Services;
using SyvaZo.Shared;

namespace SyvaZo.Extensions.RecData
{
    public enum LogicalTriggerRelation { And = 1, Or = 2 }
    public enum MultiTriggerModes { Logical = 1, Serial = 2 }

    public class TriggersDataContainer
    {
        // Consts
        internal const int MaxNumOfTriggers = 3;

        // Read values
        public int TriggersPosition { get; }
        public List<TriggerContainer> Triggers { get; }
        /// <summary>
        /// The single-trigger constructor keeps this Logical default.
        /// </summary>
        public MultiTriggerModes TriggersMode { get; } = MultiTriggerModes.Logical;
        /// <summary>
        /// Written as RecTrigsLogic[1] and [2]; both default to And.
        /// </summary>
        public List<LogicalTriggerRelation> TriggersLogicalConnection { get; } = new List<LogicalTriggerRelation>
                                        {LogicalTriggerRelation.And, LogicalTriggerRelation.And};
        public TriggersDataContainer(TriggerContainer trigger, int triggerPosition)
        {
            ValidateTrigPosition(triggerPosition);
            TriggersLogicalConnection = new List<LogicalTriggerRelation>
                                        {LogicalTriggerRelation.And, LogicalTriggerRelation.And};
            Triggers = new List<TriggerContainer>{ trigger };
            TriggersPosition = triggerPosition;
        }

        public TriggersDataContainer(List<TriggerContainer> triggers, MultiTriggerModes triggersMode,
                               int triggerPosition,
                               List<LogicalTriggerRelation> triggersLogicalConnection = null)
        {
            // Only the count is checked; the caller's list is stored as is, so changes made to it
            // later appear in the commands.
            if (triggers == null || triggers.Count < 1 || triggers.Count > MaxNumOfTriggers)
                throw new ArgumentException("Invalid input argument: must define 1 to " + MaxNumOfTriggers + " triggers");
            // A relation list with serial mode is rejected; passing null keeps And, And.
            if (triggersMode != MultiTriggerModes.Logical && triggersLogicalConnection != null)
                throw new ArgumentException("Invalid input argument: triggersLogicalConnection is supported only in 'LogicalMode'");

            ValidateTrigPosition(triggerPosition);
            // A caller's list is used even with fewer than two entries. GetDownloadCommands falls
            // back for the second relation, but it needs at least one entry.
            TriggersLogicalConnection = triggersLogicalConnection ??
                                        new List<LogicalTriggerRelation>
                                        {LogicalTriggerRelation.And, LogicalTriggerRelation.And};
            Triggers = triggers;
            TriggersMode = triggersMode;
            TriggersPosition = triggerPosition;
        }

        internal List<string> GetDownloadCommands(RecParamsResolver resolver)
        {
            var returnList = new List<string>
                             {
                                 $"A{resolver.RecTrigPos}={TriggersPosition}"
                             };
            if (resolver.Header.AdvancedRecSupported)
            {
                returnList.Add($"A{DataRecParams.RecTrigsLogicS}[1]={(int)TriggersLogicalConnection[0]}");
                // A one-entry list still writes a second relation, with value 1, which equals And.
                if (TriggersLogicalConnection.Count > 1)
                    returnList.Add($"A{DataRecParams.RecTrigsLogicS}[2]={(int)TriggersLogicalConnection[1]}");
                else returnList.Add("A" + DataRecParams.RecTrigsLogicS + "[2]=1");
                returnList.Add($"A{DataRecParams.RecTrigsModeS}[1]={(int)TriggersMode}");
            }

            // Always walks all three slots. With two triggers, slots 1 and 2 get full commands,
            // and slot 3 gets only RecTrigTyp[3]=0, and only on advanced headers.
            for (int i = 0; i < MaxNumOfTriggers; i++)
            {
                if (i < Triggers.Count)
                    returnList.AddRange(Triggers[i].GetDownloadCommands(resolver, i+1));
                else if (resolver.Header.AdvancedRecSupported) // Reset trigger
                    returnList.Add($"A{DataRecParams.RecTrigTypS}[{i+1}]=0");
            }
            return returnList;
        }

        private static void ValidateTrigPosition(int triggerPosition)
        {
            // Accepts 0 to 100 inclusive; anything else throws before any state is set.
            if (triggerPosition < 0 || triggerPosition > 100)
                throw new ArgumentException("Invalid input argument: triggerPosition must be between " + 0 + " and " + 100);
        }
    }
}
