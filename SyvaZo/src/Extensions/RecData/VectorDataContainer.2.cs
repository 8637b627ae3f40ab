/*
 * Holds one recorded signal: its CAN code, the parameter text looked up from that code, a
 * user-units value and a list of sample values that starts empty.
 */
using SyvaZo.Services;
using System.Collections.Generic;

namespace SyvaZo.Extensions.RecData
{
    public class VectorDataContainer
    {
        private static readonly CanDescriptionBuilder _CBD = new CanDescriptionBuilder();

        public int CanCode { get; private set; }
        public string Parameter { get; private set; }
        public int UserUnits { get; private set; }

        public List<double> Values { get; private set; } = new List<double>();

        /// <summary>
        /// Only this assembly can create instances, and Parameter is resolved once here.
        /// </summary>
        internal VectorDataContainer(int ccc, int userUnit, CommAPI api)
        {
            this.CanCode = ccc;
            this.Parameter = _CBD.GetParameterFromCanDescription(ccc, api.MessagesContainer);
            this.UserUnits = userUnit;  
        }
    }
}
