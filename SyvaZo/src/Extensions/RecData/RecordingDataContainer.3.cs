/*
 * Parses a recorder upload, a comma-separated list of numbers laid out as a HeaderBase describes.
 * The result holds the recording length and gap, the trigger setup, one VectorDataContainer per
 * used vector slot with its samples, and a time axis in seconds. The constructor runs the readers
 * in order: the CCC pass builds VectorsData, and the sample pass then fills it, so that order must
 * stay.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyvaZo.Extensions.RecData
{
    public class RecordingDataContainer
    {
        private readonly CommAPI _API;

        public int RecGap { get; private set; }
        public int RecLength { get; private set; }
        public TriggersDataContainer Triggers { get; private set; }
        public List<VectorDataContainer> VectorsData { get; private set; } = new List<VectorDataContainer>();
        public List<double> RecTimeSec { get; } = new List<double>();

        internal RecordingDataContainer(string recordedData, HeaderBase header, CommAPI api)
        {
            // double.Parse follows the current culture and throws on any empty or non-numeric
            // item.
            var data = recordedData.Split(',').Select(d => double.Parse(d)).ToList();

            // Requires at least all values before the sample section; a reply with exactly that
            // many values yields no samples.
            if (data.Count < header.RecDataDataBeginIdx)
            {
                throw new FormatException($"Uploaded data length ({data.Count}) is too short");
            }

            _API = api;
            RecLength = (int)data[header.RecLengthIdx];
            RecGap = (int)data[header.RecGapIdx];
            Triggers = header.RecTrigsLogicSupported ? ReadComplexTriggersFromData(data, header) : ReadNormalTriggersFromData(data, header);

            ReadRecParamsCCCAndUserUnits(data, header);
            ReadRecParamsData(data, header);

            // The time of sample i is i*RecGap/CurrentLoopSampleRate. With gap 2 at a rate of
            // 10000, each step is 0.0002 s, so sample 5 is at 0.001 s.
            for (int i = 0; i < RecLength; i++)
            {
                RecTimeSec.Add((double)i * RecGap / api.IdentityContainer.CurrentLoopSampleRate);
            }
        }

        private TriggersDataContainer ReadComplexTriggersFromData(List<double> data, HeaderBase header)
        {
            var triggersContainer = new List<TriggerContainer>();

            // Reads up to three triggers; the first is always read, and a later slot with type 0
            // ends the list.
            for (var i = 0; i < TriggersDataContainer.MaxNumOfTriggers; i++)
            {
                if (i != 0 && data[header.RecTrigTypBeginIdx + i] == 0)
                {
                    break;
                }

                var trigType = (int)data[header.RecTrigTypBeginIdx + i];
                var trigSrc = (int)data[header.RecTrigSrcBeginIdx + i];
                var trigVal = (int)data[header.RecTrigValBeginIdx + i];
                var trigMask = (int)data[header.RecTrigMaskBeginIdx + i];
                var trigValMax = (int)data[header.RecTrigValMaxBeginIdx + i];
                triggersContainer.Add(new TriggerContainer(_API, trigType, trigSrc, trigVal, trigMask, trigValMax));
            }

            var multiTrigsMode = (MultiTriggerModes)(int)data[header.RecTrigsModeIdx];

            // In Serial mode no relations are read and null is passed, so the container keeps its
            // default relations.
            var trigsConnection =
                multiTrigsMode != MultiTriggerModes.Serial ?
                    new List<LogicalTriggerRelation>()
                    {
                         (LogicalTriggerRelation)(int)data[header.RecTrigsLogicRelationBeginIdx],
                         (LogicalTriggerRelation)(int)data[header.RecTrigsLogicRelationBeginIdx + 1]
                   }
                   : null;

            return new TriggersDataContainer(triggersContainer, multiTrigsMode, (int)data[header.RecTrigPosIdx], trigsConnection);
        }

        private TriggersDataContainer ReadNormalTriggersFromData(List<double> data, HeaderBase header)
        {
            // Layouts without trigger logic hold a single trigger at the begin indices.
            var trigType = (int)data[header.RecTrigTypBeginIdx];
            var trigSrc = (int)data[header.RecTrigSrcBeginIdx];
            var trigVal = (int)data[header.RecTrigValBeginIdx];
            var trigMask = (int)data[header.RecTrigMaskBeginIdx];
            var trigValMax = (int)data[header.RecTrigValMaxBeginIdx];
            var trigPosition = (int)data[header.RecTrigPosIdx];

            return new TriggersDataContainer(
                new TriggerContainer(_API, trigType, trigSrc, trigVal, trigMask, trigValMax),
                trigPosition);
        }

        private void ReadRecParamsCCCAndUserUnits(List<double> data, HeaderBase header)
        {
            // Every slot up to MaxNumOfRecVectors is examined. A CCC of 0, as SendRecordingParams
            // writes for unused slots, gets no entry, so VectorsData holds the used slots in slot
            // order.
            for (var i = 0; i < _API.IdentityContainer.MaxNumOfRecVectors; i++)
            {
                var vecCCC = (int)data[header.RecDataFirstCCCIdx + i];

                if (vecCCC == 0)
                {
                    continue;
                }

                var userUnit = (int)data[header.GetUserUnitsIndex(i)];

                VectorsData.Add(new VectorDataContainer(vecCCC, userUnit, _API));
            }
        }

        private void ReadRecParamsData(List<double> data, HeaderBase header)
        {
            // Samples are interleaved round-robin over the used vectors. With 3 vectors and
            // samples starting at 80, values 80, 81 and 82 go to vectors 0, 1 and 2, and value 83
            // goes back to vector 0.
            var vecDataIdx = 0;

            for (var i = header.RecDataDataBeginIdx; 
                 i < data.Count;
                 i++)
            {
                VectorsData[vecDataIdx].Values.Add(data[i]);
                vecDataIdx++;

                if (vecDataIdx == VectorsData.Count)
                {
                    vecDataIdx = 0;
                }
            }
        }
    }
}
