using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace LungSegUtil
{
 /// <summary>
 /// A forest of classification trees grown on bootstrap samples with Gini splits. Classes are
 /// numbered 0..nClasses-1.
 /// </summary>
 [Serializable]
 public class RandomForest
 {
  /// <summary>
  /// Names the feature the forest was trained on.
  /// </summary>
  public string featureDescription;
  public int nClasses;
  /// <summary>
  /// Each tree is a node array; node 0 is the root.
  /// </summary>
  public Node[][] trees;

  [Serializable]
  public class Node
  {
   public int feature;
   public double threshold;
   // Child node indices: a value at or below threshold goes left. Leaves have left = -1.
   public int left = -1;
   public int right = -1;
   public double[] classFractions;
  }

  public RandomForest()
  {
  }

  /// <summary>
  /// Reads a forest that saveForest wrote.
  /// </summary>
  public RandomForest(string fileName)
  {
   using (FileStream stream = File.OpenRead(fileName))
   {
    RandomForest rf = (RandomForest)new BinaryFormatter().Deserialize(stream);
    featureDescription = rf.featureDescription;
    nClasses = rf.nClasses;
    trees = rf.trees;
   }
  }

  public void saveForest(string fileName)
  {
   using (FileStream stream = File.Create(fileName))
   {
    new BinaryFormatter().Serialize(stream, this);
   }
  }

  /// <summary>
  /// Reads a forest that XmlSerializer wrote, through gzip when the name ends with "gz".
  /// </summary>
  public static RandomForest readXmlForest(string fileName, bool verbose)
  {
   RandomForest rf;
   using (Stream file = File.OpenRead(fileName))
   using (Stream stream = fileName.EndsWith("gz") ? new GZipStream(file, CompressionMode.Decompress) : file)
   {
    rf = (RandomForest)new XmlSerializer(typeof(RandomForest)).Deserialize(stream);
   }
   if (verbose) Console.WriteLine("read forest of " + rf.trees.Length + " trees, feature: " + rf.featureDescription);
   return rf;
  }

  /// <summary>
  /// Grows nTrees trees and returns the out-of-bag accuracy. confMatResamp gets the out-of-bag
  /// confusion matrix and confMatJoint that of the whole forest on all samples, both
  /// [true class, predicted class] in counts.
  /// </summary>
  public double buildForestParallel(List<double[]> samples, List<int> targets, int nTrees, bool fixedSeed,
                                    double randomSampleSize, double randomFeatureSize, double[] randomSampleSizePerClass,
                                    ref double[,] confMatResamp, ref double[,] confMatJoint)
  {
   int n = samples.Count;
   int d = samples[0].Length;
   nClasses = targets.Max() + 1;
   // A fraction at or below 0 means a plain bootstrap of the same size.
   int nFeatures = randomFeatureSize > 0 ? Math.Max(1, (int)Math.Round(randomFeatureSize * d)) : Math.Max(1, (int)Math.Sqrt(d));
   List<int>[] byClass = new List<int>[nClasses];
   for (int c = 0; c < nClasses; c++) byClass[c] = Enumerable.Range(0, n).Where(i => targets[i] == c).ToList();
   int seedBase = fixedSeed ? 0 : Environment.TickCount ^ GetHashCode();

   trees = new Node[nTrees][];
   bool[][] inBag = new bool[nTrees][];
   Parallel.For(0, nTrees, t =>
   {
    Random random = new Random(seedBase + t);
    List<int> bag = new List<int>();
    if (randomSampleSizePerClass == null)
    {
     bag.AddRange(draw(random, Enumerable.Range(0, n).ToList(), randomSampleSize));
    }
    else
    {
     for (int c = 0; c < nClasses; c++) bag.AddRange(draw(random, byClass[c], randomSampleSizePerClass[c]));
    }
    inBag[t] = new bool[n];
    foreach (int i in bag) inBag[t][i] = true;
    trees[t] = growTree(samples, targets, bag, nFeatures, random);
   });

   confMatResamp = new double[nClasses, nClasses];
   confMatJoint = new double[nClasses, nClasses];
   int voted = 0, correct = 0;
   for (int i = 0; i < n; i++)
   {
    double[] oob = new double[nClasses];
    bool any = false;
    for (int t = 0; t < nTrees; t++)
    {
     if (inBag[t][i]) continue;
     any = true;
     double[] fractions = classifyTree(trees[t], samples[i]);
     for (int c = 0; c < nClasses; c++) oob[c] += fractions[c];
    }
    if (any)
    {
     int predicted = argMax(oob);
     confMatResamp[targets[i], predicted]++;
     voted++;
     if (predicted == targets[i]) correct++;
    }
    double[] meanWeight = null;
    confMatJoint[targets[i], classifyParallel(samples[i], ref meanWeight)]++;
   }
   return voted > 0 ? correct / (double)voted : 0;
  }

  /// <summary>
  /// meanWeight gets the mean of the trees' leaf class fractions; returns the class with the
  /// largest.
  /// </summary>
  public int classifyParallel(double[] featureVec, ref double[] meanWeight)
  {
   double[][] perTree = new double[trees.Length][];
   Parallel.For(0, trees.Length, t => perTree[t] = classifyTree(trees[t], featureVec));
   meanWeight = new double[nClasses];
   foreach (double[] fractions in perTree)
   {
    for (int c = 0; c < nClasses; c++) meanWeight[c] += fractions[c] / trees.Length;
   }
   return argMax(meanWeight);
  }

  static int argMax(double[] values)
  {
   int best = 0;
   for (int c = 1; c < values.Length; c++) if (values[c] > values[best]) best = c;
   return best;
  }

  // Draws fraction * pool.Count indices with replacement; a fraction at or below 0 draws pool.Count.
  static IEnumerable<int> draw(Random random, List<int> pool, double fraction)
  {
   int count = fraction > 0 ? Math.Max(1, (int)Math.Round(fraction * pool.Count)) : pool.Count;
   for (int k = 0; k < count && pool.Count > 0; k++) yield return pool[random.Next(pool.Count)];
  }

  static double[] classifyTree(Node[] tree, double[] featureVec)
  {
   Node node = tree[0];
   while (node.left >= 0) node = tree[featureVec[node.feature] <= node.threshold ? node.left : node.right];
   return node.classFractions;
  }

  Node[] growTree(List<double[]> samples, List<int> targets, List<int> bag, int nFeatures, Random random)
  {
   List<Node> tree = new List<Node>();
   Stack<KeyValuePair<Node, List<int>>> open = new Stack<KeyValuePair<Node, List<int>>>();
   tree.Add(new Node());
   open.Push(new KeyValuePair<Node, List<int>>(tree[0], bag));
   while (open.Count > 0)
   {
    Node node = open.Peek().Key;
    List<int> members = open.Pop().Value;
    node.classFractions = new double[nClasses];
    foreach (int i in members) node.classFractions[targets[i]]++;
    for (int c = 0; c < nClasses; c++) node.classFractions[c] /= members.Count;
    if (members.All(i => targets[i] == targets[members[0]])) continue;

    // Features are tried in random order until nFeatures of them could separate the node.
    double bestGini = double.MaxValue;
    int tried = 0;
    int[] order = Enumerable.Range(0, samples[0].Length).OrderBy(f => random.Next()).ToArray();
    for (int k = 0; k < order.Length && tried < nFeatures; k++)
    {
     int f = order[k];
     List<int> sorted = members.OrderBy(i => samples[i][f]).ToList();
     if (samples[sorted[0]][f] == samples[sorted[sorted.Count - 1]][f]) continue;
     tried++;
     double[] leftCounts = new double[nClasses];
     double[] rightCounts = new double[nClasses];
     foreach (int i in sorted) rightCounts[targets[i]]++;
     for (int s = 0; s < sorted.Count - 1; s++)
     {
      leftCounts[targets[sorted[s]]]++;
      rightCounts[targets[sorted[s]]]--;
      double v = samples[sorted[s]][f], vNext = samples[sorted[s + 1]][f];
      if (v == vNext) continue;
      double gini = (s + 1) * impurity(leftCounts, s + 1) + (sorted.Count - s - 1) * impurity(rightCounts, sorted.Count - s - 1);
      if (gini < bestGini)
      {
       bestGini = gini;
       node.feature = f;
       node.threshold = (v + vNext) / 2;
      }
     }
    }
    if (tried == 0) continue;

    List<int> leftMembers = members.Where(i => samples[i][node.feature] <= node.threshold).ToList();
    List<int> rightMembers = members.Where(i => samples[i][node.feature] > node.threshold).ToList();
    node.left = tree.Count;
    tree.Add(new Node());
    node.right = tree.Count;
    tree.Add(new Node());
    open.Push(new KeyValuePair<Node, List<int>>(tree[node.left], leftMembers));
    open.Push(new KeyValuePair<Node, List<int>>(tree[node.right], rightMembers));
   }
   return tree.ToArray();
  }

  static double impurity(double[] counts, int total)
  {
   double sum = 1;
   foreach (double c in counts) sum -= (c / total) * (c / total);
   return sum;
  }
 }
}
