/*
 * Lets an asset carry a string GUID that databases use to find it.
 */
namespace ELLEDEX.Database
{
    public interface IAssetGuidProvider
    {
        string strGuid { get; set; }
    }
}
