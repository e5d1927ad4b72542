namespace Interfaces
{
 /// <summary>
 /// Size of a volume in voxels and of a voxel in mm.
 /// </summary>
 public interface IImageVolume
 {
  int NrOfVoxelsX { get; }
  int NrOfVoxelsY { get; }
  int NrOfVoxelsZ { get; }
  double VoxelSizeX { get; }
  double VoxelSizeY { get; }
  double VoxelSizeZ { get; }
 }

 /// <summary>
 /// A volume of 16-bit voxels indexed z, y, x. A stored value plus Intercept gives Hounsfield units.
 /// </summary>
 public interface IImageVolume16bitSlices : IImageVolume
 {
  int this[int z, int y, int x] { get; set; }
  double Intercept { get; }
 }
}
