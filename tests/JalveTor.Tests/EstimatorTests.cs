/*
 * xUnit tests of the nodule-type estimator and the random forest under it, run on example VOIs
 * that Voi writes into a fresh temporary directory, with classes 0 to 3 for calcified, solid,
 * part-solid and ground-glass. They train the estimator in four ways: from a directory, from class
 * lists, from the working directory's default folder, and by kNN. They check the features file and
 * the out-of-bag counts, and that a forest read back from binary, XML or gzipped XML scores a VOI
 * exactly like the trained one. They also check that the multi-slice estimate is the mean of three
 * slice estimates and that a fixed seed repeats a forest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Serialization;
using Geometry;
using ImageClasses;
using LungSegUtil;
using Xunit;

namespace JalveTor.Tests
{
    public class EstimatorTests
    {
        /// <summary>
        /// Gives the four random-forest scores at the VOI centre in class order, dropping the
        /// centroid, so two estimators can be compared as arrays.
        /// </summary>
        static double[] Scores(PRHBGnoduleTypeEstimator2D te, ImageRWslices16 im)
        {
            double pCalc, pSolid, pMixed, pGGO;
            DoublePoint3D centroid;
            te.estimate_RF(im, Voi.Centre(im), out pCalc, out pSolid, out pMixed, out pGGO, out centroid);
            return new[] { pCalc, pSolid, pMixed, pGGO };
        }

        /// <summary>
        /// The four lists are the classes 0 to 3 in order, and the seed list has one point for each
        /// file of the first list. Some tests pass null for forestFile or featuresFile, and
        /// training still goes ahead.
        /// </summary>
        static PRHBGnoduleTypeEstimator2D TrainFromLists(List<string>[] files, string forestFile, string featuresFile, out double[,] oob)
        {
            return new PRHBGnoduleTypeEstimator2D(files[0], files[1], files[2], files[3],
                files[0].Select(f => new DoublePoint3D(16.8, 16.8, 3)).ToList(), null, null, null, false,
                60, 0, 0, true, forestFile, null, null, out oob, featuresFile);
        }

        [Fact]
        public void DirectoryConstructorTrainsAForestThatTellsTheClasses()
        {
            string dir = Voi.TempDir();
            Voi.WriteExamples(dir);
            PRHBGnoduleTypeEstimator2D te = new PRHBGnoduleTypeEstimator2D(dir);
            // The directory constructor reports mode 1; the kNN factory below reports 0 and an
            // untrained estimator -1.
            Assert.Equal(1, te.classiferMode);
            for (int c = 0; c < 4; c++)
            {
                ImageRWslices16 im = Voi.Make(c, 5, 100 + c);
                double pCalc, pSolid, pMixed, pGGO;
                Assert.Equal(c, te.estimate(im, Voi.Centre(im), out pCalc, out pSolid, out pMixed, out pGGO));
                // The four scores sum to 1 to six decimal places.
                Assert.Equal(1, pCalc + pSolid + pMixed + pGGO, 6);
            }
        }

        [Fact]
        public void ListConstructorWritesForestAndFeaturesAndReadsTheForestBack()
        {
            string dir = Voi.TempDir();
            List<string>[] files = Voi.WriteExamples(dir);
            // The missing file is named in errorLine, yet the status still counts 12 examples, so
            // the file is skipped rather than counted.
            files[1].Add(Path.Combine(dir, "missing.ics"));
            string forestFile = Path.Combine(dir, "forest.bin");
            string featuresFile = Path.Combine(dir, "features.txt");
            double[,] oob;
            PRHBGnoduleTypeEstimator2D te = TrainFromLists(files, forestFile, featuresFile, out oob);

            Assert.Contains("missing.ics", te.errorLine);
            Assert.Equal("initialized from 12 classExamples", te.statusLine);
            Assert.Equal(new[] { 4, 4 }, new[] { oob.GetLength(0), oob.GetLength(1) });
            // The forest's out-of-bag tally counts only samples that some tree left out of its
            // bag, so a sum of 12 means every example was out of bag at least once.
            Assert.Equal(12, oob.Cast<double>().Sum());
            string[] lines = File.ReadAllLines(featuresFile);
            Assert.Equal(12, lines.Length);
            Assert.Equal(211, lines[11].Split('\t').Count(s => s.Trim().Length > 0));
            // The first field is the class label, so the last line, being class 3, shows the
            // ground-glass examples are written last.
            Assert.Equal("3", lines[11].Split('\t')[0].Trim());

            // With null lists and only a forest file name, the estimator reads the forest instead
            // of training, reports 0 examples and scores exactly like the trainer.
            PRHBGnoduleTypeEstimator2D read = new PRHBGnoduleTypeEstimator2D(null, null, null, null, null, null, null, null, false,
                0, 0, 0, false, null, forestFile, null, out oob, null);
            Assert.Equal("initialized from 0 classExamples", read.statusLine);
            ImageRWslices16 im = Voi.Make(3, 5, 7);
            Assert.Equal(Scores(te, im), Scores(read, im));

            PRHBGnoduleTypeEstimator2D none = new PRHBGnoduleTypeEstimator2D(null, null, null, null, null, null, null, null, false,
                0, 0, 0, false, null, Path.Combine(dir, "none.bin"), null, out oob, null);
            double pCalc, pSolid, pMixed, pGGO;
            DoublePoint3D centroid;
            // When the forest file does not exist, the estimator stays unusable and estimate
            // returns -1.
            Assert.Equal(-1, none.estimate(im, Voi.Centre(im), 3, out pCalc, out pSolid, out pMixed, out pGGO, out centroid));
        }

        [Fact]
        public void DefaultConstructorTrainsOnlyFromTheExamplesFolderInTheWorkingDirectory()
        {
            string cwd = Directory.GetCurrentDirectory();
            string dir = Voi.TempDir();
            try
            {
                // The default constructor depends on the working directory, which is process-wide,
                // so it is changed here and restored in the finally block.
                Directory.SetCurrentDirectory(dir);
                PRHBGnoduleTypeEstimator2D untrained = new PRHBGnoduleTypeEstimator2D();
                Assert.Equal(-1, untrained.classiferMode);
                ImageRWslices16 im = Voi.Make(1, 5, 1);
                double pCalc, pSolid, pMixed, pGGO;
                DoublePoint3D centroid;
                Assert.Equal(-1, untrained.estimate(im, Voi.Centre(im), 3, out pCalc, out pSolid, out pMixed, out pGGO, out centroid));
                Assert.Equal(-1, untrained.estimate(im, Voi.Centre(im), out pCalc, out pSolid, out pMixed, out pGGO));

                // Only a folder named NoduleTypeExamples2D under the working directory makes the
                // default constructor train.
                Voi.WriteExamples(Path.Combine(dir, "NoduleTypeExamples2D"));
                PRHBGnoduleTypeEstimator2D trained = new PRHBGnoduleTypeEstimator2D();
                Assert.Equal(1, trained.classiferMode);
                Assert.Equal(1, trained.estimate(im, Voi.Centre(im), 3, out pCalc, out pSolid, out pMixed, out pGGO, out centroid));
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
            }
        }

        [Fact]
        public void SavedForestsReadBackFromBinaryXmlAndGzip()
        {
            string dir = Voi.TempDir();
            string forestFile = Path.Combine(dir, "forest.bin");
            double[,] oob;
            PRHBGnoduleTypeEstimator2D te = TrainFromLists(Voi.WriteExamples(dir), forestFile, null, out oob);
            string xmlFile = Path.Combine(dir, "forest.xml");
            // Both XML files are written with XmlSerializer directly; the one ending in "gz" is
            // read through gzip because of its name.
            using (Stream s = File.Create(xmlFile)) new XmlSerializer(typeof(RandomForest)).Serialize(s, te.randomForest);
            using (Stream s = new GZipStream(File.Create(xmlFile + ".gz"), CompressionMode.Compress))
                new XmlSerializer(typeof(RandomForest)).Serialize(s, te.randomForest);

            ImageRWslices16 im = Voi.Make(2, 5, 3);
            double[] expected = Scores(te, im);
            Assert.Equal(expected, Scores(PRHBGnoduleTypeEstimator2D.readSavedForest(forestFile), im));
            Assert.Equal(expected, Scores(PRHBGnoduleTypeEstimator2D.readSavedForestXml(xmlFile + ".gz"), im));
            // The multi-slice reader accepts all three formats and tells them apart without being
            // told which one it has.
            foreach (string name in new[] { forestFile, xmlFile, xmlFile + ".gz" })
                Assert.Equal(expected, Scores(NoduleTypeEstimator2DmultiSlice.readSavedForest(name).noduleTypeEstimator2D, im));
            // A missing file yields null rather than an exception, for each of the three readers.
            Assert.Null(PRHBGnoduleTypeEstimator2D.readSavedForest(Path.Combine(dir, "none.bin")));
            Assert.Null(PRHBGnoduleTypeEstimator2D.readSavedForestXml(Path.Combine(dir, "none.xml")));
            Assert.Null(NoduleTypeEstimator2DmultiSlice.readSavedForest(Path.Combine(dir, "none.xml")));
        }

        [Fact]
        public void MultiThresholdForestsGetTheMultiThresholdFeature()
        {
            string dir = Voi.TempDir();
            double[,] oob;
            PRHBGnoduleTypeEstimator2D te = TrainFromLists(Voi.WriteExamples(dir), null, null, out oob);
            ImageRWslices16 im = Voi.Make(0, 5, 3);
            double[] laplace = Scores(te, im);
            // Only the description string changes, not the trees, so different scores show that
            // the estimator picks its feature from featureDescription.
            te.randomForest.featureDescription = "RayHistMultiThresh_Laplace2D";
            Assert.NotEqual(laplace, Scores(te, im));
        }

        [Fact]
        public void MultiSliceEstimateAveragesTheSeedSliceAndItsNeighbours()
        {
            string dir = Voi.TempDir();
            double[,] oob;
            PRHBGnoduleTypeEstimator2D te = TrainFromLists(Voi.WriteExamples(dir), null, null, out oob);
            NoduleTypeEstimator2DmultiSlice ms = new NoduleTypeEstimator2DmultiSlice { noduleTypeEstimator2D = te };
            ImageRWslices16 im = Voi.Make(2, 5, 4);
            DoublePoint3D p = Voi.Centre(im);
            double[] mean = new double[4];
            // Estimates at the seed moved by -1, 0 and +1 in z are averaged here by hand for
            // comparison.
            foreach (double dz in new[] { -1.0, 0, 1.0 })
            {
                double[] s = new double[4];
                DoublePoint3D centroid;
                te.estimate_RF(im, new DoublePoint3D(p.x, p.y, p.z + dz), out s[0], out s[1], out s[2], out s[3], out centroid);
                for (int c = 0; c < 4; c++) mean[c] += s[c] / 3;
            }
            double aCalc, aSolid, aMixed, aGGO;
            int est = ms.estimate(im, p, out aCalc, out aSolid, out aMixed, out aGGO);
            // Compared within 1e-9, since the sums may round differently from the estimator's own
            // averaging.
            Assert.Equal(mean, new[] { aCalc, aSolid, aMixed, aGGO }, new ToleranceComparer());
            Assert.Equal(Array.IndexOf(mean, mean.Max()), est);
            Assert.Equal(2, est);
        }

        [Fact]
        public void FixedSeedRepeatsTheForestAndClassFractionsSetTheSample()
        {
            // Sixteen samples with features i, i % 3 and a constant 7; targets i / 4 give four
            // classes of four, and only the first feature separates them.
            List<double[]> samples = Enumerable.Range(0, 16).Select(i => new double[] { i, i % 3, 7 }).ToList();
            List<int> targets = Enumerable.Range(0, 16).Select(i => i / 4).ToList();
            double[,] resamp = null, joint = null;
            RandomForest a = new RandomForest(), b = new RandomForest();
            // With fixedSeed, seedBase is 0 and tree t gets Random(t), so both forests draw the
            // same bags and feature orders despite the parallel loop.
            double accA = a.buildForestParallel(samples, targets, 20, true, 0, 0, null, ref resamp, ref joint);
            double accB = b.buildForestParallel(samples, targets, 20, true, 0, 0, null, ref resamp, ref joint);
            Assert.Equal(accA, accB);
            double[] wA = null, wB = null;
            Assert.Equal(a.classifyParallel(new double[] { 5.5, 1, 7 }, ref wA), b.classifyParallel(new double[] { 5.5, 1, 7 }, ref wB));
            Assert.Equal(wA, wB);
            Assert.Equal(16, joint.Cast<double>().Sum());
            // The joint matrix counts the whole forest on all 16 samples, and all of them land on
            // the diagonal.
            Assert.Equal(16, Enumerable.Range(0, 4).Sum(c => joint[c, c]));

            // 1, 0.5, 0.25 and 1 of four samples a class give roots of 4, 2, 1 and 4 samples out of 11.
            RandomForest perClass = new RandomForest();
            // The seed is not fixed here, which is harmless: the root fractions depend only on how
            // many samples each class draws, and round(4 * 0.5) = 2 and round(4 * 0.25) = 1 fix
            // those counts.
            perClass.buildForestParallel(samples, targets, 10, false, 0, 0, new[] { 1, 0.5, 0.25, 1 }, ref resamp, ref joint);
            foreach (RandomForest.Node[] tree in perClass.trees)
                Assert.Equal(new[] { 4 / 11.0, 2 / 11.0, 1 / 11.0, 4 / 11.0 }, tree[0].classFractions, new ToleranceComparer());
        }

        [Fact]
        public void KnnFromClassListsTellsSolidFromGgoAndWritesDebugImages()
        {
            string dir = Voi.TempDir();
            List<string>[] files = Voi.WriteExamples(dir);
            // The trailing true makes training write a radial histogram and a central-slice image
            // beside each example, as checked at the end.
            PRHBGnoduleTypeEstimator2D te = PRHBGnoduleTypeEstimator2D.PRHBGnoduleTypeEstimator2D_KNN(files[0], files[1], files[2], files[3],
                null, null, null, null, true);
            Assert.Equal(0, te.classiferMode);
            foreach (int c in new[] { 1, 3 })
            {
                ImageRWslices16 im = Voi.Make(c, 5, 50 + c);
                double pCalc, pSolid, pMixed, pGGO, meanClass;
                DoublePoint3D centroid;
                Assert.Equal(c, te.estimate(im, Voi.Centre(im), 3, out pCalc, out pSolid, out pMixed, out pGGO, out centroid));
                Assert.Equal(c, te.estimateByMajority(im, Voi.Centre(im), 3, out meanClass, out centroid));
            }
            foreach (string f in files.SelectMany(l => l))
            {
                // Drops the four-character ".ics" extension to build the debug file names.
                string baseName = f.Substring(0, f.Length - 4);
                Assert.True(File.Exists(baseName + "_RadialHist.ics") && File.Exists(baseName + "_centralSlice.ids"));
            }
        }
    }

    class ToleranceComparer : IEqualityComparer<double>
    {
        /// <summary>
        /// GetHashCode returns 0 for every value, so the hash never separates two doubles that
        /// Equals would call equal within tolerance.
        /// </summary>
        public bool Equals(double a, double b) { return Math.Abs(a - b) < 1e-9; }
        public int GetHashCode(double d) { return 0; }
    }
}
