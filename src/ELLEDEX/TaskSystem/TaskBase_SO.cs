/*
 * Task asset with a start and complete lifecycle: completion counts only after a start and fires
 * OnTaskCompleted once, while StartTask resets completion so the task can run again. Flags and
 * listeners live on the shared asset.
 */
using System;
using UnityEngine;

namespace ELLEDEX.TaskSystem
{
    [CreateAssetMenu(fileName = "Task_", menuName = "Tasks/Task")]
    public class TaskBase_SO : ScriptableObject
    {
        public event Action<TaskBase_SO> OnTaskCompleted;

        public bool bStarted { get; private set; }
        public bool bCompleted { get; private set; }

        public void StartTask()
        {
            bStarted = true;
            bCompleted = false;
        }

        public void CompleteTask()
        {
            if (!bStarted || bCompleted)
            {
                return;
            }

            bCompleted = true;
            OnTaskCompleted?.Invoke(this);
        }
    }
}
