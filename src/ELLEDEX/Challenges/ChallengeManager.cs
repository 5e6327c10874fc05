/*
 * Maps challenge tasks to their drop tables, keeps a list of bonus drop tables, and counts tasks
 * completed during the run by subscribing to each registered task's completion event. RegisterTask
 * subscribes once per task, while RemoveTask and ClearTasks unsubscribe. ClearTasks also empties
 * the bonus list but leaves the counter, which only ResetCompletedChallengesDuringRunCounter sets
 * back to zero.
 */
using System.Collections.Generic;
using ELLEDEX.DropFramework;
using ELLEDEX.TaskSystem;
using LB_Utility.Singletons;

namespace ELLEDEX.Challenges
{
    public class ChallengeManager : MonoBehaviourSingleton<ChallengeManager>
    {
        private readonly Dictionary<TaskBase_SO, DropTable> m_dictRegisteredTasks = new Dictionary<TaskBase_SO, DropTable>();
        private readonly List<DropTable> m_liBonusDropTables = new List<DropTable>();

        public IReadOnlyDictionary<TaskBase_SO, DropTable> dictRegisteredTasks => m_dictRegisteredTasks;
        public IReadOnlyList<DropTable> liBonusDropTables => m_liBonusDropTables;
        public int iCompletedChallengesDuringRun { get; private set; }

        public void RegisterTask(TaskBase_SO _task, DropTable _dropTable, bool _bStart)
        {
            if (_task == null)
            {
                return;
            }

            // Subscribes only when the task is first registered, so registering it again to change
            // its drop table does not count its completion twice.
            if (!m_dictRegisteredTasks.ContainsKey(_task))
            {
                _task.OnTaskCompleted += OnTaskCompleted;
            }

            // The indexer replaces the drop table of a task that is already registered, where Add
            // would throw.
            m_dictRegisteredTasks[_task] = _dropTable;

            // Starts the task only if asked and not yet started, so a repeat registration never
            // restarts it.
            if (_bStart && !_task.bStarted)
            {
                _task.StartTask();
            }
        }

        public void RemoveTask(TaskBase_SO _task)
        {
            // Unsubscribes only when the task was actually registered; for unknown or null tasks
            // this call does nothing.
            if (_task != null && m_dictRegisteredTasks.Remove(_task))
            {
                _task.OnTaskCompleted -= OnTaskCompleted;
            }
        }

        public void ClearTasks()
        {
            foreach (TaskBase_SO task in m_dictRegisteredTasks.Keys)
            {
                if (task != null)
                {
                    task.OnTaskCompleted -= OnTaskCompleted;
                }
            }

            m_dictRegisteredTasks.Clear();
            m_liBonusDropTables.Clear();
        }

        public void RegisterBonusDropTable(DropTable _dropTable)
        {
            if (_dropTable != null && !m_liBonusDropTables.Contains(_dropTable))
            {
                m_liBonusDropTables.Add(_dropTable);
            }
        }

        public void ResetCompletedChallengesDuringRunCounter()
        {
            iCompletedChallengesDuringRun = 0;
        }

        /// <summary>
        /// Counts every completion event raised by a registered task.
        /// </summary>
        private void OnTaskCompleted(TaskBase_SO _task)
        {
            iCompletedChallengesDuringRun++;
        }
    }
}
