/*
 * Tracks player controllers by slot index and moves the players through a queue of teleport
 * requests that are handled one at a time. Starting a request fades the loading screen in and
 * calls its fade-in callback. Every frame, Update checks whether the request at the head of the
 * queue is ready. Once it is, Update places the players in slots 0 and 1 and their companions,
 * fades the loading screen out, calls the finished callback and starts the next request.
 */
using System;
using System.Collections.Generic;
using ELLEDEX.LoadingScreenSystem;
using ELLEDEX.World;
using LB_Utility.Singletons;
using UnityEngine;

namespace ELLEDEX.Entities.PossessionSystem
{
    public class EntityPossessionManager : MonoBehaviourSingleton<EntityPossessionManager>
    {
        public delegate bool ValidatePlayerTeleportReadyDelegate();

        /// <summary>
        /// Holds the arguments of one TeleportPlayers call until Update completes it.
        /// </summary>
        private class TeleportRequest
        {
            public WorldTeleportationData m_teleportData;
            public TransitionType m_eTransitionType;
            public bool m_bBlackScreenTransition;
            public Action m_onLoadingScreenFadeIn;
            public ValidatePlayerTeleportReadyDelegate m_readyValidator;
            public Action m_onFinished;
        }

        /// <summary>
        /// A slot's index is the player index handed out by RegisterPlayerController. Unregistering
        /// sets the slot to null instead of removing it, so other players keep their indices: with
        /// [A, B], unregistering A gives [null, B], and registering C then returns 0.
        /// </summary>
        private List<PlayerEntityController> m_liPlayerControllers = new List<PlayerEntityController>();
        private Queue<TeleportRequest> m_queueTeleportRequests = new Queue<TeleportRequest>();
        /// <summary>
        /// This is the fallback target for requests that carry no data of their own. It is read
        /// when a request completes, not when the request is queued.
        /// </summary>
        private WorldTeleportationData m_teleportTargetData;

        /// <summary>
        /// Stays true from the first enqueue until Update completes the last request, including the
        /// frames in which the head request waits on its validator.
        /// </summary>
        public bool bTeleporting => m_queueTeleportRequests.Count > 0;

        internal int RegisterPlayerController(PlayerEntityController _controller)
        {
            // Registering a controller that is already registered returns its existing index.
            int iIndex = m_liPlayerControllers.IndexOf(_controller);

            if (iIndex >= 0)
            {
                return iIndex;
            }

            // The first freed slot is reused before the list grows.
            iIndex = m_liPlayerControllers.FindIndex(x => x == null);

            if (iIndex == -1)
            {
                m_liPlayerControllers.Add(_controller);
                return m_liPlayerControllers.Count - 1;
            }

            m_liPlayerControllers[iIndex] = _controller;
            return iIndex;
        }

        internal void UnregisterPlayerController(PlayerEntityController _controller)
        {
            int iIndex = m_liPlayerControllers.IndexOf(_controller);

            if (iIndex >= 0)
            {
                m_liPlayerControllers[iIndex] = null;
            }
        }

        public PlayerEntityController GetPlayerController(int _iPlayerIndex)
        {
            // Negative, out-of-range and freed slots all give null, and MovePlayer skips a null
            // controller.
            if (_iPlayerIndex < 0 || _iPlayerIndex >= m_liPlayerControllers.Count || m_liPlayerControllers[_iPlayerIndex] == null)
            {
                return null;
            }

            return m_liPlayerControllers[_iPlayerIndex];
        }

        public void SetPlayerTeleportTargetValues(WorldTeleportationData _teleportData)
        {
            m_teleportTargetData = _teleportData;
        }

        public void TeleportPlayers(WorldTeleportationData _teleportData, TransitionType _eTransitionType, bool _bBlackScreenTransition,
            Action _onLoadingScreenFadeIn, ValidatePlayerTeleportReadyDelegate _readyValidator, Action _onFinished, bool _bPlayTeleportationFx)
        {
            m_queueTeleportRequests.Enqueue(new TeleportRequest
            {
                m_teleportData = _teleportData,
                m_eTransitionType = _eTransitionType,
                m_bBlackScreenTransition = _bBlackScreenTransition,
                m_onLoadingScreenFadeIn = _onLoadingScreenFadeIn,
                m_readyValidator = _readyValidator,
                m_onFinished = _onFinished
            });

            // Only a request that arrives on an empty queue starts at once. Later requests wait
            // until Update has finished the ones queued before them.
            if (m_queueTeleportRequests.Count == 1)
            {
                BeginTeleport(m_queueTeleportRequests.Peek());
            }
        }

        private void BeginTeleport(TeleportRequest _request)
        {
            LoadingScreen.RequestFadeIn(_request.m_eTransitionType, _request.m_bBlackScreenTransition, 0f);
            _request.m_onLoadingScreenFadeIn?.Invoke();
        }

        private void Update()
        {
            if (m_queueTeleportRequests.Count == 0)
            {
                return;
            }

            TeleportRequest request = m_queueTeleportRequests.Peek();

            // The validator is asked again every frame, and until it returns true the head request
            // blocks the whole queue. A request without a validator completes on the next Update.
            if (request.m_readyValidator != null && !request.m_readyValidator())
            {
                return;
            }

            // The request is dequeued, and the check for a waiting request is taken, before any
            // callback runs. Otherwise the finished callback would see the old head still queued,
            // or a request that callback queues would be started twice.
            m_queueTeleportRequests.Dequeue();
            bool bNextRequestWaiting = m_queueTeleportRequests.Count > 0;
            // Request data takes precedence over the target values set by
            // SetPlayerTeleportTargetValues.
            MovePlayers(request.m_teleportData ?? m_teleportTargetData);
            LoadingScreen.RequestFadeOut(request.m_eTransitionType);
            request.m_onFinished?.Invoke();

            // A request queued by the finished callback itself was begun by TeleportPlayers.
            if (bNextRequestWaiting)
            {
                BeginTeleport(m_queueTeleportRequests.Peek());
            }
        }

        private void MovePlayers(WorldTeleportationData _teleportData)
        {
            // Without any target, the players stay where they are, but Update still fades the
            // loading screen out and calls the finished callback.
            if (_teleportData == null)
            {
                Debug.LogWarning("EntityPossessionManager: no teleport target values set, players stay in place.");
                return;
            }

            // Slot 0 gets the P1 values and slot 1 the P2 values. Controllers in any higher slot
            // are not moved.
            MovePlayer(GetPlayerController(0), _teleportData.m_v3TeleportPosP1, _teleportData.m_qTeleportRotationP1,
                _teleportData.m_v3TeleportPosP1Companion, _teleportData.m_qTeleportRotationP1Companion);
            MovePlayer(GetPlayerController(1), _teleportData.m_v3TeleportPosP2, _teleportData.m_qTeleportRotationP2,
                _teleportData.m_v3TeleportPosP2Companion, _teleportData.m_qTeleportRotationP2Companion);
        }

        private void MovePlayer(PlayerEntityController _controller, Vector3 _v3Position, Quaternion _qRotation, Vector3 _v3CompanionPosition, Quaternion _qCompanionRotation)
        {
            if (_controller == null)
            {
                return;
            }

            _controller.transform.SetPositionAndRotation(_v3Position, _qRotation);

            // The companion position and rotation are used only if the controller currently has a
            // companion.
            if (_controller.CompanionEntity != null)
            {
                _controller.CompanionEntity.transform.SetPositionAndRotation(_v3CompanionPosition, _qCompanionRotation);
            }
        }
    }
}
