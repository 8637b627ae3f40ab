/*
 * Groups up to three triggers with the trigger position, the multi-trigger mode and the logical
 * relations between triggers, and validates them on construction. It also produces the command
 * list that SendRecordingParams appends after length and gap. The single-trigger constructor keeps
 * the defaults of Logical mode with two And relations. The list constructor checks count, mode,
 * position and relations.
 */
using System;
using System.Collections.Generic;

namespace SyvaZo.Extensions.RecData
{
    public class TriggersDataContainer
    {
        internal const int MaxNumOfTriggers = 3;

        public int TriggersPosition { get; private set; }
        public MultiTriggerModes TriggersMode { get; private set; } = MultiTriggerModes.Logical;
        /// <summary>
        /// Replaced only when a non-null list is passed to the list constructor.
        /// </summary>
        public List<LogicalTriggerRelation> TriggersLogicalConnection { get; private set; } = new List<LogicalTriggerRelation>() { LogicalTriggerRelation.And, LogicalTriggerRelation.And };
        public List<TriggerContainer> Triggers { get; } = new List<TriggerContainer>();

        public TriggersDataContainer(TriggerContainer trigger, int triggerPosition)
        {
            ValidateTrigPosition(triggerPosition);

            Triggers.Add(trigger);
            TriggersPosition = triggerPosition;
        }

        public TriggersDataContainer(List<TriggerContainer> triggers, MultiTriggerModes triggersMode, int triggerPosition, List<LogicalTriggerRelation> triggersLogicalConnection = null)
        {
            if (triggers is null)
            {
                throw new ArgumentNullException("Invalid input argument: triggers is null");
            }

            if (triggers.Count == 0)
            {
                throw new ArgumentException("Invalid input argument: triggers list must not be empty");
            }

            if (triggers.Count > MaxNumOfTriggers)
            {
                throw new ArgumentException($"Invalid input argument: triggers amount must be less or equal to {MaxNumOfTriggers}");
            }

            if (triggersMode != MultiTriggerModes.Logical && triggersMode != MultiTriggerModes.Serial)
            {
                throw new ArgumentException("Invalid input argument: triggersMode");
            }

            ValidateTrigPosition(triggerPosition);

            // Only the values are checked, not their count, and a list is accepted only in Logical
            // mode.
            if (triggersLogicalConnection != null)
            {
                if (triggersMode != MultiTriggerModes.Logical)
                {
                    throw new ArgumentException("Invalid input argument: cant use triggersLogicalConnection when triggersMode is not LogicalMode");
                }

                for (var i = 0; i < triggersLogicalConnection.Count; i++)
                {
                    if (triggersLogicalConnection[i] != LogicalTriggerRelation.And && triggersLogicalConnection[i] != LogicalTriggerRelation.Or)
                    {
                        throw new ArgumentException("Invalid input argument: triggersLogicalConnection, values must be 1 or 2");
                    }
                }

                TriggersLogicalConnection = triggersLogicalConnection;
            }

            if (triggersMode != MultiTriggerModes.Logical && triggersLogicalConnection != null)
            {
                throw new ArgumentException("Invalid input argument: cant use triggersLogicalConnection when triggersMode is not LogicalMode");
            }

            // The caller's list is stored as is, not copied, so later changes to it show in
            // Triggers.
            Triggers = triggers;
            TriggersMode = triggersMode;
            TriggersPosition = triggerPosition;

            if (triggersLogicalConnection != null)
            {
                TriggersLogicalConnection = triggersLogicalConnection;
            }
        }

        internal List<string> GetDownloadCommands(RecParamsResolver resolver)
        {
            // Commands go in this order: the trigger position, then the two relations and the mode
            // on advanced layouts, then each trigger's own commands.
            var commands = new List<string>()
            {
                $"A{resolver.RecTrigPos}={TriggersPosition}"
            };

            // Layouts without advanced support send no relations or mode, and SendRecordingParams
            // allows them only one trigger.
            if (resolver.Header.AdvancedRecSupported)
            {
                commands.Add($"ARecTrigsLogic[1]={(int)TriggersLogicalConnection[0]}");
                // With a single relation, the second is written as 1.
                if (TriggersLogicalConnection.Count > 1)
                {
                    commands.Add($"ARecTrigsLogic[2]={(int)TriggersLogicalConnection[1]}");
                }
                else
                {
                    commands.Add("ARecTrigsLogic[2]=1");
                }
                commands.Add($"ARecTrigsMode[1]={(int)TriggersMode}");
            }

            // All three slots are walked, and on advanced layouts the slots past the given
            // triggers get type 0. Two triggers with RecTrigValMax support give 1 + 3 + 5 + 5 + 1
            // = 15 commands.
            for (var i = 0; i < MaxNumOfTriggers; i++)
            {
                if (i < Triggers.Count)
                {
                    commands.AddRange(Triggers[i].GetDownloadCommands(resolver, i + 1));
                }
                else if (resolver.Header.AdvancedRecSupported)
                {
                    commands.Add($"ARecTrigTyp[{i + 1}]=0");
                }
            }

            return commands;
        }

        /// <summary>
        /// Accepts 0 to 100 inclusive; both constructors call it.
        /// </summary>
        private void ValidateTrigPosition(int triggerPosition)
        {
            if (triggerPosition < 0 || triggerPosition > 100)
            {
                throw new ArgumentException("Invalid input argument: triggerPosition must be between 0 and 100");
            }
        }
    }
}
