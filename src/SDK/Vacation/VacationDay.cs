using System.Collections.Generic;

namespace SOLNOTEC.SDK.Vacation
{
    /// <summary>
    /// One recorded day: every light's level when the day began, then the changes in order.
    /// </summary>
    public class VacationDay
    {
        public string date { get; set; }
        public List<VacationLevel> snapshot { get; set; } = new List<VacationLevel>();
        public List<VacationLevel> changes { get; set; } = new List<VacationLevel>();

        /// <summary>
        /// Each light's level at 'seconds' since midnight: the snapshot, then every change up to then.
        /// </summary>
        public Dictionary<int, int> stateAt(int seconds, List<VacationLevel> changes)
        {
            var levels = new Dictionary<int, int>();

            foreach (var light in snapshot)
                levels[light.id] = light.level;

            foreach (var change in changes)
            {
                if (change.t <= seconds)
                    levels[change.id] = change.level;
            }

            return levels;
        }
    }
}
