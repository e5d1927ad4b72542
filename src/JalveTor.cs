/*
 * Sorts a nodule at a millimetre position into one of several types. It averages a loaded forest
 * estimator's per-type scores over that slice and the slices just above and below it.
 * readSavedForest builds the wrapper and loads the inner estimator, which estimate then queries
 * three times. ImageVolume exposes caller-owned unmanaged 16-bit slice pointers through the volume
 * interface, with direct and trilinearly interpolated voxel reads. Memory allocates and releases
 * committed read-write blocks through kernel32.
 */
using System;
using Interfaces;
using System.Runtime.InteropServices;
using System.IO;
using System.Xml.Serialization;
using ImageClasses;
using Geometry;

using LungSegUtil;
using System.Runtime.CompilerServices;

namespace JalveTor
{
 public class NoduleTypeEstimator2DmultiSlice
 {
  /// <summary>
  /// Set by readSavedForest; estimate dereferences it, so a volume built with the default
  /// constructor must have this assigned first.
  /// </summary>
  public PRHBGnoduleTypeEstimator2D noduleTypeEstimator2D;

  /// <summary>
  /// Returns null when the file does not exist. Names ending in "gz" or "xml" go to the XML reader
  /// and any other name goes to the other reader.
  /// </summary>
  public static NoduleTypeEstimator2DmultiSlice readSavedForest(string fileName)
  {
   if (!File.Exists(fileName)) return null;

   NoduleTypeEstimator2DmultiSlice forest = new NoduleTypeEstimator2DmultiSlice();
   if (fileName.EndsWith("gz") || fileName.EndsWith("xml"))
    forest.noduleTypeEstimator2D = PRHBGnoduleTypeEstimator2D.readSavedForestXml(fileName);
   else
    forest.noduleTypeEstimator2D = PRHBGnoduleTypeEstimator2D.readSavedForest(fileName);

   return forest;
  }

  /// <summary>
  /// Returns 0 (calcified), 1 (solid), 2 (mixed) or 3 (GGO) for the highest averaged score, or 4
  /// when that score is below 0.4. If any average is NaN, Math.Max yields NaN, no comparison holds
  /// and -1 is returned.
  /// </summary>
  public int estimate(IImageVolume16bitSlices image,
    Geometry.DoublePoint3D pMM,
    out double estTypeCalcified_ave,
    out double estTypeSolid_ave,
    out double estTypeMixed_ave,
    out double estTypeGGO_ave)
  {
   DoublePoint3D seedMMrf;
   int retVal = -1;
   double estTypeCalcified_rf, estTypeSolid_rf, estTypeMixed_rf, estTypeGGO_rf;
   // The seed output is overwritten by each of the three calls and is never returned.
   noduleTypeEstimator2D.estimate_RF(image, pMM, out estTypeCalcified_rf, out estTypeSolid_rf,
                out estTypeMixed_rf, out estTypeGGO_rf, out seedMMrf);

   // Neighbouring query points one voxel spacing below and above pMM along z, so the three samples
   // cover adjacent slices.
   Geometry.DoublePoint3D pMMM = pMM;
   pMMM.z = pMMM.z - image.VoxelSizeZ;
   Geometry.DoublePoint3D pMMP = pMM;
   pMMP.z = pMMP.z + image.VoxelSizeZ;
   double estTypeCalcified_rf_M, estTypeSolid_rf_M, estTypeMixed_rf_M, estTypeGGO_rf_M;
   noduleTypeEstimator2D.estimate_RF(image, pMMM, out estTypeCalcified_rf_M, out estTypeSolid_rf_M,
                out estTypeMixed_rf_M, out estTypeGGO_rf_M, out seedMMrf);

   double estTypeCalcified_rf_P, estTypeSolid_rf_P, estTypeMixed_rf_P, estTypeGGO_rf_P;
   noduleTypeEstimator2D.estimate_RF(image, pMMP, out estTypeCalcified_rf_P, out estTypeSolid_rf_P,
                out estTypeMixed_rf_P, out estTypeGGO_rf_P, out seedMMrf);

   // Each slice is weighted equally.
   estTypeCalcified_ave = (estTypeCalcified_rf + estTypeCalcified_rf_M + estTypeCalcified_rf_P) / 3.0;
   estTypeSolid_ave = (estTypeSolid_rf + estTypeSolid_rf_M + estTypeSolid_rf_P) / 3.0;
   estTypeMixed_ave = (estTypeMixed_rf + estTypeMixed_rf_M + estTypeMixed_rf_P) / 3.0;
   estTypeGGO_ave = (estTypeGGO_rf + estTypeGGO_rf_M + estTypeGGO_rf_P) / 3.0;

   double max = Math.Max(estTypeCalcified_ave, estTypeSolid_ave);
   max = Math.Max(max, estTypeMixed_ave);
   max = Math.Max(max, estTypeGGO_ave);
   // Later checks overwrite earlier ones, so ties resolve as mixed over solid over GGO over
   // calcified. For example, solid 0.5 and mixed 0.5 return 2.
   if (max == estTypeCalcified_ave) retVal = 0;
   if (max == estTypeGGO_ave) retVal = 3;
   if (max == estTypeSolid_ave) retVal = 1;
   if (max == estTypeMixed_ave) retVal = 2;
   // A weak winner overrides the type choice. For example, a best average of 0.35 returns 4
   // whatever the type.
   if (max < 0.4) retVal = 4;
   return retVal;

  }



 }

 /// <summary>
 /// One nodule sample holding integer type labels, the radial histogram image, features and
 /// estimated scores. Estimates, typeIdx, histDiff and seedMM start at -1.
 /// </summary>
 public class PRHBGnoduleExample
 {
  public int typeCalcified;
  public int typeSolid;
  public int typeMixed;
  public int typeGGO;
  public int typeSpiculated;
  public int typeSmooth;
  public int typeMarginPoorlyDefined;
  public ImageRWfloat radialHistIm2D;
  public double[] featureVec;
  public double[,] histWeights;
  public IntPoint3D histSeed;
  public DoublePoint3D seedMM = new DoublePoint3D(-1, -1, -1);
  public string fileName;
  public int typeIdx = -1;
  public double estTypeCalc = -1;
  public double estTypeSolid = -1;
  public double estTypeMixed = -1;
  public double estTypeGGO = -1;
  public double estTypeSpiculated = -1;
  public double estTypeSmooth = -1;
  public double histDiff = -1;

  public override string ToString()
  {
   return fileName;
  }
 }

 /// <summary>
 /// Wraps an array of per-slice pointers without copying pixel data. The pointed-to memory must
 /// stay valid and hold nx*ny values per slice for as long as the volume is used.
 /// </summary>
 public class ImageVolume : IImageVolume16bitSlices
 {
  public unsafe ImageVolume(int nx,
   int ny,
   int nz,
   double dx,
   double dy,
   double dz,
   double intercept,
   int nBits,
   double sliceThickness,
   string reconFilter,
   ushort*[] pixels)
  {
   this.nx = nx;
   this.ny = ny;
   this.nz = nz;
   this.dx = dx;
   this.dy = dy;
   this.dz = dz;
   this.intercept = intercept;
   this.nBits = nBits;
   this.sliceThickness = sliceThickness;
   // Null is stored as an empty string, so ReconFilter never returns null.
   this.reconFilter = (reconFilter == null) ? "" : reconFilter;
   this.pixels = pixels;
  }

  int nx;
  int ny;
  int nz;
  double dx;
  double dy;
  double dz;
  double intercept;
  int nBits;
  double sliceThickness;
  string reconFilter;

  public int NrOfVoxelsX { get { return nx; } }

  public int NrOfVoxelsY { get { return ny; } }

  public int NrOfVoxelsZ { get { return nz; } }

  public double VoxelSizeX { get { return dx; } }

  public double VoxelSizeY { get { return dy; } }

  public double VoxelSizeZ { get { return dz; } }

  unsafe ushort*[] pixels;

  /// <summary>
  /// Slices are stored row by row, so voxel (x, y) in a slice is at y*nx+x. No range check is made,
  /// so indices must lie inside nz, ny and nx. The setter casts to ushort, so 70000 is stored as
  /// 4464.
  /// </summary>
  public unsafe int this[int voxelIndexZ, int voxelIndexY, int voxelIndexX]
  {
   get { return pixels[voxelIndexZ][voxelIndexY * nx + voxelIndexX]; }
   set { pixels[voxelIndexZ][voxelIndexY * nx + voxelIndexX] = (ushort)value; }
  }

  // with voxel index approximations - get tri-linear interpolation, no set
  public int this[double voxelIndexApproximationZ, double voxelIndexApproximationY, double voxelIndexApproximationX]
  {
   // Fractional indices are truncated to the lower corner, and the eight surrounding voxels are
   // blended by distance. For example, x=2.25 weights voxel 2 by 0.75 and voxel 3 by 0.25 along x.
   get
   {
    float x = (float)voxelIndexApproximationX;
    float y = (float)voxelIndexApproximationY;
    float z = (float)voxelIndexApproximationZ;
    int x0, x1, y0, y1, z0, z1;
    x0 = (int)x;
    // A coordinate at or past the last index on any axis yields 0 instead of a value.
    if (x0 >= NrOfVoxelsX) return 0;
    x1 = x0 + 1;
    // On the last index the upper neighbour is clamped to the same voxel, so that axis contributes
    // no blending.
    if (x1 >= NrOfVoxelsX) x1 = NrOfVoxelsX - 1;
    y0 = (int)y;
    if (y0 >= NrOfVoxelsY) return 0;
    y1 = y0 + 1;
    if (y1 >= NrOfVoxelsY) y1 = NrOfVoxelsY - 1;
    z0 = (int)z;
    if (z0 >= NrOfVoxelsZ) return 0;
    z1 = z0 + 1;
    if (z1 >= NrOfVoxelsZ) z1 = NrOfVoxelsZ - 1;

    float dx = x - x0, ddx = 1 - dx;
    float dy = y - y0, ddy = 1 - dy;
    float dz = z - z0, ddz = 1 - dz;

    float val;
    // Catches lower corners that are still negative after truncation, such as -1.5 becoming -1.
    // These return 0.
    if (0 <= x0 && x1 < NrOfVoxelsX &&
     0 <= y0 && y1 < NrOfVoxelsY &&
     0 <= z0 && z1 < NrOfVoxelsZ)
    {
     val =
      (
       ((ddx * this.GetVoxel(x0, y0, z0) + dx * this.GetVoxel(x1, y0, z0)) * ddy +
       (ddx * this.GetVoxel(x0, y1, z0) + dx * this.GetVoxel(x1, y1, z0)) * dy) * ddz +
       ((ddx * this.GetVoxel(x0, y0, z1) + dx * this.GetVoxel(x1, y0, z1)) * ddy +
       (ddx * this.GetVoxel(x0, y1, z1) + dx * this.GetVoxel(x1, y1, z1)) * dy) * dz
      );
    }
    else val = 0;

    // Negative interpolated values are clipped to 0, and the float is truncated toward zero.
    return (int)Math.Max(0, val);
   }
  }

  /// <summary>
  /// Takes x, y, z in that order, the reverse of the indexers' z, y, x.
  /// </summary>
  private unsafe int GetVoxel(int x, int y, int z)
  {
   return pixels[z][y * nx + x];
  }

  public bool HasEqualDimensionsTo(IImageVolume other)
  {
   throw new NotImplementedException();
  }

  public bool HasVoxelData
  {
   get
   {
    throw new NotImplementedException();
   }
  }

  public int HighBitPosition
  {
   get
   {
    throw new System.NotImplementedException();
   }
   set
   {
    throw new System.NotImplementedException();
   }
  }

  public int[] InstanceNumber
  {
   get
   {
    throw new System.NotImplementedException();
   }
   set
   {
    throw new System.NotImplementedException();
   }
  }

  public bool Signed
  {
   get
   {
    throw new System.NotImplementedException();
   }
   set
   {
    throw new System.NotImplementedException();
   }
  }

  public double[] SliceLocation
  {
   get
   {
    throw new System.NotImplementedException();
   }
   set
   {
    throw new System.NotImplementedException();
   }
  }

  public double Slope
  {
   get
   {
    throw new System.NotImplementedException();
   }
   set
   {
    throw new System.NotImplementedException();
   }
  }

  public double Intercept
  {
   get { return intercept; }
   set { throw new System.NotImplementedException(); }
  }

  public int NrBitsStored
  {
   get { return nBits; }
   set { throw new System.NotImplementedException(); }
  }

  public double SliceThickness
  {
   get { return sliceThickness; }
  }

  public string ReconFilter
  {
   get { return reconFilter; }
  }

  public ushort[][,] GetImageVolume()
  {
   throw new System.NotImplementedException();
  }

  public ushort[,] GetSlice(int sliceIndex)
  {
   throw new System.NotImplementedException();
  }

  /// <summary>
  /// Returns the stored pointer itself, so writes through it change what the indexers read.
  /// </summary>
  public unsafe ushort* GetSliceUnmanaged(int sliceIndex)
  {
   return pixels[sliceIndex];
  }

  public unsafe ushort*[] GetSliceArrayUnmanaged()
  {
   return pixels;
  }
 }

 public class Memory
 {
  [Flags]
  public enum AllocationType
  {
   Normal = 0,
   HighMem = 1,
  }

  /// <summary>
  /// Win32 allocation-type and page-protection flag values passed to VirtualAlloc and VirtualFree.
  /// </summary>
  const int MEM_COMMIT = 0x1000;
  const int MEM_RESERVE = 0x2000;
  const int MEM_TOP_DOWN = 0x100000;
  const int MEM_RELEASE = 0x8000;
  const int PAGE_READWRITE = 0x04;

  [DllImport("kernel32.dll", SetLastError = true)]
  static extern IntPtr VirtualAlloc(IntPtr lpAddress,
    int dwSize, int flAllocationType, int flProtect);

  [DllImport("kernel32.dll", SetLastError = true)]
  static extern int VirtualFree(IntPtr lpAddress,
    int dwSize, int dwFreeType);

  /// <summary>
  /// size is in bytes. Reserve and commit happen in one call, and the pages are read-write.
  /// VirtualAlloc returns IntPtr.Zero on failure.
  /// </summary>
  public static IntPtr Allocate(int size, AllocationType type)
  {
   int additionalFlags = 0;
   // HighMem adds MEM_TOP_DOWN, which asks Windows to place the block at the highest available
   // address.
   if ((type & AllocationType.HighMem) > 0) additionalFlags |= MEM_TOP_DOWN;

   return VirtualAlloc(IntPtr.Zero, size,
     MEM_COMMIT | MEM_RESERVE|additionalFlags, PAGE_READWRITE);
  }

  /// <summary>
  /// With MEM_RELEASE the size must be 0 and address must be the base returned by Allocate. The
  /// whole region is then released.
  /// </summary>
  public static void Free(IntPtr address)
  {
   VirtualFree(address, 0, MEM_RELEASE);
  }
 }
}
