namespace SyvaZo.InternalServices
{
    /// <summary>
    /// Exception for case when assignment value doesn't fit into 
    /// 32 bit word.
    /// </summary>
    internal class CanMessageHandler_InvalidAssignmentValue_Exception : CanMessageHandler_Exception
    {
        /// <summary>
        /// Thrown when an assignment value can't be parsed as an int.
        /// </summary>
        public CanMessageHandler_InvalidAssignmentValue_Exception(string message)
            : base( message )
        {}
    }
}
