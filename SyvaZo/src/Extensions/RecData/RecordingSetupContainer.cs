/*
 * Holds what SendRecordingParams checks and sends. That means parameter names up to the
 * controller's vector limit, and a non-null trigger setup with one trigger unless advanced
 * recording is supported. It also needs a positive duration and a non-negative gap, both in
 * seconds.
 */
using System.Collections.Generic;

namespace SyvaZo.Extensions.RecData
{
    public class RecordingSetupContainer
    {
        /// <summary>
        /// Parameters to record - value is una param (user unit is added automatically by API)
        /// </summary>
        public List<string> ParamsToRecord { get; } = new List<string>();
        /// <summary>
        /// Triggers data used in this recording
        /// </summary>
        public TriggersDataContainer TriggersContainer { get; set; }
        /// <summary>
        /// In seconds
        /// </summary>
        public double DurationSec { get; set; }
        /// <summary>
        /// In seconds
        /// </summary>
        public double Gap { get; set; }
    }
}
