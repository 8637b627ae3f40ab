/*
 * Holds one recorder trigger and turns it into the controller commands that set it. It stores the
 * trigger's type, its source parameter as both mnemonic and CCC, its value, mask and maximum
 * value. User-built triggers name the source mnemonic. Triggers read from an upload arrive with a
 * CCC, which is converted and passed through the same constructor, so both kinds get the same type
 * check.
 */
using SyvaZo.Services;
using System;
using System.Collections.Generic;

namespace SyvaZo.Extensions.RecData
{
    public class TriggerContainer
    {
        private static readonly CanDescriptionBuilder _CDB = new CanDescriptionBuilder();

        public int SrcCCC { get; }

        public string SrcMnemonic { get; }

        public int Mask { get; }

        public int Type { get; }
        public int Value { get; }

        public int MaxValue { get; }

        public TriggerContainer(CommAPI api, int trigType, string trigMnemonic, int trigVal, int trigMask, int trigValMax = 0)
        {
            RecParamsResolver.ValidateAPI(api);

            var trigMessageData = api.MessagesContainer.GetDataFromMnemonic("RecTrigTyp");

            // The type must lie within the range the controller declares for RecTrigTyp.
            if (trigType < trigMessageData.MinValue || trigType > trigMessageData.MaxValue)
            {
                throw new Exception("Invalid input argument: trigType");
            }

            SrcCCC = _CDB.GetCanDescriptionFromParameter(trigMnemonic, api.IdentityContainer.NumberOfAxes, api.MessagesContainer);
            SrcMnemonic = trigMnemonic;
            Mask = trigMask;
            Type = trigType;
            Value = trigVal;
            MaxValue = trigValMax;
        }

        internal TriggerContainer(CommAPI api, int trigType, int trigSrcCCC, int trigVal, int trigMask, int trigValMax = 0)
            : this(api, trigType, _CDB.GetParameterFromCanDescription(trigSrcCCC, api.MessagesContainer), trigVal, trigMask, trigValMax)
        {
        }

        internal List<string> GetDownloadCommands(RecParamsResolver resolver, int trigID)
        {
            // On advanced layouts every command is indexed by trigger, so trigger 2 gives
            // ARecTrigTyp[2]=Type; otherwise names carry no index.
            var advancedString = resolver.Header.AdvancedRecSupported ? $"[{trigID}]" : "";
            var commands = new List<string>()
            {
                $"ARecTrigTyp{advancedString}={Type}",
                $"ARecTrigSrc{advancedString}={SrcCCC}",
                $"ARecTrigVal{advancedString}={Value}",
                $"ARecTrigMask{advancedString}={Mask}",
            };

            // RecTrigValMax is added only when the resolver reports it supported, giving four or
            // five commands per trigger.
            if (resolver.RecTrigValMaxSupported)
            {
                commands.Add($"ARecTrigValMax{advancedString}={MaxValue}");
            }

            return commands;
        }
    }
}
