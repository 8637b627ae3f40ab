/*
 * Names the numeric parse error codes as short values, with None = 0 meaning no error. The numbers
 * have gaps and are set explicitly, so existing values must stay fixed when members are added.
 */
using SyvaZo.Services;
using YamlDotNet.Serialization;

namespace SyvaZo.InternalServices
{
    /// <summary>
    /// The short base type limits every member to -32768 through 32767.
    /// </summary>
    internal enum CanParseError : short
    {
        None = 0,
        MessageTooLong = 1,
        IllegalAxis = 2,
        MnemonicTooShort = 4,
        ClosingBracketExpected = 5,
        IndexInvalid = 6,
        AssignedValueInvalid = 8,
        AssignedValueOutOf32Bit = 9,
        MnemonicNotFound = 13,
        AssignedValueOutOfRange = 14,
        IndexValueOutOfRange = 20,
        MnemonicIsReadOnly = 23,
        MnemonicIsArray = 24,
        MnemonicNotArray = 25,                  
        MnemonicRequiresParameter = 50,         
        MnemonicNotRequireParameter = 51,       

        NotSupportedInBulk = 184,               
        Bit64NotSupportedCan = 304,             

        EmptyMessage = 4000,                    

        AssignedValueOutOf64Bit = 4006, 

        // The names CanMessageParser uses, with the values of the matching names above.
        MessageIsEmpty = EmptyMessage,
        MessageTooShort = MnemonicTooShort,
        WrongAxisCode = IllegalAxis,
        IndexParseError = IndexInvalid,
        AssignmentParseError = AssignedValueInvalid,
        IndexMissingCloseBracket = ClosingBracketExpected,
        UnresolvedMnemonic = MnemonicNotFound,
        MessageIsNotArray = MnemonicNotArray,
        IndexOutOfRange = IndexValueOutOfRange,
        MessageIsWithIndex = MnemonicIsArray,
        MessageIsReadOnly = MnemonicIsReadOnly,
        MessageIsNotParameter = MnemonicNotRequireParameter,
        AssignedValueOutOfI64Range = AssignedValueOutOf64Bit,
        MessageIsCommand = MnemonicRequiresParameter,
        BulkNotAllowed = NotSupportedInBulk,
        OutboundCANv2OnlyMessage = Bit64NotSupportedCan,
    }
}
