// Stand-in for the feature switches of the Toshiba algo family in the eMMC library.
namespace Emmc250
{
    public static class Algo
    {
        public static class FeaturesTOS
        {
            /// <summary>The part supports the eCSD[169] FW_CONFIG step (its feature list names FW Config).</summary>
            public static bool Ecsd169 => true;
        }
    }
}
