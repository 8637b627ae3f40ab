/*
 * Describes one trigger: its type, source signal, value, mask and upper value. The source is kept
 * both as a mnemonic and as its CCC code. GetDownloadCommands turns the trigger into controller
 * assignments numbered by the trigger's position.
 */
using SyvaZo.Services;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SyvaZo.Extensions.RecData
{
    public class TriggerContainer
    {
        private static readonly CanDescriptionBuilder _CDB = new();

        public int Type { get; }
        public int SrcCCC { get; }
        public string SrcMnemonic { get; }
        public double Value { get; }
        public long Mask { get; }
        public double MaxValue { get; }

        public TriggerContainer(CommAPI api, int trigType, string trigMnemonic, double trigVal, long trigMask, double trigValMax = 0)
        {
            RecParamsResolver.ValidateAPI(api);

            // Allowed types come from the controller's limits for RecTrigTyp; a value outside them
            // fails before anything is stored.
            var triggerPropData = api.MessagesContainer.GetDataFromMnemonic("RecTrigTyp");
            if (trigType < triggerPropData.MinValue || trigType > triggerPropData.MaxValue)
                throw new Exception("Invalid input argument: trigType");

            SrcCCC = _CDB.GetCanDescriptionFromParameter(trigMnemonic, api.IdentityContainer.NumberOfAxes, api.MessagesContainer);
            SrcMnemonic = trigMnemonic;
            Mask = trigMask;
            Type = trigType;
            Value = trigVal;
            MaxValue = trigValMax;
        }

        /// <summary>
        /// Triggers read from an upload arrive as a CCC, which is turned back into a mnemonic so
        /// that both paths go through the same checks.
        /// </summary>
        internal TriggerContainer(CommAPI api, int trigType, int trigSrcCCC, double trigVal, long trigMask, double trigValMax = 0) :
            this(api, trigType, _CDB.GetParameterFromCanDescription(trigSrcCCC, api.MessagesContainer), trigVal, trigMask, trigValMax) { }
        internal List<string> GetDownloadCommands(RecParamsResolver resolver, int trigID)
        {
            // Without double support, the mask must fit an int and both values must be whole, e.g.
            // 2.5 is rejected while 3.0 passes and is sent as 3.
            if (!resolver.DoubleSupported)
            {
                if (Mask is > int.MaxValue or < int.MinValue ||
                    (int)Value != Value ||
                    (int)MaxValue != MaxValue)
                    throw new Exception("Connected controller doesn't support 'double' trigger values");
            }

            // Example: trigger 2 on a controller with advanced recording yields
            // "ARecTrigTyp[2]=…", and other controllers get no index.
            string indexer = resolver.Header.AdvancedRecSupported ? $"[{trigID}]" : "";

            var params2Send = new List<string>
            {
                $"ARecTrigTyp{indexer}={Type}",
                $"ARecTrigSrc{indexer}={SrcCCC}",
                $"ARecTrigVal{indexer}={(resolver.DoubleSupported ? Value : (int)Value).ToString(CultureInfo.InvariantCulture)}",
                $"ARecTrigMask{indexer}={Mask}"
            };

            // The upper value is sent only when the controller knows RecTrigsLogic.
            if (resolver.RecTrigValMaxSupported)
                params2Send.Add($"ARecTrigValMax{indexer}={(resolver.DoubleSupported ? MaxValue : (int)MaxValue).ToString(CultureInfo.InvariantCulture)}");

            return params2Send;
        }
    }
}
