/*
 * Links a lost schoolmate placed in a dungeon to the map markers, the line-of-sight system, player
 * progression and the dungeon manager. On Start it registers with the manager, announces its map
 * marker and subscribes to the schoolmate's rescue event. SetLostSchoolmateGUID loads the
 * schoolmate asset synchronously and assigns its drop data. A rescue sets
 * m_bLostSchoolmateRescued, which hides the marker, and then fires the rescue events, unlocks a
 * milestone and notifies the manager. The Addressables handle kept in m_handle is released on
 * destroy.
 */
using LB_Utility.Singletons;
using ELLEDEX.GenericGameEvents;
using ELLEDEX.LostSchoolmates;
using ELLEDEX.GameConstants;
using ELLEDEX.LineOfSight;
using ELLEDEX.PlayerProgression;
using ELLEDEX.World;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace ELLEDEX.DungeonSystem.DungeonGeneration
{
    public class LostSchoolmateDungeonSpawner : MonoBehaviour, IMapMarker, ILineOfSightObject
    {
        [SerializeField]
        private LostSchoolmate m_lostSchoolmate;
        [SerializeField]
        private ProgressionMilestoneBase_SO m_lostSchoolmateRescued;

        /// <summary>
        /// Set once on rescue and never cleared. It forces eMapMarkerType to None.
        /// </summary>
        private bool m_bLostSchoolmateRescued;

        /// <summary>
        /// SerializeReference lets the list hold different GenericGameEventBase subclasses. The
        /// events run only when no schoolmate asset was loaded.
        /// </summary>
        [SerializeReference] private List<GenericGameEventBase> m_updateFinalSchoolmateInteractionPrompt = new List<GenericGameEventBase>();

        [SerializeField]
        private UnityEvent m_onRescueEvents = new UnityEvent();

        /// <summary>
        /// Holds the default struct until a non-empty GUID is loaded. OnDestroy checks IsValid so
        /// that a default handle is never released.
        /// </summary>
        private AsyncOperationHandle<LostSchoolmate_SO> m_handle;

        public GameObject goOwner => gameObject;

        /// <summary>
        /// The marker is None once rescued; otherwise it is final or regular, following the
        /// schoolmate's flag. For example, an unrescued final schoolmate gives
        /// LostSchoolmate_Final.
        /// </summary>
        public MapMarkerType eMapMarkerType
        {
            get
            {
                return m_bLostSchoolmateRescued 
                    ? MapMarkerType.None 
                    : (m_lostSchoolmate.bIsFinalSchoolmate ? MapMarkerType.LostSchoolmate_Final : MapMarkerType.LostSchoolmate);
            }
        }

        private void Start()
        {
            DungeonGenerationManager.Instance.RegisterLostSchoolmateSpawner(this);

            // The null-conditional call does nothing when no listener is attached.
            MapMarkerConstants.s_MapMarkerObjectInitialized?.Invoke(this, false);

            m_lostSchoolmate.OnSchoolmateRescued += OnSchoolmateRescued;
        }

        private void OnSchoolmateRescued()
        {
            m_bLostSchoolmateRescued = true;
            // Unsubscribes at once, so a repeated rescue event cannot repeat the milestone unlock
            // or the manager notification.
            m_lostSchoolmate.OnSchoolmateRescued -= OnSchoolmateRescued;

            // Sent after the flag is set, so listeners that read eMapMarkerType already see None.
            MapMarkerConstants.s_MapMarkerObjectUpdated?.Invoke(this);

            m_onRescueEvents?.Invoke();

            ProgressionSaveData.bUnlockProgressionMilestone(m_lostSchoolmateRescued);

            DungeonGenerationManager.Instance.InvokeLostSchoolmateRescuedEvent();
        }

        internal void SetLostSchoolmateGUID(string _strLostSchoolmateGUID)
        {
            LostSchoolmate_SO lostSchoolmate = null;

            // A null or empty GUID skips the load and passes null to LoadSchoolmate, which then
            // triggers the interaction prompt events. WaitForCompletion blocks until the asset is
            // available.
            if (string.IsNullOrEmpty(_strLostSchoolmateGUID) == false)
            {
                m_handle = Addressables.LoadAssetAsync<LostSchoolmate_SO>(_strLostSchoolmateGUID);
                m_handle.WaitForCompletion();

                lostSchoolmate = m_handle.Result;
            }

            m_lostSchoolmate.LoadSchoolmate(lostSchoolmate);

            if (lostSchoolmate == null)
            {
                UpdateInteractionPrompt();
            }

            // Uses the manager's shared seed data and the floor's final or regular drop table,
            // read after LoadSchoolmate has run.
            m_lostSchoolmate.AssignDropData(DungeonGenerationManager.Instance.LostSchoolmateSeedData, DungeonGenerationManager.Instance.FloorData.GetLostSchoolmateDropTable(m_lostSchoolmate.bIsFinalSchoolmate));
        }

        private void OnDestroy()
        {
            if (m_handle.IsValid()) 
            { 
                Addressables.Release(m_handle); 
            }
            // Also unsubscribes here for a schoolmate destroyed before it was rescued. Removing a
            // handler that is already gone has no effect on a delegate.
            m_lostSchoolmate.OnSchoolmateRescued -= OnSchoolmateRescued;
        }

        private void UpdateInteractionPrompt()
        {
            foreach (GenericGameEventBase genericGameEvent in m_updateFinalSchoolmateInteractionPrompt)
            {
                genericGameEvent.OnActivation(gameObject, gameObject);
            }
        }

        #region ILineOfSightObject
        /// <summary>
        /// Reports itself to the line-of-sight system as an Enemy type.
        /// </summary>
        public ILineOfSightObject.LineOfSightObjectType ILineOfSightObjectType => ILineOfSightObject.LineOfSightObjectType.Enemy;

        public System.Action<ILineOfSightObject, bool> OnLineOfSightVisibilityChanged { get; set; }

        public GameObject IGetParentGameObject()
        {
            return gameObject;
        }

        public GameObject IGetColliderGameObject()
        {
            return gameObject;
        }

        public Transform IGetLineOfSightReferencePoint()
        {
            return transform;
        }

        /// <summary>
        /// Registers only while a marker is shown, so a rescued schoolmate that is re-enabled is
        /// not tracked again.
        /// </summary>
        private void OnEnable()
        {
            if(eMapMarkerType != MapMarkerType.None)
            {
                IRegisterLineOfSightObject();
            }
        }

        private void OnDisable()
        {
            IUnregisterLineOfSightObject();
        }

        /// <summary>
        /// Drops any earlier OnInstanceCreated subscription first, so repeated calls never stack
        /// handlers. With no LineOfSightManager yet, registration is deferred to OnInstanceCreated.
        /// </summary>
        public void IRegisterLineOfSightObject()
        {
            MonoBehaviourSingleton<LineOfSightManager>.OnInstanceCreated -= IRegisterLineOfSightObject;

            if (MonoBehaviourSingleton<LineOfSightManager>.Instance != null)
            {
                MonoBehaviourSingleton<LineOfSightManager>.Instance.RegisterLineOfSightObject(this, false);
            }
            else
            {
                MonoBehaviourSingleton<LineOfSightManager>.OnInstanceCreated += IRegisterLineOfSightObject;
            }
        }

        /// <summary>
        /// Removing the pending subscription keeps a disabled object from registering later, when
        /// the manager appears.
        /// </summary>
        public void IUnregisterLineOfSightObject()
        {
            MonoBehaviourSingleton<LineOfSightManager>.OnInstanceCreated -= IRegisterLineOfSightObject;

            if (MonoBehaviourSingleton<LineOfSightManager>.Instance != null)
            {
                MonoBehaviourSingleton<LineOfSightManager>.Instance.UnregisterLineOfSightObject(this);
            }
        }
        #endregion

        /// <summary>
        /// These line-of-sight callbacks are no-ops; no visuals react to them.
        /// </summary>
        public void IOnScreenStateChanged(bool _bIsOnScreen) { }
        public void IEnableVisuals(bool _bEnable) { }
        public void IOnPlayerLineOfSightStateChanged(bool _bInLineOfSight) { }
    }
}
