/*
 * Turns the comma-separated upload reply into typed results. It parses every field as a double and
 * reads length, gap and the trigger setup at the positions the header gives. It then builds one
 * VectorDataContainer per used recording slot and hands out the remaining numbers to them in turn.
 * A time axis in seconds is derived from length, gap and the controller's sample rate.
 */
using SyvaZo.Shared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyvaZo.Extensions.RecData
{
    public class RecordingDataContainer
    {
        private readonly CommAPI _API;
        public List<VectorDataContainer> VectorsData { get; private set; } = [];
        public List<double> RecTimeSec { get; } = [];
        public int RecGap { get; private set; }
        public int RecLength { get; private set; }
        public TriggersDataContainer Triggers { get; private set; }

        internal RecordingDataContainer(string recordedData, HeaderBase header, CommAPI api)
        {
            // Any non-numeric field makes double.Parse throw, and the manager reports that through
            // OnError.
            var data = recordedData.Split(',').Select(d => double.Parse(d)).ToList();
            // This only guarantees that the list reaches the position where sample data begins,
            // which lies past every header field.
            if (data.Count < header.RecDataDataBeginIdx)
                throw new FormatException($"Uploaded data length ({data.Count}) is too short");

            _API = api;
            RecLength = (int)data[header.RecLengthIdx];
            RecGap = (int)data[header.RecGapIdx];

            // Layouts with trigger logic store up to three triggers plus mode and relations; the
            // others store one trigger.
            Triggers = header.RecTrigsLogicSupported ? ReadComplexTriggersFromData(data, header) : ReadNormalTriggersFromData(data, header);

            ReadRecParamsCCCAndUserUnits(data, header);
            // Data is read after the slots are known because it is shared out over VectorsData;
            // the time axis that follows has RecLength points at i × RecGap / sample rate, e.g.
            // gap 2 at 20000 spaces points 0.0001 s apart.
            ReadRecParamsData(data, header);

            // Create time vector
            for (int i = 0; i < RecLength; i++)
                RecTimeSec.Add((double)i * RecGap / api.IdentityContainer.CurrentLoopSampleRate);
        }

        private TriggersDataContainer ReadComplexTriggersFromData(List<double> data, HeaderBase header)
        {
            // Read triggers
            List<TriggerContainer> triggers = [];
            for (int i = 0; i < TriggersDataContainer.MaxNumOfTriggers; i++)
            {
                // Trigger 1 is always read; reading stops at the first later trigger whose type is
                // 0, so slots after an empty one are ignored.
                if (i != 0 && data[header.RecTrigTypBeginIdx + i] == 0)
                    break;
                
                int type = (int)data[header.RecTrigTypBeginIdx + i];
                int src = (int)data[header.RecTrigSrcBeginIdx + i];
                int val = (int)data[header.RecTrigValBeginIdx + i];
                int mask = (int)data[header.RecTrigMaskBeginIdx + i];
                int max = (int)data[header.RecTrigValMaxBeginIdx + i];
                triggers.Add(new TriggerContainer(_API, type, src, val, mask, max));
            }

            //RecTrigsMode
            var multiTriggerMode = (MultiTriggerModes)(int)data[header.RecTrigsModeIdx];

            //RecTrigsLogic
            List<LogicalTriggerRelation> trigLogicRealtion = 
                (multiTriggerMode == MultiTriggerModes.Serial)
                    ? null 
                    : [(LogicalTriggerRelation)(int)data[header.RecTrigsLogicRelationBeginIdx], (LogicalTriggerRelation)(int)data[header.RecTrigsLogicRelationBeginIdx + 1]];

            //RecTrigPos
            int pos = (int)data[header.RecTrigPosIdx];

            // Relations are null in serial mode, which the constructor requires for any mode other
            // than Logical, and otherwise come from two consecutive positions.
            return new TriggersDataContainer(triggers, multiTriggerMode, pos, trigLogicRealtion);
        }

        private TriggersDataContainer ReadNormalTriggersFromData(List<double> data, HeaderBase header)
        {
            // Read triggers info
            int type = (int)data[header.RecTrigTypBeginIdx];
            int src = (int)data[header.RecTrigSrcBeginIdx];
            int val = (int)data[header.RecTrigValBeginIdx];
            int mask = (int)data[header.RecTrigMaskBeginIdx];
            int max = (int)data[header.RecTrigValMaxBeginIdx];
            int pos = (int)data[header.RecTrigPosIdx];

            // Uses the single-trigger constructor, so the mode stays Logical with And, And
            // relations.
            return new TriggersDataContainer(new TriggerContainer(_API, type, src, val, mask, max), pos);
        }


        private void ReadRecParamsCCCAndUserUnits(List<double> data, HeaderBase header)
        {
            // Every slot up to MaxNumOfRecVectors is visited, and a CCC of 0 marks an unused slot;
            // units are still looked up by slot number i, not by how many vectors were added.
            for (var i = 0; i < _API.IdentityContainer.MaxNumOfRecVectors; i++)
            {
                int ccc = (int)data[header.RecDataFirstCCCIdx + i];

                if (ccc == 0)
                    continue;

                var unit = (int)data[header.GetUserUnitsIndex(i)];

                VectorsData.Add(new VectorDataContainer(ccc, unit, _API));
            }
        }

        private void ReadRecParamsData(List<double> data, HeaderBase header)
        {
            int vectorsIdx = 0;
            // Values after the header are interleaved sample by sample: with three vectors,
            // positions 80, 81 and 82 go to vectors 0, 1 and 2, and 83 goes back to vector 0.
            for (int i = header.RecDataDataBeginIdx; i < data.Count; i++)
            {
                VectorsData[vectorsIdx].Values.Add(data[i]);
                vectorsIdx++;
                if (vectorsIdx == VectorsData.Count)
                    vectorsIdx = 0;
            }
        }
    }
}
