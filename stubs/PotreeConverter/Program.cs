// Stand-in for PotreeConverter (the converter of point clouds for the Potree web viewer), a program that cannot be had here.
// Called as "PotreeConverter <input.las> -o <output folder>", it reads the LAS header and writes the output folder with
// metadata.json: the cloud's name, point count and bounding box from the header. It builds no octree.
using System;
using System.Globalization;
using System.IO;

namespace PotreeConverterStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var index = Array.IndexOf(args, "-o");
            if (index < 1 || index + 1 >= args.Length)
            {
                Console.Error.WriteLine("usage: PotreeConverter <input.las> -o <output folder>");
                return 1;
            }
            var input = args[0];
            var output = args[index + 1];
            uint points;
            var bounds = new double[6];
            using (var reader = new BinaryReader(File.OpenRead(input)))
            {
                if (new string(reader.ReadChars(4)) != "LASF")
                {
                    Console.Error.WriteLine($"{input} is no LAS file");
                    return 1;
                }
                reader.BaseStream.Position = 107;
                // Only the legacy 32-bit point count is read, which LAS 1.4 files may leave at 0.
                // PotreeConverter also reads the 64-bit count.
                points = reader.ReadUInt32();
                reader.BaseStream.Position = 179;
                for (var i = 0; i < 6; i++)
                {
                    bounds[i] = reader.ReadDouble(); // max x, min x, max y, min y, max z, min z
                }
            }
            Directory.CreateDirectory(output);
            string N(double v) => v.ToString("R", CultureInfo.InvariantCulture);
            File.WriteAllText(Path.Combine(output, "metadata.json"),
                "{\n" +
                $"  \"version\": \"2.0\",\n  \"name\": \"{Path.GetFileNameWithoutExtension(input)}\",\n  \"points\": {points},\n" +
                $"  \"boundingBox\": {{ \"min\": [{N(bounds[1])}, {N(bounds[3])}, {N(bounds[5])}], \"max\": [{N(bounds[0])}, {N(bounds[2])}, {N(bounds[4])}] }}\n" +
                "}\n");
            Console.WriteLine($"converted {points} points of {input} to {output}");
            return 0;
        }
    }
}
