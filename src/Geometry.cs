/*
 * Holds 3D points and vectors with double coordinates, and integer voxel indices in 3D and 2D.
 * Subtracting one point from another gives a vector, and adding a vector to a point moves the
 * point. The vector-times-vector product is a dot product, which Length and Normalized are built
 * on. IntPoint3D rounds doubles to integers. Its Distance converts both indices back to double
 * points and takes the length of their difference.
 */
using System;

namespace Geometry
{
 /// <summary>
 /// A point in space. Adding a vector moves it, subtracting another point gives the vector
 /// between them.
 /// </summary>
 public struct DoublePoint3D
 {
  public double x;
  public double y;
  public double z;

  public DoublePoint3D(double x, double y, double z)
  {
   this.x = x;
   this.y = y;
   this.z = z;
  }

  public DoublePoint3D(IntPoint3D p) : this(p.x, p.y, p.z) { }

  public DoublePoint3D(DoublePoint3D p) : this(p.x, p.y, p.z) { }

  public static DoublePoint3D operator +(DoublePoint3D a, DoublePoint3D b)
  {
   return new DoublePoint3D(a.x + b.x, a.y + b.y, a.z + b.z);
  }

  public static DoublePoint3D operator +(DoublePoint3D p, DoubleVector3D v)
  {
   return new DoublePoint3D(p.x + v.x, p.y + v.y, p.z + v.z);
  }

  public static DoubleVector3D operator -(DoublePoint3D a, DoublePoint3D b)
  {
   return new DoubleVector3D(a.x - b.x, a.y - b.y, a.z - b.z);
  }

  public static DoublePoint3D operator *(double f, DoublePoint3D p)
  {
   return new DoublePoint3D(f * p.x, f * p.y, f * p.z);
  }

  public static DoublePoint3D operator /(DoublePoint3D p, double d)
  {
   return new DoublePoint3D(p.x / d, p.y / d, p.z / d);
  }
 }

 public struct DoubleVector3D
 {
  public double x;
  public double y;
  public double z;

  public DoubleVector3D(double x, double y, double z)
  {
   this.x = x;
   this.y = y;
   this.z = z;
  }

  public static DoubleVector3D operator *(double f, DoubleVector3D v)
  {
   return new DoubleVector3D(f * v.x, f * v.y, f * v.z);
  }

  // The product of two vectors is their dot product.
  public static double operator *(DoubleVector3D a, DoubleVector3D b)
  {
   return a.x * b.x + a.y * b.y + a.z * b.z;
  }

  public double Length()
  {
   // Square root of the vector's dot product with itself, so (3, 4, 0) gives sqrt(25) = 5.
   return Math.Sqrt(this * this);
  }

  public DoubleVector3D Normalized()
  {
   // For a zero vector, 1 / 0 is infinity and every coordinate becomes NaN.
   return (1 / Length()) * this;
  }
 }

 /// <summary>
 /// A voxel index. Built from doubles, each coordinate is rounded to the nearest integer, so
 /// 2.8 gives 3.
 /// </summary>
 public struct IntPoint3D
 {
  public int x;
  public int y;
  public int z;

  public IntPoint3D(double x, double y, double z)
  {
   // Math.Round rounds halves to the even integer by default, so 2.5 gives 2 and 3.5 gives 4.
   this.x = (int)Math.Round(x);
   this.y = (int)Math.Round(y);
   this.z = (int)Math.Round(z);
  }

  public IntPoint3D(DoublePoint3D p) : this(p.x, p.y, p.z) { }

  public double Distance(IntPoint3D p)
  {
   // Measured in index units, not mm: from (0, 0, 0) to (1, 2, 2) gives 3.
   return (new DoublePoint3D(this) - new DoublePoint3D(p)).Length();
  }
 }

 public struct IntPoint2D
 {
  public int x;
  public int y;

  public IntPoint2D(double x, double y)
  {
   // Same half-to-even rounding as IntPoint3D.
   this.x = (int)Math.Round(x);
   this.y = (int)Math.Round(y);
  }
 }
}
