using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Wait
{
    /// <summary>
    /// This class holds the wait step data for timeout (either relative for absolute)
    /// </summary>
    [DataContract]
    public class Timeout
    {
        /// <summary>
        /// True: Relative Time
        /// False: Absolute Time
        /// </summary>
        [DataMember]
        public bool IsTimeTypeRelative { get; set; }
        [DataMember]
        public double Number { get; set; }
        [DataMember]
        public string Unit { get; set; }
        /// <summary>
        /// Only read when IsTimeTypeRelative is false, and it is parsed with DateTime.Parse.
        /// </summary>
        [DataMember]
        public string UtcAbsoluteDateTime { get; set; }
        /// <summary>
        /// Calculates the timeout regarding the number and unit given
        /// </summary>
        /// <returns></returns>
        public DateTime CalculateTimeout()
        {
            // Lowercased so the unit matches the resource values whatever its casing. A null Unit
            // throws here and reaches Wait's general catch.
            string unit = Unit.ToLower();
            if (unit == Resources.Resources.wait_step_day)
                return DateTime.Now.AddDays(Number);
            if (unit == Resources.Resources.wait_step_hour)
                return DateTime.Now.AddHours(Number);
            if (unit == Resources.Resources.wait_step_minute)
                return DateTime.Now.AddMinutes(Number);
            // Wait catches this exception and reports its message unprefixed.
            throw new InvalidOperationException(Resources.Resources.wait_step_invalid_time_unit);
        }
    }
}
