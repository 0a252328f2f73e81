/*
 * Lidar data formats, each labelled by a Description attribute.
 */
namespace Talrodex.Models
{
    /// <summary>
    /// 雷达数据格式
    /// </summary>
    public enum LidarFormat
    {
        [System.ComponentModel.Description("通用Las")]
        Las,

        [System.ComponentModel.Description("快速3D")]
        Potree,

        /// <summary>
        /// A separate value, not a bitwise combination of Las and Potree.
        /// </summary>
        [System.ComponentModel.Description("通用Las+快速3D")]
        LasPotree
    }
}
