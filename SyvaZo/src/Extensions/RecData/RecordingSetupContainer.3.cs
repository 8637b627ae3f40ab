/*
 * Input to SendRecordingParams: triggers, duration, gap and the parameter mnemonics to record, all
 * checked there.
 */
using System.Collections.Generic;

namespace SyvaZo.Extensions.RecData
{
    public class RecordingSetupContainer
    {
        public TriggersDataContainer TriggersContainer { get; set; }

        public double DurationSec { get; set; }

        public double Gap { get; set; }

        public List<string> ParamsToRecord { get; } = new List<string>();
    }
}
