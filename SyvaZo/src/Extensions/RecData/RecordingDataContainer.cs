/*
 * Parses one recording upload into typed fields. The comma-separated text becomes a list of
 * integers, and the given header supplies the position of every fixed field. Triggers are read in
 * one of two layouts, then each used vector slot gets a container, and all data after
 * RecDataDataBeginIdx is dealt round-robin into those vectors. Finally a time axis of RecLength
 * points is built. Any malformed token or too-short upload throws from the constructor.
 */
using SyvaZo.Services;
using SyvaZo.Shared;
using System;
using System.Collections.Generic;

namespace SyvaZo.Extensions.RecData
{
    public class RecordingDataContainer
    {
        // Api used to be used later in data uploads
        private readonly CommAPI _API;

        /// <summary>
        /// The resolution sampling gap, i.e, how many samples
        /// are taken between each sampled recording point
        /// </summary>
        public int RecGap { get; private set; }

        /// <summary>
        /// Number of recorded points as read from the upload. It also sets how many entries
        /// RecTimeSec receives.
        /// </summary>
        public int RecLength { get; private set; }

        /// <summary>
        /// Container for all the recording trigger - trigger mode + relevant triggers and values
        /// </summary>
        public TriggersDataContainer Triggers { get; private set; }

        /// <summary>
        /// In Hz
        /// </summary>
        public int ControllerSampleRate { get; private set; }

        public int IndexOfFirstElement { get; private set; }

        /// <summary>
        /// Central point of recording, where the trigger was registered, can be negative!
        /// </summary>
        public int IndexOfTriggerLocation { get; private set; }

        public int IndexOfLastElement { get; private set; }

        /// <summary>
        /// An array containing the data of all recording vectors
        /// </summary>
        public List<VectorDataContainer> VectorsData { get; } = new List<VectorDataContainer>();

        /// <summary>
        /// Array of sample time to produce chart - first element is trigger
        /// </summary>
        public List<double> RecTimeSec { get; } = new List<double>();

        /// <summary>
        /// Constructor, can be created only by API
        /// </summary>
        /// <param name="recordedData">Recorded data that was uploaded</param>
        internal RecordingDataContainer(string recordedData, HeaderBase header, CommAPI api)
        {
            // Parse the data from the uploaded string
            string[] tokens = recordedData.Split(',');

            // Add all data exist to container
            var data = new List<long>(tokens.Length);
            // Empty tokens, such as the one after a trailing comma, are skipped. Any other
            // non-numeric token makes long.Parse throw.
            for (int i = 0; i < tokens.Length; ++i)
            {
                string tkn = tokens[i].Trim();
                if (tkn.Length > 0)
                {
                    data.Add(long.Parse(tkn));
                }
            }

            // Guards the direct indexing below, since the fixed header positions of every layout
            // lie below RecDataDataBeginIdx.
            if (data.Count < header.RecDataDataBeginIdx)
            {
                throw new FormatException($"Uploaded data length ({data.Count}) is too short");
            }

            // Stored first because the trigger and vector readers below use it.
            _API = api;
            RecLength = (int)data[header.RecLengthIdx];
            RecGap = (int)data[header.RecGapIdx];

            // Fetching triggers information - differs if complex triggers are supported
            Triggers = header.RecTrigsLogicSupported ?
                                ReadComplexTriggersFromData(data, header) :
                                ReadNormalTriggersFromData(data, header);

            // Rest of the uploaded data
            ControllerSampleRate = (int)data[header.ControllerSampleRateIdx];
            IndexOfFirstElement = (int)data[header.IndexOfFirstElementIdx];
            IndexOfTriggerLocation = (int)data[header.IndexOfTriggerLocationIdx];
            IndexOfLastElement = (int)data[header.IndexOfLastElementIdx];

            // Order matters: the CCC pass creates VectorsData, and the data pass then fills those
            // vectors.
            ReadRecParamsCCCAndUserUnits(data, header);
            ReadRecParamsData(data, header);

            // Recording time graph calculation
            for (int i = 0; i < RecLength; i++)
            {
                // Uses the API's current loop sample rate, not the ControllerSampleRate read
                // above. For example, RecGap 4 at a rate of 20000 puts point 5 at 5 * 4 / 20000 =
                // 0.001.
                RecTimeSec.Add((double)i * RecGap / api.IdentityContainer.CurrentLoopSampleRate);
            }
        }

        /// <summary>
        /// Read the complex triggers logic from the uploaded data
        /// </summary>
        /// <param name="data">The uploaded data</param>
        /// <param name="header">The header format</param>
        /// <returns>A container with the triggers, the triggers mode and the logical relations</returns>
        private TriggersDataContainer ReadComplexTriggersFromData(List<long> data, HeaderBase header)
        {
            // Triggers
            var triggersContainer = new List<TriggerContainer>();
            // Up to three triggers are read. The first is always kept, and the first later trigger
            // whose type is 0 ends the list.
            for (int i = 0; i < 3; i++)
            {
                // If type = none, and not trigger No. 1 - do not add this trigger
                if (i != 0 && data[header.RecTrigTypBeginIdx + i] == 0)
                {
                    break;
                }

                int type = (int)data[header.RecTrigTypBeginIdx + i];
                int src = (int)data[header.RecTrigSrcBeginIdx + i];
                double val = ResolveTriggerValue(data[header.RecTrigValBeginIdx + i], src);
                long mask = data[header.RecTrigMaskBeginIdx + i];
                // Both limits are resolved through the trigger source's CCC, so they come back in
                // that parameter's numeric form.
                double valMax = ResolveTriggerValue(data[header.RecTrigValMaxBeginIdx + i], src);

                triggersContainer.Add(new TriggerContainer(_API, type, src, val, mask, valMax));
            }

            var mode = (MultiTriggerModes)data[header.RecTrigsModeIdx];

            // Two relations are read from consecutive positions for every mode except Serial; in
            // Serial mode the list is null.
            List<LogicalTriggerRelation> relations = mode != MultiTriggerModes.Serial ?
                                                        new List<LogicalTriggerRelation>() { (LogicalTriggerRelation)data[header.RecTrigsLogicRelationBeginIdx],
                                                                                            (LogicalTriggerRelation)data[header.RecTrigsLogicRelationBeginIdx + 1] } :
                                                        null;

            return new TriggersDataContainer(triggersContainer, mode, (int)data[header.RecTrigPosIdx], relations);
        }

        /// <summary>
        /// Read the rec trigger out of the uploaded data
        /// </summary>
        /// <param name="data">The uploaded data</param>
        /// <param name="header">The header format</param>
        /// <returns>A container with the trigger</returns>
        private TriggersDataContainer ReadNormalTriggersFromData(List<long> data, HeaderBase header)
        {
            int type = (int)data[header.RecTrigTypBeginIdx];
            int src = (int)data[header.RecTrigSrcBeginIdx];
            double val = ResolveTriggerValue(data[header.RecTrigValBeginIdx], src);
            long mask = data[header.RecTrigMaskBeginIdx];
            double valMax = ResolveTriggerValue(data[header.RecTrigValMaxBeginIdx], src);
            int trigPos = (int)data[header.RecTrigPosIdx];

            // Layouts without trigger logic carry one trigger, read at the begin positions.
            return new TriggersDataContainer(new TriggerContainer(_API, type, src, val, mask, valMax), trigPos);
        }

        /// <summary>
        /// Read recoded CCC and user units from the uploaded data and store it in the vector container
        /// </summary>
        /// <param name="data">The uploaded data</param>
        /// <param name="header">The header format</param>
        private void ReadRecParamsCCCAndUserUnits(List<long> data, HeaderBase header)
        {
            // Walks every vector slot up to the controller's maximum. Slot i's CCC is at
            // RecDataFirstCCCIdx + i, and a CCC of 0 marks an unused slot.
            for (int i = 0; i < _API.IdentityContainer.MaxNumOfRecVectors; i++)
            {
                // Do not add vectors that were not requested / are empty
                int ccc = (int)data[header.RecDataFirstCCCIdx + i];
                if (ccc == 0)
                {
                    continue;
                }

                // Looked up by slot number, not by how many vectors were added, so a skipped slot
                // does not shift later ones.
                int userUnits = (int)data[header.GetUserUnitsIndex(i)];

                VectorsData.Add(new VectorDataContainer(ccc, userUnits, _API));
            }
        }

        /// <summary>
        /// Read recorded data from the uploaded data and store it in the vector container
        /// </summary>
        /// <param name="data">The uploaded data</param>
        /// <param name="header">The header format</param>
        private void ReadRecParamsData(List<long> data, HeaderBase header)
        {
            int index = 0;

            // Data points are interleaved in VectorsData order. For example, with two vectors in
            // the V3 layout, position 80 goes to vector 0, 81 to vector 1, and 82 to vector 0
            // again.
            for (int i = header.RecDataDataBeginIdx; i < data.Count; ++i)
            {
                VectorDataContainer container = VectorsData[index];

                // Resolved with the vector's own metadata, with float support passed as true.
                container.Values.Add(FloatHelper.ResolveFloatingPoint(container.MsgData, data[i],
                                                                      _API.IdentityContainer.Features_01.DoublePhase_1_Supported, true));

                // The vectors are sampled all at the same order, reset the list index once all relevant CCCs are passed
                index++;
                if (index == VectorsData.Count)
                {
                    index = 0;
                }
            }
        }

        /// <summary>
        /// Trigger values are raw integers whose meaning depends on the source parameter. Resolving
        /// by CCC finds that parameter in the API's message set.
        /// </summary>
        private double ResolveTriggerValue(long val, int trigSrcCCC)
        {
            return FloatHelper.ResolveFromCCC(trigSrcCCC,
                                              val,
                                              _API.MessagesContainer,
                                              _API.IdentityContainer.Features_01.DoublePhase_1_Supported,
                                              true);
        }
    }
}
