/*
 * Holds one annotation as JSON, built either from explicit values or from a mileage and two track
 * points; the optional camera, description and image fields drop out of the output when null.
 */
using MathNet.Spatial.Euclidean;
using Newtonsoft.Json;

namespace Talrodex.Models
{
    public class PotreeAnnotation
    {
        /// <summary>
        /// 世界坐标
        /// </summary>
        [JsonProperty("position")]
        public double[] Position { get; set; }
        [JsonProperty("cameraPosition", NullValueHandling = NullValueHandling.Ignore)]
        public double[] CameraPosition { get; set; }
        [JsonProperty("cameraTarget", NullValueHandling = NullValueHandling.Ignore)]
        public double[] CameraTarget { get; set; }
        [JsonProperty("title")]
        public string Title { get; set; }
        [JsonProperty("description", NullValueHandling = NullValueHandling.Ignore)]
        public string Description { get; set; }
        [JsonProperty("img", NullValueHandling = NullValueHandling.Ignore)]
        public string[] Image { get; set; }  //[图片相对路径，]

        public PotreeAnnotation(double[] position, double[] cameraPostion, double[] cameraTarget, string title, string description, string[] imageArray)
        {
            this.Position = position;
            this.CameraPosition = cameraPostion;
            this.CameraTarget = cameraTarget;
            this.Title = title;
            this.Description = description;
            this.Image = imageArray;
        }

        /// <summary>
        /// Sets only Position and Title, so the camera, description and image fields stay null and
        /// are omitted from the JSON.
        /// </summary>
        public PotreeAnnotation(double mileage, string title, Point2D leftTrackPoint2D, Point2D rightTrackPoint2D)
        {
            // X and Z are midpoints of the two track points and Y is the mileage: left (0,2),
            // right (4,6) and mileage 100 give [2, 100, 4].
            this.Position = new double[3] { (leftTrackPoint2D.X + rightTrackPoint2D.X) * 0.5, mileage, (leftTrackPoint2D.Y + rightTrackPoint2D.Y) * 0.5 };
            this.Title = title;
        }

        /// <summary>
        /// Leaves every property null.
        /// </summary>
        public PotreeAnnotation() { }
    }
}
