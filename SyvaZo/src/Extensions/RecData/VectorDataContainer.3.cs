/*
 * Holds one recorded data vector: its values, the code it was recorded for, the parameter text
 * looked up for that code, and a user-units setting.
 */
using System.Collections.Generic;

namespace SyvaZo.Extensions.RecData
{
    public class VectorDataContainer
    {
        /// <summary>
        /// Starts as an empty list, and callers can still add to it because only the property
        /// setter is private.
        /// </summary>
        public List<double> Values { get; private set; } = new List<double>();
        public int CanCode { get; private set; }
        public string Parameter { get; private set; }
        public int UserUnits { get; private set; }

        internal VectorDataContainer(int ccc, int userUnit, CommAPI api)
        {
            CanCode = ccc;
            Parameter = _CBD.GetParameterFromCanDescription(ccc,api.MessagesContainer);
            UserUnits = userUnit;
        }

        /// <summary>
        /// One builder is shared by every instance, and the constructor calls it once to resolve
        /// Parameter from the api's message container.
        /// </summary>
        private static readonly Services.CanDescriptionBuilder _CBD = new Services.CanDescriptionBuilder();
    }
}
