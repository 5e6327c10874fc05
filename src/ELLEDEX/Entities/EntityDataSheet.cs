/*
 * Asset holding an entity's configured stats, plus runtime health state that Entity keeps on its
 * own instantiated copy. Maximum health comes from the override when one is set, and otherwise
 * from the solo or coop value for the current game mode. Current health is set as a percentage of
 * that maximum, or capped when the maximum is overridden.
 */
using System;
using ELLEDEX.DropFramework;
using ELLEDEX.GameState;
using UnityEngine;

namespace ELLEDEX.Entities
{
    [CreateAssetMenu(fileName = "EntityDataSheet_", menuName = "Entities/Entity Data Sheet")]
    public class EntityDataSheet : ScriptableObject
    {
        [SerializeField] private string m_strDebugName;
        [SerializeField] private string m_strGuid;
        [SerializeField] private int m_iPowerValue;
        [SerializeField] private EntityDataEnums.Affiliation m_eAffiliation;
        [SerializeField] private float m_fMaxHealthSolo = 100f;
        [SerializeField] private float m_fMaxHealthCoop = 150f;
        [SerializeField] private int m_iTier;
        [SerializeField] private int m_iExperienceDrop;
        [SerializeField] private bool m_bAllowExperienceDrop;
        [SerializeField] private DropTable m_dropTable = new DropTable();

        /// <summary>
        /// A negative value means no override. SetMaxHealth never stores a negative value, so once
        /// it is called the override stays in use.
        /// </summary>
        private float m_fMaxHealthOverride = -1f;
        private float m_fCurrentHealth;

        public string strDebugName => string.IsNullOrEmpty(m_strDebugName) ? name : m_strDebugName;
        public string strGuid => m_strGuid;
        public int iPowerValue => m_iPowerValue;
        public EntityDataEnums.Affiliation eAffiliation => m_eAffiliation;
        public int iTier => m_iTier;
        public int iExperienceDrop => m_iExperienceDrop;
        public DropTable DropTable => m_dropTable;
        /// <summary>
        /// The mode is read on every access, so without an override the maximum follows switches
        /// between solo and coop.
        /// </summary>
        public float fMaxHealth => m_fMaxHealthOverride >= 0f ? m_fMaxHealthOverride : fGetMaxHealth(GameStateManager.bPlayingCoop);

        public bool bAllowExperienceDrop
        {
            get => m_bAllowExperienceDrop;
            set => m_bAllowExperienceDrop = value;
        }

        public float fGetMaxHealth(bool _bCoop)
        {
            return _bCoop ? m_fMaxHealthCoop : m_fMaxHealthSolo;
        }

        public void ModifyEntityTier(int _iTierModifier)
        {
            m_iTier += _iTierModifier;
        }

        public void SetMaxHealth(float _fMaxHealth)
        {
            m_fMaxHealthOverride = Math.Max(0f, _fMaxHealth);
            // Lowers current health only if it exceeds the new maximum; it never raises it. For
            // example, 150 current against a new maximum of 100 leaves 100.
            m_fCurrentHealth = Math.Min(m_fCurrentHealth, m_fMaxHealthOverride);
        }

        public void SetRelativeHealth(float _fPercent)
        {
            // The percent is clamped to 0–100. With solo max 100, 50 gives 50; with coop max 150,
            // 50 gives 75 and 120 gives 150.
            m_fCurrentHealth = fMaxHealth * Math.Clamp(_fPercent, 0f, 100f) / 100f;
        }
    }
}
