/*
 * Trains a nodule-type estimator from the example directory and saves its forest beside the output
 * image. It then reads that forest back as a multi-slice estimator. The VOI read from the ICS file
 * is copied into per-slice unmanaged 16-bit buffers, and an ImageVolume is built on those buffers.
 * The estimator classifies the centre of that volume, the type and its four scores are printed,
 * and an axial PNG is written. The process exits with 2 on a wrong argument count, 1 when no
 * examples were found, and 0 otherwise.
 */
using System;
using System.IO;
using Geometry;
using ImageClasses;
using JalveTor;

namespace JalveTorExample
{
    /// <summary>
    /// Estimates the type of the nodule at the centre of a VOI, the way a CT reading program uses the
    /// library. Arguments: examples directory (calc, solid, mixed, ggo folders of .ics files), VOI file
    /// (.ics), output PNG name.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Indexed by the class number that estimate returns; the first four follow the order of
        /// the printed scores.
        /// </summary>
        static readonly string[] typeNames = { "calcified", "solid", "part-solid", "ground-glass", "uncertain" };

        public static unsafe int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("usage: Example.exe <examplesDir> <voi.ics> <out.png>");
                return 2;
            }

            PRHBGnoduleTypeEstimator2D trained = new PRHBGnoduleTypeEstimator2D(args[0]);
            // A classiferMode of -1 is how an estimator without training examples reports itself.
            if (trained.classiferMode == -1)
            {
                Console.WriteLine("no examples in " + args[0] + ": the estimator stays untrained");
                return 1;
            }
            // For example, out.png gives out.forest.
            string forestFile = Path.ChangeExtension(args[2], ".forest");
            trained.randomForest.saveForest(forestFile);
            NoduleTypeEstimator2DmultiSlice estimator = NoduleTypeEstimator2DmultiSlice.readSavedForest(forestFile);

            // The reading program hands its CT volume over as 16-bit slices in unmanaged memory.
            ImageRWslices16 voi = new ImageRWslices16(args[1]);
            int sliceSize = voi.NrOfVoxelsX * voi.NrOfVoxelsY;
            ushort*[] slices = new ushort*[voi.NrOfVoxelsZ];
            for (int z = 0; z < voi.NrOfVoxelsZ; z++)
            {
                slices[z] = (ushort*)Memory.Allocate(sliceSize * sizeof(ushort), Memory.AllocationType.Normal);
                // i runs row by row through the slice, so i / nx is y and i % nx is x; with nx =
                // 64, i = 130 gives y 2 and x 2.
                for (int i = 0; i < sliceSize; i++) slices[z][i] = (ushort)voi[z, i / voi.NrOfVoxelsX, i % voi.NrOfVoxelsX];
            }
            ImageVolume volume = new ImageVolume(voi.NrOfVoxelsX, voi.NrOfVoxelsY, voi.NrOfVoxelsZ,
                                                 voi.VoxelSizeX, voi.VoxelSizeY, voi.VoxelSizeZ,
                                                 -1024, 16, voi.VoxelSizeZ, null, slices);

            // Integer halving picks the middle voxel before scaling to mm: 65 voxels of 0.7 mm
            // give 32 * 0.7 = 22.4 mm.
            DoublePoint3D centreMM = new DoublePoint3D((volume.NrOfVoxelsX / 2) * volume.VoxelSizeX,
                                                       (volume.NrOfVoxelsY / 2) * volume.VoxelSizeY,
                                                       (volume.NrOfVoxelsZ / 2) * volume.VoxelSizeZ);
            double pCalc, pSolid, pMixed, pGGO;
            int type = estimator.estimate(volume, centreMM, out pCalc, out pSolid, out pMixed, out pGGO);
            Console.WriteLine("type {0} ({1}): calcified {2:F3}, solid {3:F3}, part-solid {4:F3}, ground-glass {5:F3}",
                              type, typeNames[type], pCalc, pSolid, pMixed, pGGO);

            PRHBGutilities.savePngSliceImageAxial(volume, args[2], centreMM, -600, 1500);
            // The buffers are freed only here because volume is built on them and is still used by
            // the PNG call above.
            for (int z = 0; z < slices.Length; z++) Memory.Free((IntPtr)slices[z]);
            return 0;
        }
    }
}
