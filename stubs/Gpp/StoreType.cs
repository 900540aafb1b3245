// Stand-in for the game SDK core's store types and their names.
namespace Gpp.Constants
{
    public enum StoreType
    {
        Steam,
    }
}

namespace Gpp.Extension
{
    public static class GppExtension
    {
        public static string ConvertUpperStoreString(Gpp.Constants.StoreType storeType)
        {
            return storeType.ToString().ToUpperInvariant();
        }
    }
}
