/*
 * Holds the whole trigger setup, checked on construction: one to three triggers, how they combine
 * through a mode and two logic relations, and the trigger position. GetDownloadCommands emits the
 * position, logic and mode, then each trigger's assignments. On controllers with advanced
 * recording, it also clears the unused slots.
 */
using SyvaZo.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyvaZo.Extensions.RecData
{
    public class TriggersDataContainer
    {
        internal const int MaxNumOfTriggers = 3;
        public int TriggersPosition { get; }
        /// <summary>
        /// Logical is the default, so the single-trigger constructor leaves the mode Logical.
        /// </summary>
        public MultiTriggerModes TriggersMode { get; } = MultiTriggerModes.Logical;
        public List<LogicalTriggerRelation> TriggersLogicalConnection { get; }
        public List<TriggerContainer> Triggers { get; }

        /// <summary>
        /// The position must lie between 0 and 100, and the relations are fixed at And, And.
        /// </summary>
        public TriggersDataContainer(TriggerContainer trigger, int triggerPosition)
        {
            ValidateTrigPosition(triggerPosition);

            TriggersLogicalConnection = [LogicalTriggerRelation.And, LogicalTriggerRelation.And];
            Triggers = [trigger];
            TriggersPosition = triggerPosition;
        }

        public TriggersDataContainer(List<TriggerContainer> triggers, MultiTriggerModes triggersMode,
                                        int triggerPosition, List<LogicalTriggerRelation> triggersLogicalConnection = null)
        {
            if (triggers == null || triggers.Count < 1 || triggers.Count > MaxNumOfTriggers)
                throw new ArgumentException($"Invalid input argument: must define 1 to {MaxNumOfTriggers} triggers");

            // Relations may be given only in Logical mode; when omitted, they default to And, And.
            if (triggersMode != MultiTriggerModes.Logical && triggersLogicalConnection != null)
                throw new ArgumentException($"Invalid input argument: {nameof(triggersLogicalConnection)} is supported only in '{nameof(MultiTriggerModes.Logical)}Mode'");

            ValidateTrigPosition(triggerPosition);

            TriggersLogicalConnection = triggersLogicalConnection == null ?
                [LogicalTriggerRelation.And, LogicalTriggerRelation.And] : triggersLogicalConnection;
            Triggers = triggers;
            TriggersMode = triggersMode;
            TriggersPosition = triggerPosition;
        }

        internal List<string> GetDownloadCommands(RecParamsResolver resolver)
        {
            // The position is sent first, named "ARecTrigPos[1]" or "ARecTrigPos" depending on the
            // resolver.
            var commands = new List<string>();

            // Set posotion
            commands.Add($"A{resolver.RecTrigPos}={TriggersPosition}");

            if (resolver.Header.AdvancedRecSupported)
            {
                // Set concatenation
                commands.Add($"ARecTrigsLogic[1]={(int)TriggersLogicalConnection[0]}");
                // A relation list with a single entry sends 1 for the second relation.
                if (TriggersLogicalConnection.Count > 1)
                    commands.Add($"ARecTrigsLogic[2]={(int)TriggersLogicalConnection[1]}");
                else
                    commands.Add("ARecTrigsLogic[2]=1");

                // Set trigger mode
                commands.Add($"ARecTrigsMode[1]={(int)TriggersMode}");
            }

            // Send trigger parames
            for (int i = 0; i < MaxNumOfTriggers; i++)
            {
                // Trigger i is numbered i + 1; with one trigger on an advanced controller, slots 2
                // and 3 get type 0. Without advanced recording, only existing triggers are sent,
                // and the manager has already refused more than one there.
                if (i < Triggers.Count)
                    commands.AddRange(Triggers[i].GetDownloadCommands(resolver, i + 1));
                else if (resolver.Header.AdvancedRecSupported)
                    commands.Add($"ARecTrigTyp[{i + 1}]=0");
            }

            return commands;
        }

        private static void ValidateTrigPosition(int triggerPosition)
        {
            // The bounds are inclusive: 0 and 100 pass, and 101 fails.
            if (triggerPosition < 0 || triggerPosition > 100)
                throw new ArgumentException($"Invalid input argument: {nameof(triggerPosition)} must be between {0} and {100}");
        }
    }
}
