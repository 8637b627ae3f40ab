/*
 * Holds one recording trigger, checked against the controller's limits, and turns it into
 * assignment commands. The public constructor takes the source as a mnemonic and resolves its CAN
 * code. The internal one takes the code, resolves the mnemonic and then runs the public one, so
 * both paths apply the same checks. TriggersDataContainer calls GetDownloadCommands with a 1-based
 * trigger index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SyvaZo.Services;
using SyvaZo.Shared;

namespace SyvaZo.Extensions.RecData
{
    public class TriggerContainer
    {
        // Read values
        public int SrcCCC { get; }
        public string SrcMnemonic { get; }
        public long Mask { get; }
        public int Type { get; }
        public double Value { get; }
        public double MaxValue { get; }
        
        public TriggerContainer(CommAPI api, int trigType, string trigMnemonic,
                                double trigVal, long trigMask, double trigValMax = 0)
        {
            RecParamsResolver.ValidateAPI(api);

            var data = api.MessagesContainer.GetDataFromMnemonic(DataRecParams.RecTrigTypS);
            // Both limits come from the controller's own RecTrigTyp data, so which types are valid
            // depends on the connected controller.
            if (trigType < data.MinValue || trigType > data.MaxValue)
                throw new Exception("Invalid input argument: trigType");

            SrcCCC = CanDescriptionBuilder.GetCanDescriptionFromParameter(trigMnemonic,
                                           api.IdentityContainer.NumberOfAxes, api.MessagesContainer);
            SrcMnemonic = trigMnemonic;
            Mask = trigMask;
            Type = trigType;
            Value = trigVal;
            MaxValue = trigValMax;
        }

        internal TriggerContainer(CommAPI api, int trigType, int trigSrcCCC,
                                  double trigVal, long trigMask, double trigValMax = 0)
            : this(api, trigType, CanDescriptionBuilder.GetParameterFromCanDescription(trigSrcCCC, api.MessagesContainer),
                   trigVal, trigMask, trigValMax) {}

        internal List<string> GetDownloadCommands(RecParamsResolver resolver, int trigID)
        {
            // Without double support, the mask must fit in an int and both values must be whole:
            // 2.5 is rejected, 2.0 passes and is sent as 2.
            if (!resolver.DoubleSupported &&
                (Mask > int.MaxValue || Mask < int.MinValue || (int)Value != Value || (int)MaxValue != MaxValue))
                throw new Exception("Connected controller doesn't support 'double' trigger values");

            // Only advanced headers index the trigger; otherwise every trigger writes the same
            // unindexed mnemonics.
            var idxStr = resolver.Header.AdvancedRecSupported ? $"[{trigID}]" : "";
            var returnList = new List<string>
            {
                $"A{DataRecParams.RecTrigTypS}{idxStr}={Type}",
                $"A{DataRecParams.RecTrigSrcS}{idxStr}={SrcCCC}",
                $"A{DataRecParams.RecTrigValS}{idxStr}={(resolver.DoubleSupported ? Value : (int)Value).ToString(CultureInfo.InvariantCulture)}",
                $"A{DataRecParams.RecTrigMaskS}{idxStr}={Mask}"
            };
            // The maximum value is sent only when the controller has the trigger-logic mnemonic;
            // otherwise MaxValue is dropped.
            if (resolver.RecTrigValMaxSupported)
                returnList.Add($"A{DataRecParams.RecTrigValMaxS}{idxStr}={(resolver.DoubleSupported ? MaxValue : (int)MaxValue).ToString(CultureInfo.InvariantCulture)}");
            return returnList;
        }
    }
}
