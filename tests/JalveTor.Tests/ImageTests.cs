/*
 * Tests the image helpers used with the estimator: clamped 2D and 3D Laplace values near a bright
 * voxel and at borders, and resampling a VOI into a trilinear cube around a point in mm and
 * writing it as ICS. They also cover axial PNG slices grey-scaled by level and window with a
 * crosshair at the seed, and an ImageVolume on unmanaged slices that estimates exactly like the
 * ImageRWslices16 it was copied from.
 */
using System;
using System.Drawing;
using System.IO;
using Geometry;
using ImageClasses;
using Xunit;

namespace JalveTor.Tests
{
    public class ImageTests
    {
        [Fact]
        public void LaplaceHelpersClampAndStopAtTheBorder()
        {
            // A 5x5x3 volume of 100 with one bright voxel of 1000 in the middle of the middle
            // slice.
            ImageRWslices16 im = new ImageRWslices16(5, 5, 3, 1, 1, 1);
            for (int z = 0; z < 3; z++)
                for (int y = 0; y < 5; y++)
                    for (int x = 0; x < 5; x++)
                        im[z, y, x] = 100;
            im[1, 2, 2] = 1000;
            // Clamped at 500: the bright voxel counts as 500.
            Assert.Equal(100 - 500, PRHBGnoduleTypeEstimator2D.getLaplace3Dclamped(im, new IntPoint3D(2, 2, 1), 500));
            // A neighbour of the bright voxel: the six neighbours sum to 500 + 500 = 1000, 1000 /
            // 6 = 166 in integer division, and 166 - 100 = 66.
            Assert.Equal((500 + 5 * 100) / 6 - 100, PRHBGnoduleTypeEstimator2D.getLaplace3Dclamped(im, 1, 2, 1, 500));
            // A clamp of 2000 leaves 1000 alone: the four in-slice neighbours give 100 - 1000 =
            // -900.
            Assert.Equal(100 - 1000, PRHBGnoduleTypeEstimator2D.getLaplace2Dclamped(im, new IntPoint3D(2, 2, 1), 2000));
            // Three 100s and the clamped 500 give 800 / 4 = 200, minus the centre's 100 = 100.
            Assert.Equal((500 + 3 * 100) / 4 - 100, PRHBGnoduleTypeEstimator2D.getLaplace2Dclamped(im, 2, 1, 1, 500));
            Assert.Equal(0, PRHBGnoduleTypeEstimator2D.getLaplace3Dclamped(im, 0, 2, 1, 500));
            // A voxel on the edge of the slice gives 0 instead of reading outside.
            Assert.Equal(0, PRHBGnoduleTypeEstimator2D.getLaplace2Dclamped(im, 2, 4, 1, 500));
            // Only the 3D form needs slices above and below.
            Assert.Equal(0, PRHBGnoduleTypeEstimator2D.getLaplace3Dclamped(im, 2, 2, 0, 500));
            im[0, 1, 2] = 300;
            // In slice 0 the neighbours are 300, 100, 100 and 100, so 600 / 4 = 150, and 150 - 100
            // = 50.
            Assert.Equal(50, PRHBGnoduleTypeEstimator2D.getLaplace2Dclamped(im, 2, 2, 0, 500));
        }

        [Fact]
        public void ResampledVoiIsATrilinearCubeThatSavesAndReadsBack()
        {
            string dir = Voi.TempDir();
            ImageRWslices16 written = new ImageRWslices16(6, 5, 4, 1.0, 1.0, 2.0);
            for (int z = 0; z < 4; z++)
                for (int y = 0; y < 5; y++)
                    for (int x = 0; x < 6; x++)
                        written[z, y, x] = 100 * x + 10 * y + z;
            written.WriteIdsImage(Path.Combine(dir, "src"));
            // Writing then reading the ICS pair gives the source for the resampling checks.
            ImageRWslices16 im = new ImageRWslices16(Path.Combine(dir, "src.ics"));

            ImageRWslices16 cube = PRHBGutilities.resampleVoi(im, new DoublePoint3D(2, 3, 4), 50, 0.65);
            Assert.Equal(155, cube.NrOfVoxelsX);
            // A radius of 50 mm at 0.65 mm gives 155 voxels a side, and the middle index 77 holds
            // the source voxel at the point; 4 mm over 2 mm slices is z index 2.
            Assert.Equal(im[2, 3, 2], cube[77, 77, 77]);
            // Half way between x = 2 and 3, and a quarter of a slice above z = 2.
            cube = PRHBGutilities.resampleVoi(im, new DoublePoint3D(2.5, 3, 4.5), 2, 0.5);
            // x 2.5 gives 250 and y 3 gives 30, while 4.5 mm over 2 mm slices is z 2.25; the sum
            // 282.25 rounds to 282.
            Assert.Equal(250 + 30 + 2, cube[4, 4, 4]);
            Assert.Equal(0, cube[8, 8, 8]);

            // The saved cube uses 155 voxels of 0.65 mm, the same as the radius-50 resampling it
            // is compared with below.
            PRHBGutilities.saveResampledVoiIm(im, new DoublePoint3D(2.5, 3, 4.5), Path.Combine(dir, "cube"));
            ImageRWslices16 read = new ImageRWslices16(Path.Combine(dir, "cube.ics"));
            Assert.Equal(new double[] { 155, 155, 155, 0.65, 0.65, 0.65 },
                         new double[] { read.NrOfVoxelsX, read.NrOfVoxelsY, read.NrOfVoxelsZ, read.VoxelSizeX, read.VoxelSizeY, read.VoxelSizeZ });
            cube = PRHBGutilities.resampleVoi(im, new DoublePoint3D(2.5, 3, 4.5), 50, 0.65);
            for (int z = 0; z < 155; z++)
                for (int y = 0; y < 155; y++)
                    for (int x = 0; x < 155; x++)
                        Assert.Equal(cube[z, y, x], read[z, y, x]);
        }

        [Fact]
        public void PngSliceIsGreyByLevelAndWindowWithACyanCrosshairAtTheSeed()
        {
            string dir = Voi.TempDir();
            ImageRWslices16 im = new ImageRWslices16(8, 6, 3, 0.5, 0.5, 2.0);
            // With the intercept of -1024, a stored 424 is -600 HU.
            im[1, 1, 2] = -600 + 1024;
            im[1, 0, 0] = 2000;
            string bySlice = Path.Combine(dir, "slice.png"), bySeed = Path.Combine(dir, "seed.png");
            // With level -600 and window 1500 the black point is -1350 HU and the white point 150
            // HU. Then -600 HU maps to 750 / 1500 * 255 = 127.5, shown as 127, and a stored 2000
            // (976 HU) saturates at 255.
            PRHBGutilities.savePngSliceImageAxial(im, bySlice, 1, -600, 1500);
            // The seed in mm over 0.5 mm pixels and 2 mm slices is column 5, row 4 and slice 1, so
            // the crosshair runs through (0, 4) and (5, 0).
            PRHBGutilities.savePngSliceImageAxial(im, bySeed, new DoublePoint3D(2.5, 2.0, 2.0), -600, 1500);
            using (Bitmap png = new Bitmap(bySlice))
            {
                Assert.Equal(new Size(8, 6), png.Size);
                Assert.Equal(127, png.GetPixel(2, 1).R);
                Assert.Equal(255, png.GetPixel(0, 0).R);
                // A stored 0 is -1024 HU, 326 HU above the black point.
                Assert.Equal(55, png.GetPixel(3, 3).R);
            }
            using (Bitmap png = new Bitmap(bySeed))
            {
                Assert.Equal(Color.Cyan.ToArgb(), png.GetPixel(0, 4).ToArgb());
                Assert.Equal(Color.Cyan.ToArgb(), png.GetPixel(5, 0).ToArgb());
                Assert.Equal(127, png.GetPixel(2, 1).R);
            }
            PRHBGutilities.savePngSliceImageAxial(im, Path.Combine(dir, "no1.png"), 3, -600, 1500);
            PRHBGutilities.savePngSliceImageAxial(im, Path.Combine(dir, "no2.png"), new DoublePoint3D(1, 1, -2), -600, 1500);
            // Slice 3 of a three-slice volume and a negative z both produce no file.
            Assert.False(File.Exists(Path.Combine(dir, "no1.png")) || File.Exists(Path.Combine(dir, "no2.png")));
        }

        [Fact]
        public unsafe void ImageVolumeOnAllocatedSlicesEstimatesAsTheReadVolume()
        {
            ImageRWslices16 voi = Voi.Make(1, 5, 9);
            int n = voi.NrOfVoxelsX * voi.NrOfVoxelsY;
            IntPtr[] blocks = new IntPtr[voi.NrOfVoxelsZ];
            ushort*[] slices = new ushort*[voi.NrOfVoxelsZ];
            for (int z = 0; z < blocks.Length; z++)
            {
                // The first block uses HighMem allocation, so both allocation types are used.
                blocks[z] = Memory.Allocate(n * 2, z == 0 ? Memory.AllocationType.HighMem : Memory.AllocationType.Normal);
                slices[z] = (ushort*)blocks[z];
            }
            ImageVolume volume = new ImageVolume(voi.NrOfVoxelsX, voi.NrOfVoxelsY, voi.NrOfVoxelsZ, 0.7, 0.7, 1.0,
                                                 -1024, 16, 1.0, null, slices);
            Assert.Equal("", volume.ReconFilter);
            Assert.Equal(0, volume[3, 5, 7]);
            volume[0, 1, 3] = 65536 + 100;
            volume[0, 1, 4] = 300;
            // The setter keeps the low 16 bits: 65536 + 100 is stored as 100.
            Assert.Equal(100, volume[0, 1, 3]);
            // A quarter of the way from 100 to 300 gives 100 + 0.25 * 200 = 150.
            Assert.Equal(150, volume[0.0, 1.0, 3.25]);
            // x equal to the width lies outside the volume and reads 0.
            Assert.Equal(0, volume[0.0, 1.0, voi.NrOfVoxelsX]);

            // Overwriting every voxel with the read VOI makes both volumes hold the same values,
            // so the estimates must match exactly.
            for (int z = 0; z < voi.NrOfVoxelsZ; z++)
                for (int y = 0; y < voi.NrOfVoxelsY; y++)
                    for (int x = 0; x < voi.NrOfVoxelsX; x++)
                        volume[z, y, x] = voi[z, y, x];
            string dir = Voi.TempDir();
            Voi.WriteExamples(dir);
            PRHBGnoduleTypeEstimator2D te = new PRHBGnoduleTypeEstimator2D(dir);
            NoduleTypeEstimator2DmultiSlice ms = new NoduleTypeEstimator2DmultiSlice { noduleTypeEstimator2D = te };
            double[] a = new double[4], b = new double[4];
            Assert.Equal(1, ms.estimate(volume, Voi.Centre(voi), out a[0], out a[1], out a[2], out a[3]));
            Assert.Equal(1, ms.estimate(voi, Voi.Centre(voi), out b[0], out b[1], out b[2], out b[3]));
            Assert.Equal(b, a);
            foreach (IntPtr block in blocks) Memory.Free(block);
        }
    }
}
