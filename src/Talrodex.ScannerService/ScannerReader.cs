using System;
using System.Collections.Generic;
using System.IO;
using Talrodex.Core;

namespace Talrodex.ScannerService
{
    /// <summary>
    /// 扫描数据读取
    /// </summary>
    public abstract class ScannerReader
    {
        public abstract bool Sync();

        public abstract Slice GetSyncSlice(int lineIndex, Pos pos, CoordTransform initialTransform, MileageOrder mileageOrder, bool with3D = true, bool leftHandSystem = true);
    }

    /// <summary>
    /// Z+F扫描文件读取
    /// </summary>
    public class ZfsReader : ScannerReader
    {
        public ZfsReader(DirectoryInfo scanDirectory, ScannerWorkStatus scannerWorkStatus)
        {
            throw new NotImplementedException("issue 6");
        }

        public int Lines { get; }

        public override bool Sync()
        {
            throw new NotImplementedException("issue 8");
        }

        public override Slice GetSyncSlice(int lineIndex, Pos pos, CoordTransform initialTransform, MileageOrder mileageOrder, bool with3D = true, bool leftHandSystem = true)
        {
            throw new NotImplementedException("issue 8");
        }
    }

    public class ScannerReaderFactory
    {
        public ScannerReaderFactory(DirectoryInfo scanDirectory, ScannerWorkStatus scannerWorkStatus, int fileIndex = 0)
        {
            throw new NotImplementedException("issue 6");
        }

        public static ScannerReader CurrentScannerReader { get; private set; }
        public ScannerWorkStatus CurrentStatus { get; }
        public List<Tag> TagList { get; }

        public List<Slice> GetUniformSlices(Tag tagStart, Tag tagEnd, bool leftHandSystem = true, Pos pos = null, CoordTransform initialTransform = null, bool filter = true, bool denoise = true)
        {
            throw new NotImplementedException("issue 6");
        }

        public Slice GetUniformSliceAtMileage(double mileage)
        {
            throw new NotImplementedException("issue 6");
        }
    }
}
