/*
 * Serialized list of floor data assets; the property returns that same list, so changes through it
 * affect the asset.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ELLEDEX.DungeonSystem.DungeonGeneration
{
	[CreateAssetMenu(fileName ="DungeonFloorDataCollection", menuName ="Dungeon/Generation/Floor Collection")]
	public class DungeonFloorDataCollection : ScriptableObject
	{
		[SerializeField]
		private List<DungeonFloorData> m_liDungeonFloorDatas = null;

		public List<DungeonFloorData> liDungeonFloorData => m_liDungeonFloorDatas;
	}
}
