/*
 * Named depth levels stored as Int16, spaced 10 apart from -200 to 200. There is a Grid level at
 * each multiple of 100 and Object at zero.
 */
namespace CyvaNex
{

    public enum DXTypeOfLevelZ : System.Int16
    {
        /// <summary>
        /// The suffix counts away from the nearest grid level: Bottom_n = -100 - n, Middle_n = -n,
        /// Above_n = n and Top_n = 100 + n. For example, Bottom_30 = -130.
        /// </summary>
        Bottom_Grid = -200,

        Bottom_90 = -190,
        Bottom_80 = -180,
        Bottom_70 = -170,
        Bottom_60 = -160,
        Bottom_50 = -150,
        Bottom_40 = -140,
        Bottom_30 = -130,
        Bottom_20 = -120,
        Bottom_10 = -110,

        Middle_Grid = -100,

        Middle_90 = -90,
        Middle_80 = -80,
        Middle_70 = -70,
        Middle_60 = -60,
        Middle_50 = -50,
        Middle_40 = -40,
        Middle_30 = -30,
        Middle_20 = -20,
        Middle_10 = -10,

        /// <summary>
        /// Zero sits between Middle_10 (-10) and Above_10 (10).
        /// </summary>
        Object = 0,

        Above_10 = 10,
        Above_20 = 20,
        Above_30 = 30,
        Above_40 = 40,
        Above_50 = 50,
        Above_60 = 60,
        Above_70 = 70,
        Above_80 = 80,
        Above_90 = 90,

        Above_Grid = 100,

        Top_10 = 110,
        Top_20 = 120,
        Top_30 = 130,
        Top_40 = 140,
        Top_50 = 150,
        Top_60 = 160,
        Top_70 = 170,
        Top_80 = 180,
        Top_90 = 190,

        /// <summary>
        /// Highest value, mirroring Bottom_Grid at -200.
        /// </summary>
        Top_Grid = 200

    }
}
