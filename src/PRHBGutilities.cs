/*
 * Renders one axial slice of a 16-bit volume to a grayscale bitmap file using a level/window
 * mapping in HU, and resamples a cube around a millimetre point onto an isotropic grid. Both save
 * overloads check the slice index, return silently if it is out of range, and take their pixels
 * from the private grayscale converter. The seed-point overload also draws a full-width and
 * full-height cyan line through the seed. The VOI saver calls resampleVoi with a fixed 50 mm
 * radius and 0.65 mm spacing.
 */
using System;
using System.Linq;
using LungSegUtil;
using Interfaces;
using Geometry;
using ImageClasses;
using System.Drawing;
namespace JalveTor
{
  public class PRHBGutilities
  {
    public static void savePngSliceImageAxial(IImageVolume16bitSlices im, String fileName, int sliceNr, int levelHU, int windowHU)
    {
      if (im == null) return;
      if (sliceNr < 0 || sliceNr >= im.NrOfVoxelsZ) return;
      using (Image img = gdiBitmapFromImageRW_gray(im, sliceNr, levelHU, windowHU))
      {
        img.Save(fileName);
      }
    }
    public static void savePngSliceImageAxial(IImageVolume16bitSlices im, String fileName, DoublePoint3D seedMM, int levelHU, int windowHU)
    {
      if (im == null) return;
      // Millimetres become the nearest slice index, e.g. z = 10.0 mm with 2.5 mm voxels gives
      // slice 4.
      int sliceNr = (int)Math.Round(seedMM.z / im.VoxelSizeZ);
      if (sliceNr < 0 || sliceNr >= im.NrOfVoxelsZ) return;
      using (Bitmap img = gdiBitmapFromImageRW_gray(im, sliceNr, levelHU, windowHU))
      {
        int xx = (int)Math.Round(seedMM.x / im.VoxelSizeX);
        int yy = (int)Math.Round(seedMM.y / im.VoxelSizeY);
        if (yy >= 0 && yy < im.NrOfVoxelsY)
        {
          for (int xStep = 0; xStep < im.NrOfVoxelsX; xStep++)
          {
            img.SetPixel(xStep, yy, Color.Cyan);
          }
        }
        if (xx >= 0 && xx < im.NrOfVoxelsX)
        {
          for (int yStep = 0; yStep < im.NrOfVoxelsY; yStep++)
          {
            img.SetPixel(xx, yStep, Color.Cyan);
          }
        }
        img.Save(fileName);
      }
    }
    private static Bitmap gdiBitmapFromImageRW_gray(IImageVolume16bitSlices im, int sliceNr, int levelHU, int windowHU)
    {
      int nrOfColumns = im.NrOfVoxelsX;
      int nrOfRows = im.NrOfVoxelsY;
      Bitmap img = new Bitmap(nrOfColumns, nrOfRows);
      for (int yStep = 0; yStep < nrOfRows; yStep++)
      {
        for (int xStep = 0; xStep < nrOfColumns; xStep++)
        {
          // Only the intercept is added to the stored value to get HU; no slope is applied.
          double Hu = im[sliceNr, yStep, xStep] + im.Intercept;
          // windowHU / 2 is integer division. With level 40 and window 400 the lower bound is
          // -160, so -160 HU maps to 0, 240 HU to 255 and 40 HU to 127; values outside are
          // clamped.
          byte gray = (byte)Math.Min(255.0, 255.0 * Math.Max(0.0, Hu - (levelHU - windowHU / 2)) / windowHU);
          Color color = Color.FromArgb(255, gray, gray, gray);
          img.SetPixel(xStep, yStep, color);
        }
      }
      return img;
    }
    public static void saveResampledVoiIm(IImageVolume16bitSlices im, DoublePoint3D pMM, String fileName)
    {
      double rMM = 50;
      double isoDist = 0.65;
      ImageRWslices16 imNew = resampleVoi(im, pMM, rMM, isoDist);
      imNew.WriteIdsImage(fileName);
    }
    public static ImageRWslices16 resampleVoi(IImageVolume16bitSlices image, DoublePoint3D cMM, double rMM, double isoDist)
    {
      // The size is odd so that index r is the centre voxel: 50 / 0.65 rounds to 77, giving size
      // 155.
      int size = 2 * (int)Math.Round(rMM / isoDist) + 1;
      int r = size / 2;
      ImageRWslices16 imNew = new ImageRWslices16(size, size, size, isoDist, isoDist, isoDist);
      ImageRWslices16 im = image as ImageRWslices16;
      // The mode is set on the source volume and stays set after return.
      im.interpolationMode = InterpolationType.trilinearInterpolation;
      for (int zStep = 0; zStep < size; zStep++)
      {
        for (int yStep = 0; yStep < size; yStep++)
        {
          for (int xStep = 0; xStep < size; xStep++)
          {
            DoublePoint3D pMM = new DoublePoint3D((xStep - r) * isoDist + cMM.x, (yStep - r) * isoDist + cMM.y, (zStep - r) * isoDist + cMM.z);
            // The indexer gets fractional z, y, x voxel coordinates, which it interpolates using
            // the mode set above.
            int value = im[pMM.z / im.VoxelSizeZ, pMM.y / im.VoxelSizeY, pMM.x / im.VoxelSizeX];
            imNew[zStep, yStep, xStep] = value;
          }
        }
      }
      return imNew;
    }

  }
}
