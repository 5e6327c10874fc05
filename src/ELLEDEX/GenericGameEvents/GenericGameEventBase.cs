/*
 * Serializable base for events fired with an interactor and optional owner.
 */
using System;
using UnityEngine;

namespace ELLEDEX.GenericGameEvents
{
    [Serializable]
    public abstract class GenericGameEventBase
    {
        public abstract void OnActivation(GameObject _goInteractor, GameObject _goEventOwner = null);
    }
}
