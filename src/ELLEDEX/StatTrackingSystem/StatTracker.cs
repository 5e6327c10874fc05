/*
 * Scene singleton recording integer stat changes for a run in a StatTrackingData, gated by
 * tracking and pause flags. A run goes Start, optionally Pause and Start again, then Stop;
 * ModifyStat counts only while tracking and not paused. Data is keyed by asset name, so two stat
 * assets with the same name share one value.
 */
using LB_Utility.Singletons;

namespace ELLEDEX.StatTrackingSystem
{
    public class StatTracker : MonoBehaviourSingleton<StatTracker>
    {
        private StatTrackingData m_trackingData = new StatTrackingData();

        public bool bTracking { get; private set; }
        public bool bPaused { get; private set; }
        public bool bRunSuccessful { get; private set; }

        // A copy resumes a saved run; null resumes a paused run or starts fresh.
        public void StartTracking(StatTrackingData _copy)
        {
            if (_copy != null)
            {
                m_trackingData = new StatTrackingData(_copy);
            }
            else if (!(bTracking && bPaused))
            {
                m_trackingData = new StatTrackingData();
            }

            bTracking = true;
            bPaused = false;
            bRunSuccessful = false;
        }

        public void PauseTracking()
        {
            // Pausing while not tracking leaves bPaused false, so a later StartTracking(null)
            // starts fresh instead of resuming.
            bPaused = bTracking;
        }

        public void StopTracking(bool _bRunSuccessful, bool _bDiscardTrackingData)
        {
            bTracking = false;
            bPaused = false;
            bRunSuccessful = _bRunSuccessful;

            if (_bDiscardTrackingData)
            {
                // Without discarding, the finished run's data stays readable through
                // CopyTrackingData.
                m_trackingData = new StatTrackingData();
            }
        }

        public void ModifyStat(GameplayStat_SO _stat, int _iAmount)
        {
            if (_stat == null || !bTracking || bPaused)
            {
                return;
            }

            m_trackingData.ModifyStat(_stat.name, _iAmount);
        }

        public StatTrackingData CopyTrackingData()
        {
            return new StatTrackingData(m_trackingData);
        }
    }
}
