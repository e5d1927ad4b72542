using System;
using System.Collections.Generic;
using System.IO;
using Geometry;
using ImageClasses;
using Xunit;

// Tests change the working directory and train forests in parallel themselves: run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalveTor.Tests
{
    /// <summary>
    /// Writes synthetic nodule VOIs: 48x48x7 voxels of 0.7 x 0.7 x 1.0 mm, lung background about 170
    /// (-854 HU) with noise, a sphere at the centre.
    /// </summary>
    static class Voi
    {
        public static readonly string[] Classes = { "calc", "solid", "mixed", "ggo" };
        public static readonly double[] Radii = { 3.5, 4.5, 5.5 };

        public static ImageRWslices16 Make(int classIdx, double radiusMM, int noiseSeed)
        {
            Random random = new Random(noiseSeed);
            ImageRWslices16 im = new ImageRWslices16(48, 48, 7, 0.7, 0.7, 1.0);
            DoublePoint3D c = Centre(im);
            for (int z = 0; z < 7; z++)
                for (int y = 0; y < 48; y++)
                    for (int x = 0; x < 48; x++)
                    {
                        double r = (new DoublePoint3D(x * 0.7, y * 0.7, z * 1.0) - c).Length();
                        int v = 170;
                        if (r <= radiusMM) v = new[] { 1800, 1080, 450, 450 }[classIdx];
                        if (classIdx == 2 && r <= radiusMM / 2) v = 1080;
                        im[z, y, x] = v + random.Next(-20, 21);
                    }
            return im;
        }

        public static DoublePoint3D Centre(ImageRWslices16 im)
        {
            return new DoublePoint3D((im.NrOfVoxelsX / 2) * im.VoxelSizeX, (im.NrOfVoxelsY / 2) * im.VoxelSizeY,
                                     (im.NrOfVoxelsZ / 2) * im.VoxelSizeZ);
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "jalvetor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Writes dir/class/voiN.ics for each class and radius; returns the .ics names by class.
        /// </summary>
        public static List<string>[] WriteExamples(string dir)
        {
            List<string>[] files = new List<string>[4];
            for (int c = 0; c < 4; c++)
            {
                files[c] = new List<string>();
                Directory.CreateDirectory(Path.Combine(dir, Classes[c]));
                for (int i = 0; i < Radii.Length; i++)
                {
                    string name = Path.Combine(dir, Classes[c], "voi" + i);
                    Make(c, Radii[i], 10 * c + i).WriteIdsImage(name);
                    files[c].Add(name + ".ics");
                }
            }
            return files;
        }
    }
}
