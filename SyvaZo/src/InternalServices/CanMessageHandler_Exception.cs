/*
 * Exception whose message carries a numeric error as "PC Suite: ERR <number>".
 */
using SyvaZo.Services.ParamInfo;
using SyvaZo.Shared;
using System;

namespace SyvaZo.InternalServices
{
    internal class CanMessageHandler_Exception : Exception
    {
        public CanMessageHandler_Exception(int error) : base($"PC Suite: ERR {error}") { }
        public CanMessageHandler_Exception(string message) : base(message) { }
    }
}
