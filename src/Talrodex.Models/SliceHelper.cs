/*
 * Saves and loads sets of MetroCircleRing objects as ".rls" files. Loading reads every matching
 * file in a directory and skips files that fail. It reports each failure in a message box. The
 * result is sorted by mileage.
 */
using MathNet.Spatial.Euclidean;
using netDxf;
using netDxf.Entities;
using netDxf.Tables;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Talrodex.Core;
using YUI.WPF.YControls;

namespace Talrodex.Models
{
    public static class SliceHelper
    {

        public static void SaveToPath(MetroCircleRing[] rings)
        {

            // A null or empty array writes nothing.
            if (rings == null || (rings.Length == 0))
            {
                return;
            }

            foreach (var r in rings)
            {
                MetroCircleRing.SerializeToRls(r, false);
            }
        }

        public static MetroCircleRing[] LoadFromPath(string path)
        {
            // A missing directory gives null, while a directory with no readable rings gives an
            // empty array.
            if (!Directory.Exists(path))
            {
                return null;
            }
            // The extension match is case-sensitive, so a file ending in ".RLS" is not loaded.
            var pathFiles = Directory.GetFiles(path).Where(f => f.EndsWith(".rls")).ToArray();
            List<MetroCircleRing> rs = new List<MetroCircleRing>();
            foreach (var f in pathFiles)
            {
                try
                {
                    var r = MetroCircleRing.DeserializeFromRls(f);
                    if (r != null)
                    {
                        // Each ring keeps the path it came from. Its FitEllipseScale is rounded to
                        // 4 decimals.
                        r.File = f;
                        r.FitEllipseScale = Math.Round(r.FitEllipseScale, 4);
                        rs.Add(r);
                    }
                }
                catch (Exception ex)
                {
                    // A file that throws is reported with its path and skipped, and loading goes
                    // on with the remaining files.
                    YMessageBox.ShowWindow(ex.Message + "\n" + f, true);
                }
            }
            return rs.OrderBy(r => r.TagRecord.Mileage).ToArray();
        }
    }
}
