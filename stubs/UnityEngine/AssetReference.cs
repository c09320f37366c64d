// Stand-in for Unity's UnityEngine.AddressableAssets.AssetReference (Unity is not rebuilt):
// only what the generated ConfigReferences and the example use, a reference to an asset by its GUID.
namespace UnityEngine.AddressableAssets
{
    public class AssetReference
    {
        public AssetReference(string guid)
        {
            AssetGUID = guid;
        }

        public string AssetGUID { get; }
    }
}
