using System;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.ResourceProviders;

namespace ELLEDEX.SceneManagement
{
    [Serializable]
    public class AssetReferenceSceneAsset : AssetReference
    {
        public AssetReferenceSceneAsset()
        {
        }

        public AssetReferenceSceneAsset(string _strGuid) : base(_strGuid)
        {
        }

        // The catalog's scene name is known once the scene is loaded; until then the key stands for it.
        public string strSceneName
        {
            get
            {
                SceneInstance sceneInstance = default;
                return UnitySceneManager.bTryGetLoadedSceneInstance(this, ref sceneInstance) ? sceneInstance.Scene.name : AssetGUID;
            }
        }
    }
}
