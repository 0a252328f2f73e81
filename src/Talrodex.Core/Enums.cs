/*
 * Declares plain enumerations for mileage direction, scan file order, scanner model, scan mode,
 * line code, camera direction and ranging kind. No member has an explicit value, so each member's
 * number is its position in declaration order, starting at zero. Reordering or inserting members
 * therefore changes any numeric value that has already been stored.
 */
using System.ComponentModel;

namespace Talrodex.Core
{
    /// <summary>
    /// 里程增减方向
    /// </summary>
    public enum MileageOrder
    {
        Increase,
        Decrease
    }

    /// <summary>
    /// 扫描文件顺序：前进/后退方向与文件号升降序
    /// </summary>
    public enum ScanOrder
    {
        FwdRwdNAscending,
        FwdRwdNDescending,
        RwdFwdNAscending,
        RwdFwdNDescending
    }

    /// <summary>
    /// 扫描仪型号
    /// </summary>
    public enum Scanner
    {
        ZF,
        ZFImager5016,
        LeicaScanner
    }

    /// <summary>
    /// 扫描模式
    /// </summary>
    public enum ScanMode
    {
        ContinuousScan,
        ContinuousScanWithImuIns,
        StaticIntervalContinuousScanWithImuIns,
        GNSS_IMU
    }

    /// <summary>
    /// 线路类型
    /// </summary>
    public enum LineCode
    {
        /// <summary>
        /// The Description attribute repeats each member's own name as its text, and
        /// System.ComponentModel can read it back.
        /// </summary>
        [Description("速滑试验跑道")]
        速滑试验跑道,
        [Description("有轨电车线")]
        有轨电车线,
        [Description("隧道内的曲线半径")]
        隧道内的曲线半径
    }

    public enum PerspectiveCameraCode
    {
        Forward,
        Left,
        LeftDown,
        Rearward,
        RightDown,
        Right
    }

    public enum RangingType
    {
        Relative,
        Orthogonal,
        Indirect,
        Triple,
        Track,
        Dislocation
    }
}
