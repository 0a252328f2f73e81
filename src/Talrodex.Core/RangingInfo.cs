using System;
using System.Collections.Generic;
using MathNet.Numerics.LinearAlgebra;

namespace Talrodex.Core
{
    /// <summary>
    /// 测距标注
    /// </summary>
    public class RangingInfo
    {
        public RangingType Type { get; set; }
        public string Remark { get; set; }
        public List<RangingPoint> Points { get; set; }
        public List<RangingDistance> Distances { get; set; }

        /// <summary>
        /// 标注与断面匹配时更新标注点坐标，匹配返回true
        /// </summary>
        public bool Update(Slice slice, Vector<double> circle)
        {
            throw new NotImplementedException("issue 11");
        }
    }
}
