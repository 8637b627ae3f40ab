/*
 * Holds the caller's recording request, which SendRecordingParams checks and turns into controller
 * commands.
 */
using System.Collections.Generic;

namespace SyvaZo.Extensions.RecData
{
    public class RecordingSetupContainer
    {
        public List<string> ParamsToRecord { get; } = [];

        public double DurationSec { get; set; }

        public double Gap { get; set; }

        public TriggersDataContainer TriggersContainer { get; set; }
    }
}
