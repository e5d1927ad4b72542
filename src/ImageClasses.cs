using System;
using System.Globalization;
using System.IO;
using Geometry;
using Interfaces;

namespace ImageClasses
{
 public enum InterpolationType
 {
  nearestNeighbour,
  trilinearInterpolation
 }

 /// <summary>
 /// A volume of unsigned 16-bit voxels kept slice by slice, read from and written to ICS files.
 /// </summary>
 public class ImageRWslices16 : IImageVolume16bitSlices
 {
  ushort[][] slices;
  int nx, ny, nz;
  double dx, dy, dz;

  /// <summary>
  /// How the double indexer samples between voxels.
  /// </summary>
  public InterpolationType interpolationMode = InterpolationType.nearestNeighbour;

  public ImageRWslices16(int nx, int ny, int nz, double dx, double dy, double dz)
  {
   this.nx = nx;
   this.ny = ny;
   this.nz = nz;
   this.dx = dx;
   this.dy = dy;
   this.dz = dz;
   slices = new ushort[nz][];
   for (int z = 0; z < nz; z++) slices[z] = new ushort[nx * ny];
  }

  /// <summary>
  /// Reads a 16-bit ICS volume: the header from the .ics file, the voxels from the .ids file
  /// beside it.
  /// </summary>
  public ImageRWslices16(string icsFileName)
  {
   foreach (string line in File.ReadAllLines(icsFileName))
   {
    string[] f = line.Split('\t');
    if (f.Length == 6 && f[0] == "layout" && f[1] == "sizes")
    {
     nx = int.Parse(f[3], CultureInfo.InvariantCulture);
     ny = int.Parse(f[4], CultureInfo.InvariantCulture);
     nz = int.Parse(f[5], CultureInfo.InvariantCulture);
    }
    if (f.Length == 6 && f[0] == "parameter" && f[1] == "scale")
    {
     dx = double.Parse(f[3], CultureInfo.InvariantCulture);
     dy = double.Parse(f[4], CultureInfo.InvariantCulture);
     dz = double.Parse(f[5], CultureInfo.InvariantCulture);
    }
   }
   using (BinaryReader reader = new BinaryReader(File.OpenRead(Path.ChangeExtension(icsFileName, ".ids"))))
   {
    slices = new ushort[nz][];
    for (int z = 0; z < nz; z++)
    {
     slices[z] = new ushort[nx * ny];
     for (int i = 0; i < nx * ny; i++) slices[z][i] = reader.ReadUInt16();
    }
   }
  }

  public int NrOfVoxelsX { get { return nx; } }

  public int NrOfVoxelsY { get { return ny; } }

  public int NrOfVoxelsZ { get { return nz; } }

  public double VoxelSizeX { get { return dx; } }

  public double VoxelSizeY { get { return dy; } }

  public double VoxelSizeZ { get { return dz; } }

  /// <summary>
  /// Stored value + Intercept = Hounsfield units.
  /// </summary>
  public double Intercept { get; set; } = -1024;

  /// <summary>
  /// The setter keeps the low 16 bits of the value.
  /// </summary>
  public int this[int z, int y, int x]
  {
   get { return slices[z][y * nx + x]; }
   set { slices[z][y * nx + x] = (ushort)value; }
  }

  /// <summary>
  /// Samples between voxels by interpolationMode; 0 outside the volume.
  /// </summary>
  public int this[double z, double y, double x]
  {
   get
   {
    if (interpolationMode == InterpolationType.nearestNeighbour)
    {
     int xi = (int)Math.Round(x), yi = (int)Math.Round(y), zi = (int)Math.Round(z);
     if (xi < 0 || xi >= nx || yi < 0 || yi >= ny || zi < 0 || zi >= nz) return 0;
     return this[zi, yi, xi];
    }
    int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y), z0 = (int)Math.Floor(z);
    if (x0 < 0 || x0 >= nx || y0 < 0 || y0 >= ny || z0 < 0 || z0 >= nz) return 0;
    // The upper neighbour on the last voxel of an axis is the voxel itself.
    int x1 = Math.Min(x0 + 1, nx - 1), y1 = Math.Min(y0 + 1, ny - 1), z1 = Math.Min(z0 + 1, nz - 1);
    double fx = x - x0, fy = y - y0, fz = z - z0;
    double lower = (1 - fy) * ((1 - fx) * this[z0, y0, x0] + fx * this[z0, y0, x1]) +
                   fy * ((1 - fx) * this[z0, y1, x0] + fx * this[z0, y1, x1]);
    double upper = (1 - fy) * ((1 - fx) * this[z1, y0, x0] + fx * this[z1, y0, x1]) +
                   fy * ((1 - fx) * this[z1, y1, x0] + fx * this[z1, y1, x1]);
    return (int)Math.Round((1 - fz) * lower + fz * upper);
   }
  }

  /// <summary>
  /// Writes fileName.ics and fileName.ids; fileName comes without extension.
  /// </summary>
  public void WriteIdsImage(string fileName)
  {
   ImageVolumeUtilities.WriteIcs(fileName, this, 16, "integer", "unsigned", "1\t2", writer =>
   {
    for (int z = 0; z < nz; z++)
    {
     for (int i = 0; i < nx * ny; i++) writer.Write(slices[z][i]);
    }
   });
  }
 }

 /// <summary>
 /// A volume of 32-bit float voxels indexed z, y, x.
 /// </summary>
 public class ImageRWfloat : IImageVolume
 {
  protected float[][] slices;
  protected int nx, ny, nz;
  protected double dx, dy, dz;

  public int NrOfVoxelsX { get { return nx; } }

  public int NrOfVoxelsY { get { return ny; } }

  public int NrOfVoxelsZ { get { return nz; } }

  public double VoxelSizeX { get { return dx; } }

  public double VoxelSizeY { get { return dy; } }

  public double VoxelSizeZ { get { return dz; } }

  public float this[int z, int y, int x]
  {
   get { return slices[z][y * nx + x]; }
   set { slices[z][y * nx + x] = value; }
  }

  /// <summary>
  /// Writes fileName.ics and fileName.ids; fileName comes without extension.
  /// </summary>
  public void WriteIdsImage(string fileName)
  {
   ImageVolumeUtilities.WriteIcs(fileName, this, 32, "real", "signed", "1\t2\t3\t4", writer =>
   {
    for (int z = 0; z < nz; z++)
    {
     for (int i = 0; i < nx * ny; i++) writer.Write(slices[z][i]);
    }
   });
  }
 }

 public class ImageRWfloatSlices : ImageRWfloat
 {
  public ImageRWfloatSlices(int nx, int ny, int nz, double dx, double dy, double dz)
  {
   this.nx = nx;
   this.ny = ny;
   this.nz = nz;
   this.dx = dx;
   this.dy = dy;
   this.dz = dz;
   slices = new float[nz][];
   for (int z = 0; z < nz; z++) slices[z] = new float[nx * ny];
  }
 }

 public static class ImageVolumeUtilities
 {
  /// <summary>
  /// The in-slice Laplace of the values clamped at clampValHigh; 0 on the border.
  /// </summary>
  public static int GetLaplaceSimpleClamped(IImageVolume16bitSlices im, IntPoint3D p, int clampValHigh)
  {
   return JalveTor.PRHBGnoduleTypeEstimator2D.getLaplace2Dclamped(im, p, clampValHigh);
  }

  public static int GetLaplaceSimpleClamped(IImageVolume16bitSlices im, int x, int y, int z, int clampValHigh)
  {
   return JalveTor.PRHBGnoduleTypeEstimator2D.getLaplace2Dclamped(im, x, y, z, clampValHigh);
  }

  /// <summary>
  /// Central differences of the values clamped at clampValHigh along x, y and z; 0 on an axis at
  /// its border.
  /// </summary>
  public static DoubleVector3D GetGradVectorSimpleClamped(IImageVolume16bitSlices im, int x, int y, int z, int clampValHigh)
  {
   double gx = 0, gy = 0, gz = 0;
   if (x > 0 && x < im.NrOfVoxelsX - 1)
    gx = (Math.Min(clampValHigh, im[z, y, x + 1]) - Math.Min(clampValHigh, im[z, y, x - 1])) / 2.0;
   if (y > 0 && y < im.NrOfVoxelsY - 1)
    gy = (Math.Min(clampValHigh, im[z, y + 1, x]) - Math.Min(clampValHigh, im[z, y - 1, x])) / 2.0;
   if (z > 0 && z < im.NrOfVoxelsZ - 1)
    gz = (Math.Min(clampValHigh, im[z + 1, y, x]) - Math.Min(clampValHigh, im[z - 1, y, x])) / 2.0;
   return new DoubleVector3D(gx, gy, gz);
  }

  /// <summary>
  /// Writes an ICS 1.0 pair: fileName.ics, the tab-separated header, and fileName.ids, the
  /// little-endian voxels that writeVoxels puts out, x fastest, then y, then z.
  /// </summary>
  internal static void WriteIcs(string fileName, IImageVolume im, int bits, string format, string sign, string byteOrder,
                                Action<BinaryWriter> writeVoxels)
  {
   string header = string.Format(CultureInfo.InvariantCulture,
    "\t\nics_version\t1.0\nfilename\t{0}\nlayout\tparameters\t4\nlayout\torder\tbits\tx\ty\tz\n" +
    "layout\tsizes\t{1}\t{2}\t{3}\t{4}\nlayout\tsignificant_bits\t{1}\nrepresentation\tformat\t{5}\n" +
    "representation\tsign\t{6}\nrepresentation\tbyte_order\t{7}\nparameter\tscale\t1.0\t{8}\t{9}\t{10}\nend\n",
    Path.GetFileName(fileName), bits, im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ, format, sign, byteOrder,
    im.VoxelSizeX, im.VoxelSizeY, im.VoxelSizeZ);
   File.WriteAllText(fileName + ".ics", header);
   using (BinaryWriter writer = new BinaryWriter(File.Create(fileName + ".ids")))
   {
    writeVoxels(writer);
   }
  }
 }
}
