/*
 * Contract for objects tracked by LineOfSightManager: they expose their type, game objects and
 * reference point, plus a visibility callback that the manager invokes with the visibility given
 * at registration.
 */
using System;
using UnityEngine;

namespace ELLEDEX.LineOfSight
{
    public interface ILineOfSightObject
    {
        public enum LineOfSightObjectType
        {
            Enemy
        }

        LineOfSightObjectType ILineOfSightObjectType { get; }
        Action<ILineOfSightObject, bool> OnLineOfSightVisibilityChanged { get; set; }

        GameObject IGetParentGameObject();
        GameObject IGetColliderGameObject();
        Transform IGetLineOfSightReferencePoint();
        void IRegisterLineOfSightObject();
        void IUnregisterLineOfSightObject();
    }
}
