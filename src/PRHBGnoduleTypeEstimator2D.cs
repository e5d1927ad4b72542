/*
 * Classifies a lesion around a seed point into one of four class indices: 0 calcified, 1 solid, 2
 * mixed and 3 ground-glass. The features come from intensity patterns in the seed's slice, mostly
 * gathered along 90 rays cast outward from the seed. Most feature builders lower a threshold level
 * by level, extend each ray while its samples stay at or above that threshold, and bin the samples
 * into a 2D histogram of threshold row against value column. Training turns each example image
 * into a PRHBGnoduleExample and either fits a random forest on a flattened feature vector
 * (classiferMode 1) or keeps cumulative radial histograms for a distance-weighted
 * nearest-neighbour vote (classiferMode 0). The estimate methods build the same features for a
 * test image and dispatch on classiferMode, which stays -1 until training or a saved forest
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Linq.Expressions;
using System.IO;

using ImageClasses;
using LungSegUtil;
using Geometry;
using Interfaces;

namespace JalveTor
{
    // -------------------------------------------------------------------------------------
    /// <summary>
    /// calculates different radial histograms and compares a test image histogram with a series of class example histograms in order to determine the lesion type
    /// </summary>

    public class PRHBGnoduleTypeEstimator2D
    {
        /// <summary>
        /// Filled by the training methods, one entry per example image that was read. The forest
        /// path turns these entries into samples and targets. The nearest-neighbour estimators sort
        /// this list by histDiff, which they overwrite on these shared objects at every call.
        /// </summary>
        private List<PRHBGnoduleExample> classExamples = new List<PRHBGnoduleExample>();
        /// <summary>
        /// Holds only the most recent message. Each missing file overwrites the previous text, so a
        /// caller sees one file name even when several were absent.
        /// </summary>
        public string errorLine;
        public string statusLine;
        /// <summary>
        /// Chooses the estimator used by estimate: -1 means nothing is trained, 0 means
        /// nearest-neighbour on radial histograms and 1 means random forest. The training methods
        /// and the saved-forest readers set it.
        /// </summary>
        public int classiferMode = -1;
        /// <summary>
        /// Maximum ray length in millimetres for every feature builder called from this class. A
        /// ray that reaches beyond it, or hits the image border, counts as out of range for its
        /// threshold level.
        /// </summary>
        public double histMaxRadMM = 20;

        /// <summary>
        /// Set by training or by the saved-forest readers. estimate_RF reads its featureDescription
        /// to choose which feature vector to build, so a forest must be paired with the feature
        /// layout it was trained on.
        /// </summary>
        public RandomForest randomForest;


        //-------------------------------------------------------------------------------------

        public static PRHBGnoduleTypeEstimator2D readSavedForest(string fileName)
        {
            // A missing file gives null rather than an untrained estimator. The returned estimator
            // has no class examples, so only the forest path of estimate can answer.
            if (!File.Exists(fileName)) return null;

            return new PRHBGnoduleTypeEstimator2D {classiferMode = 1,
                randomForest = new RandomForest(fileName) };
        }
        public static PRHBGnoduleTypeEstimator2D readSavedForestXml(string fileName)
        {
            // Same as readSavedForest but loads the XML form of the forest, passing false as
            // readXmlForest's second argument; a missing file again gives null.
            if (!File.Exists(fileName)) return null;

            return new PRHBGnoduleTypeEstimator2D
            {
                classiferMode = 1,
                randomForest = RandomForest.readXmlForest(fileName, false)
            };
        }
        //-------------------------------------------------------------------------------------
        public static PRHBGnoduleTypeEstimator2D testEstimator()
        {
            // Unless the current user name contains a fixed string, nothing is trained and null is
            // returned.
            if (Environment.UserName.IndexOf("devuser01") < 0) return null;

            List<string> fileNamesCalc = new List<string>();
            List<string> fileNamesSolid = new List<string>();
            List<string> fileNamesMixed = new List<string>();
            List<string> fileNamesGGO = new List<string>();

            // Each class folder is searched recursively for files named exactly voiIm.ics. The
            // list a file lands in decides its class index in the main constructor: calc 0, solid
            // 1, mixed 2, GGO 3.
            FileInfo[] fiVois = new DirectoryInfo(@" C:\tmp\NoduleTypeExamples\calc").GetFiles("voiIm.ics", SearchOption.AllDirectories);
            foreach (FileInfo fi in fiVois)
            {
                fileNamesCalc.Add(fi.FullName);
            }

            fiVois = new DirectoryInfo(@" C:\tmp\NoduleTypeExamples\solid").GetFiles("voiIm.ics", SearchOption.AllDirectories);
            foreach (FileInfo fi in fiVois)
            {
                fileNamesSolid.Add(fi.FullName);
            }

            fiVois = new DirectoryInfo(@" C:\tmp\NoduleTypeExamples\mixed").GetFiles("voiIm.ics", SearchOption.AllDirectories);
            foreach (FileInfo fi in fiVois)
            {
                fileNamesMixed.Add(fi.FullName);
            }

            fiVois = new DirectoryInfo(@" C:\tmp\NoduleTypeExamples\GGO").GetFiles("voiIm.ics", SearchOption.AllDirectories);
            foreach (FileInfo fi in fiVois)
            {
                fileNamesGGO.Add(fi.FullName);
            }

            bool saveDebugInfo = false;

            // These forest settings are passed unchanged through the main constructor to
            // buildForestParallel. The null read file name forces training instead of loading, and
            // the trained forest and the feature table are then written to the two named files.
            int RFnTrees = 333;
            double RFrandomSampleSize = 0.44;
            double RFrandomFeatureSize = 0.55;
            bool RFfixedSeed = false;

            string RFwriteFileName = "C:/tmp/rfTest.bin";
            string RFreadFileName = null;

            double[] RFrandomSampleSizePerClass = null;
            double[,] outofBagConfusionMatrix;

            PRHBGnoduleTypeEstimator2D te = new PRHBGnoduleTypeEstimator2D(fileNamesCalc, fileNamesSolid, fileNamesMixed, fileNamesGGO, null, null, null, null, saveDebugInfo,
                                                                           RFnTrees, RFrandomSampleSize, RFrandomFeatureSize, RFfixedSeed,
                                                                           RFwriteFileName, RFreadFileName,
                                                                           RFrandomSampleSizePerClass, 
                                                                           out outofBagConfusionMatrix, "C:/tmp/rfFeaturesOut.csv");

            return te;
        }
        //-------------------------------------------------------------------------------------
        public PRHBGnoduleTypeEstimator2D() // default constructor
        {
            // Under a matching user name, the middle slice of every 3D example volume below the
            // fixed 3D example root is first written out as a separate 2D image.
            if (Environment.UserName.IndexOf("devuser01") >= 0)
            {
                extractCenterSliceFromAll3dVois(@"C:/tmp/NoduleTypeExamples");
            }
            // Class labels come from the folder names inside this relative path, which resolves
            // against the process working directory.
            List<PRHBGnoduleExample> trainCases = getTrainCasesFromDirectory(@"./NoduleTypeExamples2D");

            // A missing directory leaves classiferMode at -1, so estimate returns -1 for every
            // input until another trainer or reader is used.
            if (trainCases == null) return;

            double[] RFrandomSampleSizePerClass = null;
            double[,] outofBagConfusionMatrix;
            // All forest settings are zero or null here. initClassifierRF therefore uses 30 trees
            // per example, and nothing is written to disk.
            initClassifierRF(trainCases, false, 0, 0, 0, false, null, null, RFrandomSampleSizePerClass, 
                                out outofBagConfusionMatrix, null);
        }
        //-------------------------------------------------------------------------------------
        public PRHBGnoduleTypeEstimator2D(string noduleTypeExamplesDirectoryName)
        {
            // Unlike the default constructor there is no early return. A missing directory yields
            // null here, and initClassifierRF then returns before changing classiferMode, leaving
            // it at -1.
            List<PRHBGnoduleExample> trainCases = getTrainCasesFromDirectory(noduleTypeExamplesDirectoryName);

            double[] RFrandomSampleSizePerClass = null;
            double[,] outofBagConfusionMatrix;
            initClassifierRF(trainCases, false, 0, 0, 0, false, null, null, 
                                RFrandomSampleSizePerClass, out outofBagConfusionMatrix, null);
        }
        //-------------------------------------------------------------------------------------
        public PRHBGnoduleTypeEstimator2D(List<string> fileNamesCalc, List<string> fileNamesSolid, List<string> fileNamesMixed, List<string> fileNamesGGO,
                                        List<DoublePoint3D> pointsMMcalc, List<DoublePoint3D> pointsMMsolid, List<DoublePoint3D> pointsMMmixed, List<DoublePoint3D> pointsMMggo,
                                        bool saveDebugInfo,
                                        int RFnTrees, double RFrandomSampleSize, double RFrandomFeatureSize, bool RFfixedSeed,
                                        string RFwriteFileName, string RFreadFileName,
                                        double[] RFrandomSampleSizePerClass,
                                        out double[,] outofBagConfusionMatrix,
                                        string writeFeaturesFileName)
        {
            // Assigned first because an out parameter must be set on every path. initClassifierRF
            // sets it again, to the confusion matrix of the best forest or to null.
            outofBagConfusionMatrix = null;

            // Null class lists are treated as empty, so a caller can train on any subset of the
            // four types.
            if (fileNamesCalc == null) fileNamesCalc = new List<string>();
            if (fileNamesSolid == null) fileNamesSolid = new List<string>();
            if (fileNamesMixed == null) fileNamesMixed = new List<string>();
            if (fileNamesGGO == null) fileNamesGGO = new List<string>();

            List<PRHBGnoduleExample> trainCases = new List<PRHBGnoduleExample>();
            // The four loops below differ only in their list and class index. Each seed list is
            // matched to its file list by position. A shorter or null seed list leaves c.seedMM
            // unset by this loop for the remaining files.
            for (int i = 0; i < fileNamesCalc.Count; i++)
            {
                PRHBGnoduleExample c = new PRHBGnoduleExample();
                c.fileName = fileNamesCalc[i];
                if ((pointsMMcalc != null) && (i < pointsMMcalc.Count))
                {
                    c.seedMM = pointsMMcalc[i];
                }
                // Only typeIdx is set, and that is what the forest uses as its target. The
                // per-type flags read by the nearest-neighbour vote are not touched here.
                c.typeIdx = 0;

                // Missing files are skipped rather than thrown on, so the class counts may be
                // smaller than the lists passed in.
                if (!File.Exists(c.fileName))
                {
                    this.errorLine = "filename not found: " + c.fileName;
                    continue;
                }
                trainCases.Add(c);
            }

            for (int i = 0; i < fileNamesSolid.Count; i++)
            {
                PRHBGnoduleExample c = new PRHBGnoduleExample();
                c.fileName = fileNamesSolid[i];
                if ((pointsMMsolid != null) && (i < pointsMMsolid.Count))
                {
                    c.seedMM = pointsMMsolid[i];
                }
                c.typeIdx = 1;

                if (!File.Exists(c.fileName))
                {
                    this.errorLine = "filename not found: " + c.fileName;
                    continue;
                }
                trainCases.Add(c);
            }
            for (int i = 0; i < fileNamesMixed.Count; i++)
            {
                PRHBGnoduleExample c = new PRHBGnoduleExample();
                c.fileName = fileNamesMixed[i];
                if ((pointsMMmixed != null) && (i < pointsMMmixed.Count))
                {
                    c.seedMM = pointsMMmixed[i];
                }
                c.typeIdx = 2;

                if (!File.Exists(c.fileName))
                {
                    this.errorLine = "filename not found: " + c.fileName;
                    continue;
                }
                trainCases.Add(c);
            }
            for (int i = 0; i < fileNamesGGO.Count; i++)
            {
                PRHBGnoduleExample c = new PRHBGnoduleExample();
                c.fileName = fileNamesGGO[i];
                if ((pointsMMggo != null) && (i < pointsMMggo.Count))
                {
                    c.seedMM = pointsMMggo[i];
                }
                c.typeIdx = 3;

                if (!File.Exists(c.fileName))
                {
                    this.errorLine = "filename not found: " + c.fileName;
                    continue;
                }
                trainCases.Add(c);
            }

            // Training happens here, inside the constructor. With a non-empty RFreadFileName the
            // example lists are ignored and the forest is loaded from that file instead.
            this.initClassifierRF(trainCases, saveDebugInfo, RFnTrees, RFrandomSampleSize, RFrandomFeatureSize, RFfixedSeed,
                                        RFwriteFileName, RFreadFileName, RFrandomSampleSizePerClass,
                                        out outofBagConfusionMatrix, writeFeaturesFileName);

            // When the forest was loaded from a file, classExamples stays empty and this reports 0
            // examples.
            this.statusLine = "initialized from " + this.classExamples.Count.ToString() + " classExamples";
        }
        //-------------------------------------------------------------------------------------
        public static PRHBGnoduleTypeEstimator2D PRHBGnoduleTypeEstimator2D_KNN(List<string> fileNamesCalc, List<string> fileNamesSolid, List<string> fileNamesMixed, List<string> fileNamesGGO,
                                        List<DoublePoint3D> pointsMMcalc, List<DoublePoint3D> pointsMMsolid, List<DoublePoint3D> pointsMMmixed, List<DoublePoint3D> pointsMMggo,
                                        bool saveDebugInfo)
        {
            // The default constructor runs first. If its default directory exists, a forest is
            // trained and those examples stay in classExamples next to the ones appended below by
            // initClassiferKnn, which then switches classiferMode to 0.
            PRHBGnoduleTypeEstimator2D pte = new PRHBGnoduleTypeEstimator2D();

            if (fileNamesCalc == null) fileNamesCalc = new List<string>();
            if (fileNamesSolid == null) fileNamesSolid = new List<string>();
            if (fileNamesMixed == null) fileNamesMixed = new List<string>();
            if (fileNamesGGO == null) fileNamesGGO = new List<string>();

            List<PRHBGnoduleExample> trainCases = new List<PRHBGnoduleExample>();
            for (int i = 0; i < fileNamesCalc.Count; i++)
            {
                PRHBGnoduleExample c = new PRHBGnoduleExample();
                c.fileName = fileNamesCalc[i];
                if ((pointsMMcalc != null) && (i < pointsMMcalc.Count))
                {
                    c.seedMM = pointsMMcalc[i];
                }
                c.typeIdx = 0;
                c.typeCalcified = 1;

                if (!File.Exists(c.fileName))
                {
                    pte.errorLine = "filename not found: " + c.fileName;
                    continue;
                }
                trainCases.Add(c);
            }
            for (int i = 0; i < fileNamesSolid.Count; i++)
            {
                PRHBGnoduleExample c = new PRHBGnoduleExample();
                c.fileName = fileNamesSolid[i];
                if ((pointsMMsolid != null) && (i < pointsMMsolid.Count))
                {
                    c.seedMM = pointsMMsolid[i];
                }
                c.typeIdx = 1;
                c.typeSolid = 1;

                if (!File.Exists(c.fileName))
                {
                    pte.errorLine = "filename not found: " + c.fileName;
                    continue;
                }
                trainCases.Add(c);
            }
            for (int i = 0; i < fileNamesMixed.Count; i++)
            {
                PRHBGnoduleExample c = new PRHBGnoduleExample();
                c.fileName = fileNamesMixed[i];
                if ((pointsMMmixed != null) && (i < pointsMMmixed.Count))
                {
                    c.seedMM = pointsMMmixed[i];
                }
                c.typeIdx = 2;
                c.typeMixed = 1;

                if (!File.Exists(c.fileName))
                {
                    pte.errorLine = "filename not found: " + c.fileName;
                    continue;
                }
                trainCases.Add(c);
            }
            for (int i = 0; i < fileNamesGGO.Count; i++)
            {
                PRHBGnoduleExample c = new PRHBGnoduleExample();
                c.fileName = fileNamesGGO[i];
                if ((pointsMMggo != null) && (i < pointsMMggo.Count))
                {
                    c.seedMM = pointsMMggo[i];
                }
                c.typeIdx = 3;
                c.typeGGO = 1;

                if (!File.Exists(c.fileName))
                {
                    pte.errorLine = "filename not found: " + c.fileName;
                    continue;
                }
                trainCases.Add(c);
            }

            // K-NN examples are compared through their typeX flags, set above from the list each
            // file came in.
            pte.initClassiferKnn(trainCases, saveDebugInfo);

            pte.statusLine = "initialized from " + pte.classExamples.Count.ToString() + " classExamples";

            return pte;
        }
        //-------------------------------------------------------------------------------------
        private List<PRHBGnoduleExample> getTrainCasesFromDirectory(string path)
        {
            List<PRHBGnoduleExample> trainCases = new List<PRHBGnoduleExample>();

            // Returns null, not an empty list, to signal a missing directory; the default
            // constructor checks for that null.
            if (!new DirectoryInfo(path).Exists) return null;

            // Every .ics file below path becomes an example. Files whose folders match none of the
            // class names still enter the list, with typeIdx 0 and no per-type flag set.
            FileInfo[] fiVois = new DirectoryInfo(path).GetFiles("*.ics", SearchOption.AllDirectories);
            foreach (FileInfo fi in fiVois)
            {
                PRHBGnoduleExample c = new PRHBGnoduleExample();
                c.fileName = fi.FullName;
                // A negative x marks the seed as unknown, which makes the training methods start
                // the rays at the volume centre.
                c.seedMM = new DoublePoint3D(-1, -1, -1);
                c.typeIdx = 0;

                if (!File.Exists(c.fileName))
                {
                    this.errorLine = "filename not found: " + c.fileName;
                    continue;
                }

                // The class comes from the first of calc, solid, mixed and ggo found anywhere in
                // the lowercased full directory path, parent folders included. For example, a file
                // in a folder named Mixed/p1 gets typeIdx 2 and typeMixed 1.
                if (fi.DirectoryName.ToLower().IndexOf("calc") >= 0)
                {
                    c.typeCalcified = 1;
                    c.typeIdx = 0;
                }
                else if (fi.DirectoryName.ToLower().IndexOf("solid") >= 0)
                {
                    c.typeSolid = 1;
                    c.typeIdx = 1;
                }
                else if (fi.DirectoryName.ToLower().IndexOf("mixed") >= 0)
                {
                    c.typeMixed = 1;
                    c.typeIdx = 2;
                }
                else if (fi.DirectoryName.ToLower().IndexOf("ggo") >= 0)
                {
                    c.typeGGO = 1;
                    c.typeIdx = 3;
                }

                trainCases.Add(c);
            }

            return trainCases;
        }


        //-------------------------------------------------------------------------------------
        private void initClassifierRF(List<PRHBGnoduleExample> trainCases, bool saveDebugInfo,
                                      int nTrees, double RFrandomSampleSize, double RFrandomFeatureSize, bool RFfixedSeed,
                                      string RFwriteFileName, string RFreadFileName,
                                      double[] RFrandomSampleSizePerClass,
                                      out double[,] outofBagConfusionMatrix,
                                      string writeFeaturesFileName)
        {
            // Set before any return so the caller always receives a value. It stays null when the
            // forest is loaded from a file.
            outofBagConfusionMatrix = null;

            // A null list returns before classiferMode is touched.
            if (trainCases == null) return;

            this.classiferMode = 1;

            // A given read file name takes precedence over training: the examples are neither read
            // nor added to classExamples.
            if ((RFreadFileName != null) && RFreadFileName.Length > 0)
            {
                // A named but missing forest file leaves the estimator untrained.
                if (!File.Exists(RFreadFileName))
                {
                    this.classiferMode = -1;
                    return;
                }

                randomForest = new RandomForest(RFreadFileName);
                return;
            }
            foreach (PRHBGnoduleExample c in trainCases)
            {
                // Each example image is loaded whole for feature extraction and is not kept
                // afterwards.
                ImageRWslices16 im = new ImageRWslices16(c.fileName);

                DoublePoint3D seedMM = c.seedMM;
                // Unknown seeds fall back to the volume centre in millimetres, using integer
                // halves of the voxel counts. For example, 64 x 64 x 1 voxels of 0.7 mm give
                // (22.4, 22.4, 0), which the next line turns back into voxel (32, 32, 0).
                if (seedMM.x < 0)
                {
                    seedMM = new DoublePoint3D((im.NrOfVoxelsX / 2) * im.VoxelSizeX,
                                               (im.NrOfVoxelsY / 2) * im.VoxelSizeY,
                                               (im.NrOfVoxelsZ / 2) * im.VoxelSizeZ);
                }

                // Millimetres are converted back to voxel indices by dividing by the voxel sizes.
                // Every feature builder walks its rays in voxel coordinates from this point.
                IntPoint3D seed = new IntPoint3D(seedMM.x / im.VoxelSizeX, seedMM.y / im.VoxelSizeY, seedMM.z / im.VoxelSizeZ);
                // Fills the example's radial histogram and histogram weights. The weighted
                // centroid it also returns becomes the candidate seed newSeed.
                c.radialHistIm2D = makeRayHistIm2D(im, seed, this.histMaxRadMM, out c.histWeights, out var cen);
                IntPoint3D newSeed = new IntPoint3D(cen);

                for (int i = 0, nr = 0; (newSeed.Distance(seed) > 1) && (i < nr); i++)
                {
                    seed = newSeed;
                    c.histSeed = seed;
                    c.radialHistIm2D = makeRayHistIm2D(im, seed, this.histMaxRadMM, out c.histWeights, out cen);
                    newSeed = new IntPoint3D(cen);
                }

                // The forest's feature vector is the flattened Laplacian layer of
                // makeRayHistVectorLap, taken at seed. estimate_RF builds this same layout unless
                // the forest's description names the multi-threshold features.
                c.featureVec = makeRayHistVectorLap(im, seed, this.histMaxRadMM);

                // A feature vector averaging exactly 0, such as an all-zero one, is relabelled as
                // class 2, whatever folder or list it came from.
                if (c.featureVec.Average() == 0)
                {
                    c.typeIdx = 2;
                }

                this.classExamples.Add(c);
            }
            // The table is written before the forests are built, so it shows the typeIdx values
            // after any relabelling above.
            if (writeFeaturesFileName != null) saveFeaturesToFile(classExamples, writeFeaturesFileName);

            // samples and targets are parallel lists: entry i holds the features and the class
            // index of classExamples[i].
            List<double[]> samples = new List<double[]>();
            for (int i = 0; i < this.classExamples.Count; i++)
            {
                samples.Add(this.classExamples[i].featureVec);
            }

            List<int> targets = new List<int>();
            for (int i = 0; i < this.classExamples.Count; i++)
            {
                targets.Add(this.classExamples[i].typeIdx);
            }
            // Non-positive tree counts are replaced by 30 per example; for example, 40 examples
            // give 1200 trees.
            if (nTrees <= 0)
            {
                nTrees = 30 * this.classExamples.Count;
            }
            double oobAccuracyBest = 0;
            this.randomForest = null;
            double[,] confMatResamp = null;
            double[,] confMatJoint = null;
            // Forty forests are built, and the one with the highest out-of-bag accuracy is kept
            // along with its confusion matrix. The strict comparison keeps the earliest forest on
            // ties. If no build reports an accuracy above 0, randomForest stays null.
            for (int i = 0; i < 40; i++)
            {
                RandomForest rfTmp = new RandomForest();
                double oobAccuracy = rfTmp.buildForestParallel(samples, targets, nTrees, RFfixedSeed, RFrandomSampleSize, RFrandomFeatureSize, 
                                                                RFrandomSampleSizePerClass,
                                                                ref confMatResamp, ref confMatJoint);
                if (oobAccuracy > oobAccuracyBest)
                {
                    oobAccuracyBest = oobAccuracy;
                    outofBagConfusionMatrix = confMatResamp;
                    this.randomForest = rfTmp;
                }
            }
            Console.WriteLine(" --> oobAccuracyBest: " + oobAccuracyBest);

            // Saves the kept forest so that readSavedForest can later restore it without
            // retraining.
            if (RFwriteFileName != null) this.randomForest.saveForest(RFwriteFileName);

        }
        //-------------------------------------------------------------------------------------
        private void saveFeaturesToFile(List<PRHBGnoduleExample> classExamples, string outFilename)
        {
            // The old file is deleted first because FileInfo.OpenWrite does not truncate an
            // existing file. Without this, a shorter new table would leave old bytes at its end.
            FileInfo fi = new FileInfo(outFilename);
            if (fi.Exists) fi.Delete();
            StreamWriter writer = new StreamWriter(new FileInfo(outFilename).OpenWrite());
            foreach (PRHBGnoduleExample c in classExamples)
            {
                // One line per example: the class index, then each feature value, all separated by
                // a space, a tab and a space.
                writer.Write("{0} \t ", c.typeIdx);
                for (int i = 0; i < c.featureVec.Length; i++)
                {
                    writer.Write("{0} \t ", c.featureVec[i]);
                }
                writer.WriteLine();
            }
            writer.Close();
        }
        //-------------------------------------------------------------------------------------
        private void initClassiferKnn(List<PRHBGnoduleExample> trainCases, bool saveDebugInfo)
        {
            // Switches the estimator to nearest-neighbour mode. Examples are appended to
            // classExamples, so anything already there from earlier training stays part of the
            // comparison set.
            this.classiferMode = 0;

            foreach (PRHBGnoduleExample c in trainCases)
            {
                ImageRWslices16 im = new ImageRWslices16(c.fileName);
                DoublePoint3D seedMM = c.seedMM;
                if (seedMM.x < 0)
                {
                    seedMM = new DoublePoint3D((im.NrOfVoxelsX / 2) * im.VoxelSizeX,
                                               (im.NrOfVoxelsY / 2) * im.VoxelSizeY,
                                               (im.NrOfVoxelsZ / 2) * im.VoxelSizeZ);
                }

                FileInfo fi = new FileInfo(c.fileName);

                IntPoint3D seed = new IntPoint3D(seedMM.x / im.VoxelSizeX, seedMM.y / im.VoxelSizeY, seedMM.z / im.VoxelSizeZ);
                c.radialHistIm2D = makeRayHistIm2D(im, seed, this.histMaxRadMM, out c.histWeights, out var cen);
                IntPoint3D newSeed = new IntPoint3D(cen);
                // Re-centres up to 10 times. Each pass restarts the rays at the previous pass's
                // weighted centroid, and the loop stops once the centroid lies within 1 of the
                // seed. estimate_KNN re-centres the test image the same way, which keeps the two
                // histograms comparable.
                for (int i = 0, nr = 10; (newSeed.Distance(seed) > 1) && (i < nr); i++)
                {
                    seed = newSeed;
                    c.histSeed = seed;
                    c.radialHistIm2D = makeRayHistIm2D(im, seed, this.histMaxRadMM, out c.histWeights, out cen);
                    newSeed = new IntPoint3D(cen);
                }

                // Debug output goes beside the source file: the radial histogram, and the central
                // slice with a cross drawn through the final seed.
                if (saveDebugInfo)
                {
                    string baseFname = fi.FullName;
                    // Strips one .mhd or .ics extension, so the debug names become the base name
                    // followed by _RadialHist or _centralSlice.
                    if (baseFname.EndsWith(".mhd")) baseFname = baseFname.Substring(0, baseFname.Length - 4);
                    if (baseFname.EndsWith(".ics")) baseFname = baseFname.Substring(0, baseFname.Length - 4);
                    c.radialHistIm2D.WriteIdsImage((baseFname + "_RadialHist"));
                    (this.extractCenterSlice(im, seed) as ImageRWslices16).WriteIdsImage((baseFname + "_centralSlice"));
                }

                // Turns the histogram into row-wise cumulative fractions, the form that
                // compareRadialHists2D compares. Test histograms go through the same step before
                // comparison.
                normalizeRadialHist2D(c.radialHistIm2D, c.histWeights);

                classExamples.Add(c);
            }
        }
        //-------------------------------------------------------------------------------------
        private IImageVolume extractCenterSlice(IImageVolume16bitSlices voiIm)
        {
            IImageVolume16bitSlices cIm = new ImageRWslices16(voiIm.NrOfVoxelsX, voiIm.NrOfVoxelsY, 1, voiIm.VoxelSizeX, voiIm.VoxelSizeY, voiIm.VoxelSizeZ);
            // The middle slice is found by integer division, for example index 2 of 5 slices or
            // index 1 of 2.
            int zIdx = voiIm.NrOfVoxelsZ / 2;
            for (int y = 0; y < voiIm.NrOfVoxelsY; y++)
            {
                for (int x = 0; x < voiIm.NrOfVoxelsX; x++)
                {
                    cIm[0, y, x] = voiIm[zIdx, y, x];
                }
            }
            return cIm;
        }

        //-------------------------------------------------------------------------------------
        private IImageVolume extractCenterSlice(IImageVolume16bitSlices voiIm, IntPoint3D seed)
        {
            IImageVolume16bitSlices cIm = new ImageRWslices16(voiIm.NrOfVoxelsX, voiIm.NrOfVoxelsY, 1, voiIm.VoxelSizeX, voiIm.VoxelSizeY, voiIm.VoxelSizeZ);
            int zIdx = voiIm.NrOfVoxelsZ / 2;
            for (int y = 0; y < voiIm.NrOfVoxelsY; y++)
            {
                for (int x = 0; x < voiIm.NrOfVoxelsX; x++)
                {
                    cIm[0, y, x] = voiIm[zIdx, y, x];
                }
            }
            // Paints the seed's full row and column at value 4000 as a visual cross. The seed's x
            // and y must lie inside the slice, while its z plays no part.
            for (int x = 0; x < voiIm.NrOfVoxelsX; x++)
            {
                cIm[0, seed.y, x] = 4000;
            }
            for (int y = 0; y < voiIm.NrOfVoxelsY; y++)
            {
                cIm[0, y, seed.x] = 4000;
            }

            return cIm;
        }

        //-------------------------------------------------------------------------------------
        private void extractCenterSliceFromAll3dVois(string path)
        {
            if (!new DirectoryInfo(path).Exists) return;

            FileInfo[] fiVois = new DirectoryInfo(path).GetFiles("*.ics", SearchOption.AllDirectories);
            foreach (FileInfo fi in fiVois)
            {
                ImageRWslices16 vIm = new ImageRWslices16(fi.FullName);
                // Single-slice images are skipped; only volumes with more than one slice produce a
                // 2D copy.
                if (vIm.NrOfVoxelsZ > 1)
                {
                    ImageRWslices16 cIm = new ImageRWslices16(vIm.NrOfVoxelsX, vIm.NrOfVoxelsY, 1, vIm.VoxelSizeX, vIm.VoxelSizeY, vIm.VoxelSizeZ);
                    int zIdx = vIm.NrOfVoxelsZ / 2;
                    for (int y = 0; y < vIm.NrOfVoxelsY; y++)
                    {
                        for (int x = 0; x < vIm.NrOfVoxelsX; x++)
                        {
                            cIm[0, y, x] = vIm[zIdx, y, x];
                        }
                    }

                    string cIdDir = "C:/tmp/NoduleTypeExamples2D/";
                    string vIdDir = "C:/tmp/NoduleTypeExamples/";
                    // The output path mirrors the input's position below the 3D root. The first
                    // vIdDir.Length characters are cut off and replaced by the 2D root, which
                    // requires every file path to start with a prefix of exactly that length. For
                    // example, 3D root + solid/p1/voiIm.ics becomes 2D root + solid/p1/voiIm.
                    string cIdFileName = fi.FullName.Substring(0, fi.FullName.Length - 4); // cut away ".ics"
                    cIdFileName = cIdDir + cIdFileName.Substring(vIdDir.Length);
                    FileInfo cIdFi = new FileInfo(cIdFileName);
                    // Creates the mirrored subfolder. This keeps the class folder name, which
                    // getTrainCasesFromDirectory reads as the label.
                    if (!cIdFi.Directory.Exists) cIdFi.Directory.Create();

                    cIm.WriteIdsImage(cIdFileName);
                }
            }
        }

        //-------------------------------------------------------------------------------------
        public int estimate(IImageVolume16bitSlices im, DoublePoint3D pMM, out double pCalc, out double pSolid, out double pMixed, out double pGGO)
        {
            DoublePoint3D centroid;
            // Only a forest answers here: an untrained or K-NN estimator gives -1, as the kBest
            // overload does when untrained.
            if (this.classiferMode != 1)
            {
                pCalc = pSolid = pMixed = pGGO = -1;
                return -1;
            }
            return estimate_RF(im, pMM, out pCalc, out pSolid, out pMixed, out pGGO, out centroid);
        }
        //-------------------------------------------------------------------------------------
        public int estimate(IImageVolume16bitSlices im, DoublePoint3D pMM, int kBest, out double pCalc, out double pSolid, out double pMixed, out double pGGO, out DoublePoint3D centroid)
        {
            // Dispatches on classiferMode. Only the nearest-neighbour path uses kBest and moves
            // the centroid.
            if (this.classiferMode == 0)
                return estimate_KNN(im, pMM, kBest, out pCalc, out pSolid, out pMixed, out pGGO, out centroid);

            if (this.classiferMode == 1)
                return estimate_RF(im, pMM, out pCalc, out pSolid, out pMixed, out pGGO, out centroid);

            pCalc = pSolid = pMixed = pGGO = -1;
            centroid = pMM;
            return -1;
        }
        //-------------------------------------------------------------------------------------
        public int estimate_RF(IImageVolume16bitSlices im, DoublePoint3D pMM, out double pCalc, out double pSolid, out double pMixed, out double pGGO, out DoublePoint3D centroid)
        {
            // The forest path does no re-centring, so the returned centroid is the given point
            // unchanged.
            centroid = pMM;

            int retVal = -1;
            pCalc = pSolid = pMixed = pGGO = 0;
            // pMM is divided by the voxel sizes to find the seed voxel, so it must be given in
            // millimetres measured from voxel 0.
            IntPoint3D seed = new IntPoint3D(pMM.x / im.VoxelSizeX, pMM.y / im.VoxelSizeY, pMM.z / im.VoxelSizeZ);

            PRHBGnoduleExample c = new PRHBGnoduleExample();
            // Picks the feature builder from the text stored with the forest. A description
            // containing HistMultiThresh_Laplace2D selects makeRayHistMultiThresh. Any other
            // description, or none, selects the makeRayHistVectorLap layout used by
            // initClassifierRF.
            if ((this.randomForest.featureDescription != null) && this.randomForest.featureDescription.Contains("HistMultiThresh_Laplace2D"))
            {
                c.featureVec = makeRayHistMultiThresh(im, seed, this.histMaxRadMM);
            }
            else
            {
                c.featureVec = makeRayHistVectorLap(im, seed, this.histMaxRadMM);                
            }            
            double[] meanWeight = null;
            // classifyParallel returns the class index and fills meanWeight, whose first four
            // entries are read in class-index order 0 to 3.
            retVal = this.randomForest.classifyParallel(c.featureVec, ref meanWeight);

            pCalc = meanWeight[0];
            pSolid = meanWeight[1];
            pMixed = meanWeight[2];
            pGGO = meanWeight[3];

            return retVal;
        }
        //-------------------------------------------------------------------------------------
        public int estimate_KNN(IImageVolume16bitSlices im, DoublePoint3D pMM, int kBest, out double pCalc, out double pSolid, out double pMixed, out double pGGO, out DoublePoint3D centroid)
        {
            int retVal = -1;
            pCalc = pSolid = pMixed = pGGO = 0;
            IntPoint3D seed = new IntPoint3D(pMM.x / im.VoxelSizeX, pMM.y / im.VoxelSizeY, pMM.z / im.VoxelSizeZ);
            PRHBGnoduleExample c = new PRHBGnoduleExample();
            c.radialHistIm2D = makeRayHistIm2D(im, seed, this.histMaxRadMM, out c.histWeights, out var cen);
            IntPoint3D newSeed = new IntPoint3D(cen);

            // Same re-centring as initClassiferKnn: up to 10 passes, stopping once the centroid
            // moves by at most 1.
            for (int i = 0, nr = 10; (newSeed.Distance(seed) > 1) && (i < nr); i++)
            {
                seed = newSeed;
                c.histSeed = seed;
                c.radialHistIm2D = makeRayHistIm2D(im, seed, this.histMaxRadMM, out c.histWeights, out cen);
                newSeed = new IntPoint3D(cen);
            }

            // The returned centroid is the final seed voxel converted back to millimetres. For
            // example, voxel (32, 40, 0) at 0.7 mm spacing gives (22.4, 28, 0).
            centroid = new DoublePoint3D(seed.x * im.VoxelSizeX, seed.y * im.VoxelSizeY, seed.z * im.VoxelSizeZ);

            normalizeRadialHist2D(c.radialHistIm2D, c.histWeights);

            List<PRHBGnoduleExample> distList = new List<PRHBGnoduleExample>();
            for (int i = 0; i < this.classExamples.Count; i++)
            {
                // histDiff is written onto the shared example objects before sorting, so each call
                // overwrites the distances left by the previous call.
                classExamples[i].histDiff = compareRadialHists2D(classExamples[i], c);
                distList.Add(classExamples[i]);
            }

            // Enumerable.OrderBy is a stable sort, so examples at equal distance keep their
            // training order.
            distList = distList.OrderBy(cs => cs.histDiff).ToList();

            pCalc = pSolid = pMixed = pGGO = 0;
            // The k-th smallest distance, with k = min(example count, kBest), sets the kernel
            // width. Both the example count and kBest must be at least 1, because index k - 1 is
            // read.
            double histDiffMax = distList[Math.Min(distList.Count, kBest) - 1].histDiff; // last (highest!) one of k best classes
            // With sigma at half the k-th distance, the k-th neighbour always gets weight exp(-2),
            // about 0.135. For example, distances 2, 4 and 6 with kBest 3 give sigma 3 and weights
            // 0.80, 0.41 and 0.135.
            double sigma = 0.5 * histDiffMax;
            for (int i = 0; i < Math.Min(distList.Count, kBest); i++)
            {
                double weight = 1;
                // If all k distances are 0, sigma is 0 and every neighbour weighs 1, which also
                // avoids a division by zero.
                if (sigma > 0) weight = Math.Exp(-0.5 * distList[i].histDiff * distList[i].histDiff / (sigma * sigma));
                // Each neighbour's weight goes to whichever type flags it has set; an example with
                // no flag set adds nothing.
                pCalc += weight * distList[i].typeCalcified;
                pSolid += weight * distList[i].typeSolid;
                pMixed += weight * distList[i].typeMixed;
                pGGO += weight * distList[i].typeGGO;
            }
            // Normalising makes the four values sum to 1. For example, 0.80 on solid and 0.41 plus
            // 0.135 on GGO give pSolid about 0.59 and pGGO about 0.41.
            double pSum = pCalc + pSolid + pMixed + pGGO;
            if (pSum > 0)
            {
                pCalc /= pSum;
                pSolid /= pSum;
                pMixed /= pSum;
                pGGO /= pSum;
            }
            else
            {
                // With no weight on any class, solid is reported with probability 1.
                pSolid = 1;
            }
            // Ties are settled by test order: solid first, then calc, mixed and GGO. One of the
            // four is always a maximum, so retVal is never left at -1 here.
            if (pSolid >= Math.Max(Math.Max(pCalc, pMixed), pGGO))
            {
                retVal = 1; // solid
            }
            else if (pCalc >= Math.Max(Math.Max(pSolid, pMixed), pGGO))
            {
                retVal = 0; // calc
            }
            else if (pMixed >= Math.Max(Math.Max(pSolid, pCalc), pGGO))
            {
                retVal = 2; // mixed
            }
            else if (pGGO >= Math.Max(Math.Max(pSolid, pMixed), pCalc))
            {
                retVal = 3; // ggo
            }

            return retVal;
        }
        //-------------------------------------------------------------------------------------
        public int estimateByMajority(IImageVolume16bitSlices im, DoublePoint3D pMM, int kBest, out double meanClass, out DoublePoint3D centroid)
        {
            int retVal = -1;
            IntPoint3D seed = new IntPoint3D(pMM.x / im.VoxelSizeX, pMM.y / im.VoxelSizeY, pMM.z / im.VoxelSizeZ);
            PRHBGnoduleExample c = new PRHBGnoduleExample();
            c.radialHistIm2D = makeRayHistIm2D(im, seed, this.histMaxRadMM, out c.histWeights, out var cen);
            IntPoint3D newSeed = new IntPoint3D(cen);

            // Same re-centring and histogram preparation as estimate_KNN.
            for (int i = 0, nr = 10; (newSeed.Distance(seed) > 1) && (i < nr); i++)
            {
                seed = newSeed;
                c.histSeed = seed;
                c.radialHistIm2D = makeRayHistIm2D(im, seed, this.histMaxRadMM, out c.histWeights, out cen);
                newSeed = new IntPoint3D(cen);
            }

            centroid = new DoublePoint3D(seed.x * im.VoxelSizeX, seed.y * im.VoxelSizeY, seed.z * im.VoxelSizeZ);

            normalizeRadialHist2D(c.radialHistIm2D, c.histWeights);

            List<PRHBGnoduleExample> distList = new List<PRHBGnoduleExample>();
            for (int i = 0; i < this.classExamples.Count; i++)
            {
                classExamples[i].histDiff = compareRadialHists2D(classExamples[i], c);
                distList.Add(classExamples[i]);
            }

            distList = distList.OrderBy(cs => cs.histDiff).ToList();

            // Takes the unweighted mean of the k nearest examples' class values, read through the
            // flags: calc 0, solid 1, mixed 2, GGO 3. For example, neighbours calc, solid and
            // mixed give (0 + 1 + 2) / 3 = 1, which is solid.
            meanClass = 0;
            double sum = 0;
            for (int i = 0; i < Math.Min(distList.Count, kBest); i++)
            {
                meanClass += 0 * distList[i].typeCalcified;
                meanClass += 1 * distList[i].typeSolid;
                meanClass += 2 * distList[i].typeMixed;
                meanClass += 3 * distList[i].typeGGO;
                sum += 1;
            }
            if (sum > 0)
            {
                meanClass /= sum;
            }
            else
            {
                // With no neighbours the mean is -1, and so is the rounded result.
                meanClass = -1;
            }

            // Math.Round rounds halves to the nearest even number by default, so a mean of 1.5
            // gives 2 and a mean of 2.5 also gives 2.
            retVal = (int)Math.Round(meanClass);

            return retVal;
        }
        //-------------------------------------------------------------------------------------
        private static double compareRadialHists2D(PRHBGnoduleExample classCase, PRHBGnoduleExample testCase)
        {
            // Computes an L1 distance: the sum of absolute cell differences over the class
            // histogram's size. Both images must have the same size, which holds when both come
            // from makeRayHistIm2D.
            ImageRWfloat classHist = classCase.radialHistIm2D;
            ImageRWfloat testHist = testCase.radialHistIm2D;
            double rTmp = 0;
            int nrY = classHist.NrOfVoxelsY;
            int nrX = classHist.NrOfVoxelsX;
            double wSum = 0;
            for (int y = 0; y < nrY; y++)
            {
                double wTmp = 1;
                wSum += wTmp;
                for (int x = 0; x < nrX; x++)
                {
                    rTmp += wTmp * Math.Abs(testHist[0, y, x] - classHist[0, y, x]);
                }
            }
            return rTmp;
        }
        //-------------------------------------------------------------------------------------
        private static double compareRadialHists2D_cov(PRHBGnoduleExample classCase, PRHBGnoduleExample testCase)
        {
            // Scores similarity as a negated weighted inner product. Each row is weighted by the
            // product of the two examples' row-0 histogram weights, so, as with
            // compareRadialHists2D, a smaller value means more alike.
            ImageRWfloat classHist = classCase.radialHistIm2D;
            ImageRWfloat testHist = testCase.radialHistIm2D;
            double rTmp = 0;
            int nrY = classHist.NrOfVoxelsY;
            int nrX = classHist.NrOfVoxelsX;
            double wSum = 0;
            for (int y = 0; y < nrY; y++)
            {
                double wA = classCase.histWeights[0, y];
                double wB = testCase.histWeights[0, y];
                double w = wA * wB;
                for (int x = 0; x < nrX; x++)
                { // weighted sum
                    rTmp += w * (testHist[0, y, x] * classHist[0, y, x]);
                    wSum += w;
                }
            }

            return -rTmp;
        }
        //-------------------------------------------------------------------------------------
        private static void normalizeRadialHist2D(ImageRWfloat radialHistIm2D, double[,] histWeights)
        { // sum integral image
            int nrY = radialHistIm2D.NrOfVoxelsY;
            int nrX = radialHistIm2D.NrOfVoxelsX;
            // Two passes turn the raw histogram into per-row distribution curves. First, each row
            // y becomes the sum of rows y through the last, so a row counts everything found at
            // its threshold level and at all higher levels. For example, rows 1, 2, 3 in one
            // column become 6, 5, 3.
            for (int x = nrX - 1; x >= 0; x--)
            {
                for (int y = nrY - 2; y >= 0; y--)
                {
                    radialHistIm2D[0, y, x] = radialHistIm2D[0, y, x] + radialHistIm2D[0, y + 1, x];
                }
            }
            // Then each row is accumulated left to right and divided by its last entry, giving
            // values that rise to 1. For example, a row 2, 0, 2 becomes 2, 2, 4 and then 0.5, 0.5,
            // 1. All-zero rows are left at zero.
            for (int y = 0; y < nrY; y++)
            {
                for (int x = 1; x < nrX; x++)
                {
                    radialHistIm2D[0, y, x] = radialHistIm2D[0, y, x] + radialHistIm2D[0, y, x - 1];
                }
                float v = radialHistIm2D[0, y, nrX - 1];
                if (v > 0)
                {
                    float vScale = 1f / v;
                    for (int x = 0; x < nrX; x++)
                    {
                        radialHistIm2D[0, y, x] = radialHistIm2D[0, y, x] * vScale;
                    }
                }
            }
        }
        //-------------------------------------------------------------------------------------
        private static double[] makeRayHistVector(IImageVolume16bitSlices im, IntPoint3D seed, double maxRadMM)
        {
            int nrRays = 90; double rayStepSizeMM = 0.5; int clampMaxVal = 900;
            int absMaxVal = 2000;
            int maxvalFloor = 100; // maxvalue is rounted down  
            // With 100-wide bins there are 2000 / 100 + 1 = 21 value columns and 900 / 100 + 1 =
            // 10 threshold rows. Sampled values are capped at 2000, so they always fall within
            // column 20.
            int nrMaxValsInHist = absMaxVal / maxvalFloor + 1;
            int nrRadiiInHist = clampMaxVal / maxvalFloor + 1;
            ImageRWfloat radialHist = new ImageRWfloatSlices(nrMaxValsInHist, nrRadiiInHist, 1, 1, 1, 1);

            // calculate the direction for each ray - global coordinates in mm units
            DoubleVector3D[] rays = new DoubleVector3D[nrRays];
            for (int r = 0; r < nrRays; r++)
            {
                double alpha = (r / (double)nrRays) * 2 * Math.PI;
                // Each direction is divided by the voxel sizes, so a radius in millimetres times
                // the vector gives an offset in voxels. Ray 0 points along +y (sin 0 = 0, cos 0 =
                // 1), and z is 0, so every ray stays in the seed's slice.
                rays[r] = new DoubleVector3D(Math.Sin(alpha) / im.VoxelSizeX,
                                             Math.Cos(alpha) / im.VoxelSizeY,
                                             0);
            }

            // sMM holds the seed's voxel coordinates, and all ray points below are voxel
            // positions.
            DoublePoint3D sMM = new DoublePoint3D(seed);
            int[] rayMaxVal = new int[nrRays];
            int[] rayMaxValDif = new int[nrRays];
            double[] rayRadMM = new double[nrRays];
            // The threshold starts at the seed value capped at 900 and drops by 100 before each
            // level, so every ray moves at the first level. For example, a seed of 650 gives
            // levels 550, 450, ... 50 and -50. The negative level maps to row 0, since -50 / 100
            // truncates to 0.
            int seedValue = im[seed.z, seed.y, seed.x];
            seedValue = Math.Min(clampMaxVal, seedValue);
            int histIdx = seedValue;
            for (int cr = 0; cr < nrRays; cr++) rayMaxVal[cr] = seedValue;
            for (int cr = 0; cr < nrRays; cr++) rayRadMM[cr] = 0;
            double nrOfRaysMaxScaled = nrRays; // nr of rays if scaled to the maximal value of each ray
            double tmpStat = 0;
            double tmpStat2 = 0;

            // Levels continue until the threshold is no longer positive, or until fewer than half
            // of the 90 rays are still inside maxRadMM and the image.
            while ((histIdx > 0) && (nrOfRaysMaxScaled / nrRays >= 0.5))
            {
                histIdx -= maxvalFloor;
                double radStatUnscaled_Sum = 0;

                DoublePoint3D mTmp = new DoublePoint3D();
                double mWeight = 0;

                for (int cr = 0; cr < nrRays; cr++)
                {
                    // A ray that left the range at an earlier level is skipped from then on; its
                    // count was already removed from nrOfRaysMaxScaled.
                    if (rayRadMM[cr] > maxRadMM) continue;

                    mTmp = mTmp + sMM + rayRadMM[cr] * rays[cr];
                    mWeight++;

                    List<int> centsTmp = new List<int>();
                    List<double> radsTmp = new List<double>();
                    // The ray's current end value is recorded first when it still passes the new
                    // threshold, so the point where the ray resumes also enters the histogram.
                    if (rayMaxVal[cr] >= histIdx)
                    {
                        centsTmp.Add(rayMaxVal[cr]);
                        radsTmp.Add(rayRadMM[cr]);
                    }
                    // A ray keeps its radius and last value between levels and resumes from there.
                    // It stops at the first sample below each successive threshold, so a lower
                    // threshold lets it reach further out.
                    while ((rayMaxVal[cr] >= histIdx) && (rayRadMM[cr] <= maxRadMM))
                    {
                        rayRadMM[cr] += rayStepSizeMM;
                        IntPoint3D aTmpMM = new IntPoint3D(sMM + rayRadMM[cr] * rays[cr]);
                        // Leaving the image marks the ray as out of range by setting its radius
                        // above maxRadMM, which also ends its part in every later level.
                        if (((aTmpMM.x < 0) || (aTmpMM.x >= im.NrOfVoxelsX) ||
                             (aTmpMM.y < 0) || (aTmpMM.y >= im.NrOfVoxelsY)))
                        {
                            rayRadMM[cr] = maxRadMM + 1;
                            break;
                        };
                        int maxVal = Math.Min(absMaxVal, im[aTmpMM.z, aTmpMM.y, aTmpMM.x]);
                        // rayMaxValDif is the drop from the previous sample to this one. After the
                        // walk it holds the drop at the step that stopped the ray, which is
                        // positive when the ray ended on a falling edge.
                        rayMaxValDif[cr] = rayMaxVal[cr] - maxVal;
                        rayMaxVal[cr] = maxVal;
                        tmpStat += maxVal;
                        tmpStat2++;
                        if (rayMaxVal[cr] >= histIdx)
                        {
                            centsTmp.Add(rayMaxVal[cr]);
                            radsTmp.Add(rayRadMM[cr]);
                        }
                    }

                    // Only rays that ended inside maxRadMM and the image contribute, into row
                    // threshold / 100 and column value / 100. A ray that went out of range instead
                    // lowers nrOfRaysMaxScaled by one.
                    if (rayRadMM[cr] <= maxRadMM)
                    {
                        for (int h = 0; h < centsTmp.Count; h++)
                        {
                            // Each sample adds the square root of its radius, so points farther
                            // out count more; samples at 1 mm and 4 mm add 1 and 2.
                            radialHist[0, histIdx / maxvalFloor, centsTmp[h] / maxvalFloor] += (float)Math.Sqrt(radsTmp[h]);
                        }
                        radStatUnscaled_Sum += rayMaxValDif[cr];
                    }
                    else
                    {
                        nrOfRaysMaxScaled--;
                    }
                }
            }

            // Each row is accumulated with all higher rows, as in the first pass of
            // normalizeRadialHist2D.
            for (int x = nrMaxValsInHist - 1; x >= 0; x--)
            {
                for (int y = nrRadiiInHist - 2; y >= 0; y--)
                {
                    radialHist[0, y, x] += radialHist[0, y + 1, x];
                }
            }

            double histSum = 0;
            for (int y = 0; y < nrRadiiInHist; y++)
            {
                for (int x = 0; x < nrMaxValsInHist; x++)
                {
                    histSum += radialHist[0, y, x];
                }
            }
            double histTotal = histSum;
            histSum = 0;
            // A running sum over the whole image in row-major order, divided by the total, turns
            // it into one rising sequence whose last cell is 1.
            for (int y = 0; y < nrRadiiInHist; y++)
            {
                for (int x = 0; x < nrMaxValsInHist; x++)
                {
                    histSum += radialHist[0, y, x];
                    radialHist[0, y, x] = (float)(histSum / histTotal);
                }
            }

            // Flattened row by row: 10 rows of 21 columns give 210 values.
            double[] results = new double[nrRadiiInHist * nrMaxValsInHist];
            int resIdx = 0;
            for (int y = 0; y < nrRadiiInHist; y++)
            {
                for (int x = 0; x < nrMaxValsInHist; x++)
                {
                    results[resIdx] = radialHist[0, y, x];
                    resIdx++;
                }
            }

            return results;
        }
        //-------------------------------------------------------------------------------------
        private static double[] makeRayHistVectorLap(IImageVolume16bitSlices im, IntPoint3D seed, double maxRadMM)
        {
            int nrRays = 90; double rayStepSizeMM = 0.5; int clampMaxVal = 900;
            int absMaxVal = 2000;
            int maxvalFloor = 100; // maxvalue is rounted down  
            int nrMaxValsInHist = absMaxVal / maxvalFloor + 1;
            int nrRadiiInHist = clampMaxVal / maxvalFloor + 1;

            int clampMin = -1024;
            // Stored values are shifted by Intercept + 1024, so -1024 HU maps to 0 whether the
            // image stores Hounsfield units (intercept 0) or values already offset by 1024
            // (intercept -1024).
            int intercept = (int)im.Intercept - clampMin; // take shifted Hounsfield units into account

            // Three layers of 21 value columns by 10 threshold rows. Layer 0 counts samples, layer
            // 1 sums their Laplacian values, and only layer 1 is returned.
            ImageRWfloat radialHist = new ImageRWfloatSlices(nrMaxValsInHist, nrRadiiInHist, 3, 1, 1, 1);

            // calculate the direction for each ray - global coordinates in mm units
            DoubleVector3D[] rays = new DoubleVector3D[nrRays];
            for (int r = 0; r < nrRays; r++)
            {
                double alpha = (r / (double)nrRays) * 2 * Math.PI;
                rays[r] = new DoubleVector3D(Math.Sin(alpha) / im.VoxelSizeX,
                                             Math.Cos(alpha) / im.VoxelSizeY,
                                             0);
            }

            DoublePoint3D sMM = new DoublePoint3D(seed);
            int[] rayMaxVal = new int[nrRays];
            int[] rayMaxLapVal = new int[nrRays];
            int[] rayMaxValDif = new int[nrRays];
            double[] rayRadMM = new double[nrRays];
            // The seed value is shifted by the intercept before the 900 cap, like every sample
            // below.
            int seedVal = im[seed.z, seed.y, seed.x] + intercept;
            int seedValue = Math.Min(clampMaxVal, seedVal);
            // Here the threshold starts at 900 whatever the seed value, so levels run 800, 700,
            // ... 0 in rows 8 to 0. A ray only starts moving once the threshold falls to or below
            // its seed value.
            int histIdx = clampMaxVal;
            for (int cr = 0; cr < nrRays; cr++) rayMaxVal[cr] = seedValue;
            for (int cr = 0; cr < nrRays; cr++) rayRadMM[cr] = 0;
            double nrOfRaysMaxScaled = nrRays; // nr of rays if scaled to the maximal value of each ray
            double tmpStat = 0;
            double tmpStat2 = 0;

            while ((histIdx > 0) && (nrOfRaysMaxScaled / nrRays >= 0.5))
            {
                histIdx -= maxvalFloor;
                double radStatUnscaled_Sum = 0;

                DoublePoint3D mTmp = new DoublePoint3D();
                double mWeight = 0;

                for (int cr = 0; cr < nrRays; cr++)
                {
                    if (rayRadMM[cr] > maxRadMM) continue;

                    mTmp = mTmp + sMM + rayRadMM[cr] * rays[cr];
                    mWeight++;

                    List<int> centsTmp = new List<int>();
                    List<int> lapTmp = new List<int>();
                    List<int> valTmp = new List<int>();
                    List<double> radsTmp = new List<double>();
                    // No entry is made for the point where a ray resumes; only samples taken
                    // during this level's walk are recorded.
                    while ((rayMaxVal[cr] >= histIdx) && (rayRadMM[cr] <= maxRadMM))
                    {
                        rayRadMM[cr] += rayStepSizeMM;
                        IntPoint3D aTmpMM = new IntPoint3D(sMM + rayRadMM[cr] * rays[cr]);
                        if (((aTmpMM.x < 0) || (aTmpMM.x >= im.NrOfVoxelsX) ||
                             (aTmpMM.y < 0) || (aTmpMM.y >= im.NrOfVoxelsY)))
                        {
                            rayRadMM[cr] = maxRadMM + 1;
                            break;
                        };
                        int maxVal = Math.Min(absMaxVal, im[aTmpMM.z, aTmpMM.y, aTmpMM.x] + intercept);
                        // The Laplacian uses the raw stored values capped at 2000, not the
                        // intercept-shifted ones. It needs slices above and below the sample, as
                        // getLaplace3Dclamped shows.
                        rayMaxLapVal[cr] = getLaplace3Dclamped(im, aTmpMM, absMaxVal);
                        rayMaxValDif[cr] = rayMaxVal[cr] - maxVal;
                        rayMaxVal[cr] = maxVal;
                        tmpStat += maxVal;
                        tmpStat2++;
                        if (rayMaxVal[cr] >= histIdx)
                        {
                            centsTmp.Add(rayMaxVal[cr]);
                            lapTmp.Add(rayMaxLapVal[cr]);
                            valTmp.Add(rayMaxValDif[cr]);
                            radsTmp.Add(rayRadMM[cr]);
                        }
                    }

                    if (rayRadMM[cr] <= maxRadMM)
                    {
                        for (int h = 0; h < centsTmp.Count; h++)
                        {
                            radialHist[0, histIdx / maxvalFloor, centsTmp[h] / maxvalFloor] += 1;
                            radialHist[1, histIdx / maxvalFloor, centsTmp[h] / maxvalFloor] += lapTmp[h];
                        }
                        radStatUnscaled_Sum += rayMaxValDif[cr];
                    }
                    else
                    {
                        nrOfRaysMaxScaled--;
                    }
                }
            }

            // Computes a 2D cumulative sum for each layer. After both passes a cell holds the
            // total of all cells in its row or higher rows and in its column or lower columns.
            for (int l = 0; l < radialHist.NrOfVoxelsZ; l++)
            {
                for (int x = nrMaxValsInHist - 1; x >= 0; x--)
                {
                    for (int y = nrRadiiInHist - 2; y >= 0; y--)
                    {
                        radialHist[l, y, x] += radialHist[l, y + 1, x];
                    }
                }
                for (int y = 0; y < nrRadiiInHist; y++)
                {
                    for (int x = 1; x < nrMaxValsInHist; x++)
                    {
                        radialHist[l, y, x] += radialHist[l, y, x - 1];
                    }
                }
            }

            // Only layer 1 is flattened, giving 10 rows of 21, or 210 values: the vector that the
            // forest in initClassifierRF trains on.
            List<double> resultsList = new List<double>();
            for (int l = 1; l <= 1; l++)
            {
                for (int y = 0; y < nrRadiiInHist; y++)
                {
                    for (int x = 0; x < nrMaxValsInHist; x++)
                    {
                        resultsList.Add(radialHist[l, y, x]);
                    }
                }
            }

            return resultsList.ToArray();
        }
        //-------------------------------------------------------------------------------------
        public static int getLaplace3Dclamped(IImageVolume16bitSlices image, IntPoint3D p, int clampValHigh)
        {
            return getLaplace3Dclamped(image, p.x, p.y, p.z, clampValHigh);
        }
        //-------------------------------------------------------------------------------------
        public static int getLaplace3Dclamped(IImageVolume16bitSlices image, int x, int y, int z, int clampValHigh)
        {
            // Points on any face of the volume, including the first and last slice, give 0, so a
            // single-slice image gives 0 at every point.
            if ((x <= 0) || (x >= image.NrOfVoxelsX - 1) ||
                (y <= 0) || (y >= image.NrOfVoxelsY - 1) ||
                (z <= 0) || (z >= image.NrOfVoxelsZ - 1)) return 0;
            // Returns the mean of the six face neighbours minus the centre, with each value capped
            // at clampValHigh first; integer division truncates toward zero. For example,
            // neighbours 100, 100, 100, 100, 100, 130 and centre 40 give 630 / 6 = 105, minus 40 =
            // 65.
            int retVal = (Math.Min(clampValHigh, image[z, y, x - 1]) + Math.Min(clampValHigh, image[z, y, x + 1]) +
                          Math.Min(clampValHigh, image[z, y - 1, x]) + Math.Min(clampValHigh, image[z, y + 1, x]) +
                          Math.Min(clampValHigh, image[z - 1, y, x]) + Math.Min(clampValHigh, image[z + 1, y, x])) / 6 -
                         Math.Min(clampValHigh, image[z, y, x]);

            return retVal;
        }
        //-------------------------------------------------------------------------------------
        public static int getLaplace2Dclamped(IImageVolume16bitSlices image, IntPoint3D p, int clampValHigh)
        {
            return getLaplace2Dclamped(image, p.x, p.y, p.z, clampValHigh);
        }
        //-------------------------------------------------------------------------------------
        public static int getLaplace2Dclamped(IImageVolume16bitSlices image, int x, int y, int z, int clampValHigh)
        {
            // Only the in-plane border gives 0; z is used as given and must be a valid slice
            // index.
            if ((x <= 0) || (x >= image.NrOfVoxelsX - 1) ||
                (y <= 0) || (y >= image.NrOfVoxelsY - 1)) return 0;
            // Returns the mean of the four in-plane neighbours minus the centre, each capped
            // first. For example, neighbours 200, 200, 100, 100 with centre 3000 and cap 2000 give
            // 150 - 2000 = -1850.
            int retVal = (Math.Min(clampValHigh, image[z, y, x - 1]) + Math.Min(clampValHigh, image[z, y, x + 1]) +
                          Math.Min(clampValHigh, image[z, y - 1, x]) + Math.Min(clampValHigh, image[z, y + 1, x])) / 4 -
                         Math.Min(clampValHigh, image[z, y, x]);

            return retVal;
        }
        //-------------------------------------------------------------------------------------
        private static double[] makeRayHistMultiThresh(IImageVolume16bitSlices im, IntPoint3D seed, double maxRadMM)
        {
            // Uses the same bin layout as makeRayHistVectorLap: 21 value columns and 10 threshold
            // rows. Here, though, each level re-walks every ray from the seed instead of resuming,
            // and samples are not intercept-shifted.
            int nrRays = 90; double rayStepSizeMM = 0.5; double threshPer = 0.50; int clampMaxVal = 900;
            int absMaxVal = 2000;
            int maxvalFloor = 100; // maxvalue is rounted down  
            int nrMaxValsInHist = absMaxVal / maxvalFloor + 1;
            int nrRadiiInHist = clampMaxVal / maxvalFloor + 1;
            ImageRWfloat radialHist = new ImageRWfloatSlices(nrMaxValsInHist, nrRadiiInHist, 3, 1, 1, 1);

            DoubleVector3D[] rays = new DoubleVector3D[nrRays];
            for (int r = 0; r < nrRays; r++)
            {
                double alpha = (r / (double)nrRays) * 2 * Math.PI;
                rays[r] = new DoubleVector3D(Math.Sin(alpha) / im.VoxelSizeX,
                                                Math.Cos(alpha) / im.VoxelSizeY,
                                                0);
            }
            DoublePoint3D sMM = new DoublePoint3D(seed);
            // The seed value is capped at 2000 here, not 900, and is recorded as the first sample
            // of every ray.
            int seedValue = Math.Min(absMaxVal, im[seed.z, seed.y, seed.x]);

            int histIdx = clampMaxVal;

            // Levels run from 800 down to 0, as in makeRayHistVectorLap.
            while (histIdx > 0)
            {
                histIdx -= maxvalFloor;
                double nrOfRaysThresholdScaled = nrRays; // nr of rays if scaled to the threshold value of each ray
                List<int> valsTmp = new List<int>();
                List<int> lapTmp = new List<int>();

                for (int cr = 0; cr < nrRays; cr++)
                {
                    List<int> rayVals = new List<int>();
                    List<int> rayLaps = new List<int>();
                    // Each ray starts afresh at the seed, with the seed's 2D Laplacian, for every
                    // level.
                    int maxVal = seedValue;
                    int laplace = getLaplace2Dclamped(im, seed, absMaxVal);
                    double radMM = 0;

                    // walk through values below the threshold
                    while ((maxVal < histIdx) && (radMM <= maxRadMM))
                    {
                        // First phase: samples below the threshold are recorded until the ray
                        // reaches a value at or above it. A seed at or above the threshold skips
                        // this phase.
                        rayVals.Add(maxVal);
                        rayLaps.Add(laplace);
                        radMM += rayStepSizeMM;
                        IntPoint3D aTmpMM = new IntPoint3D(sMM + radMM * rays[cr]);
                        if (((aTmpMM.x < 0) || (aTmpMM.x >= im.NrOfVoxelsX) ||
                             (aTmpMM.y < 0) || (aTmpMM.y >= im.NrOfVoxelsY)))
                        {
                            radMM = maxRadMM + 1;
                            break;
                        };
                        maxVal = Math.Min(absMaxVal, im[aTmpMM.z, aTmpMM.y, aTmpMM.x]);
                        laplace = getLaplace2Dclamped(im, aTmpMM, absMaxVal);
                    }

                    // walk through values above the threshold
                    while ((maxVal >= histIdx) && (radMM <= maxRadMM))
                    {
                        // Second phase: samples at or above the threshold are recorded until a
                        // value drops below it again, so the ray covers the first bright run it
                        // meets. The sample that stops the walk is not recorded.
                        rayVals.Add(maxVal);
                        rayLaps.Add(laplace);
                        radMM += rayStepSizeMM;
                        IntPoint3D aTmpMM = new IntPoint3D(sMM + radMM * rays[cr]);
                        if (((aTmpMM.x < 0) || (aTmpMM.x >= im.NrOfVoxelsX) ||
                             (aTmpMM.y < 0) || (aTmpMM.y >= im.NrOfVoxelsY)))
                        {
                            radMM = maxRadMM + 1;
                            break;
                        };
                        maxVal = Math.Min(absMaxVal, im[aTmpMM.z, aTmpMM.y, aTmpMM.x]);
                        laplace = getLaplace2Dclamped(im, aTmpMM, absMaxVal);
                    }

                    // Rays that hit maxRadMM or the image border still contribute their samples
                    // here.
                    valsTmp.AddRange(rayVals);
                    lapTmp.AddRange(rayLaps);
                }

                if (nrOfRaysThresholdScaled / nrRays >= threshPer)
                {
                    for (int h = 0; h < valsTmp.Count; h++)
                    {
                        // Samples go into row threshold / 100 and column value / 100; layer 1 sums
                        // their 2D Laplacian values.
                        radialHist[0, histIdx / maxvalFloor, valsTmp[h] / maxvalFloor] += 1;
                        radialHist[1, histIdx / maxvalFloor, valsTmp[h] / maxvalFloor] += lapTmp[h];
                    }
                }
            }

            // Accumulates only along value columns within each row, so the rows stay independent
            // levels.
            for (int l = 0; l < radialHist.NrOfVoxelsZ; l++)
            {
                for (int y = 0; y < nrRadiiInHist; y++)
                {
                    for (int x = 1; x < nrMaxValsInHist; x++)
                    {
                        radialHist[l, y, x] += radialHist[l, y, x - 1];
                    }
                }
            }

            // Layer 1 is returned flattened, 210 values, in the order estimate_RF expects for a
            // forest described as HistMultiThresh_Laplace2D.
            List<double> resultsList = new List<double>();
            for (int l = 1; l <= 1; l++)
            {
                for (int y = 0; y < nrRadiiInHist; y++)
                {
                    for (int x = 0; x < nrMaxValsInHist; x++)
                    {
                        resultsList.Add(radialHist[l, y, x]);
                    }
                }
            }

            return resultsList.ToArray();
        }
        //-------------------------------------------------------------------------------------
        private static double[] makeRadialBivariateHist(IImageVolume16bitSlices im, IntPoint3D seed, double maxRadMM)
        {
            // Builds a joint histogram of distance from the seed (1 mm bins) and raw value
            // (100-wide bins up to 1200) over a square window in the seed's slice. With maxRadMM
            // 20 this gives 20 x 12 = 240 values, radius-major.
            double valBinSize = 100; double radBinSizeMM = 1;
            int maxValueForHist = 1200;
            int maxRadBin = (int)Math.Ceiling(maxRadMM / radBinSizeMM);
            int nrMaxValBins = (int) Math.Ceiling(maxValueForHist / valBinSize);
            double[] curImage = new double[maxRadBin * nrMaxValBins];

            #region clac curvature image
            // Window half-widths in voxels per axis come from maxRadMM divided by the voxel size,
            // and the x and y loops are clipped to the image.
            IntPoint3D seedRadLenMM = new IntPoint3D(maxRadMM / im.VoxelSizeX, maxRadMM / im.VoxelSizeY, maxRadMM / im.VoxelSizeZ);
            int zIdx = seed.z;
            for (int y = Math.Max(0, seed.y - seedRadLenMM.y); y <= Math.Min(im.NrOfVoxelsY - 1, seed.y + seedRadLenMM.y); y++)
            {
                for (int x = Math.Max(0, seed.x - seedRadLenMM.x); x <= Math.Min(im.NrOfVoxelsX - 1, seed.x + seedRadLenMM.x); x++)
                {
                    int value = im[zIdx, y, x];
                    int curvature = ImageVolumeUtilities.GetLaplaceSimpleClamped(im, x, y, zIdx, maxValueForHist);
                    double dxMM = (x - seed.x) * im.VoxelSizeX;
                    double dyMM = (y - seed.y) * im.VoxelSizeY;
                    DoubleVector3D dP = new DoubleVector3D((x - seed.x) * im.VoxelSizeX,
                                                            (y - seed.y) * im.VoxelSizeY,
                                                                           0);
                    DoubleVector3D gradP = ImageVolumeUtilities.GetGradVectorSimpleClamped(im, x, y, zIdx, maxValueForHist);
                    // Counts only pixels where the vector from GetGradVectorSimpleClamped has a
                    // negative dot product with the offset from the seed to the pixel.
                    if (gradP * dP < 0)
                    {
                        double dMM = Math.Sqrt(dxMM * dxMM + dyMM * dyMM);
                        // Distance and value are rounded to the nearest bin, so 3.6 mm and value
                        // 240 land in radius bin 4 and value bin 2. Bins beyond the array's upper
                        // ends are dropped.
                        int dmmIdx = (int)Math.Round(dMM / radBinSizeMM);
                        int iValIdx = (int)Math.Round(value / valBinSize);
                        if ((dmmIdx < maxRadBin) && (iValIdx < nrMaxValBins)) curImage[dmmIdx * nrMaxValBins + iValIdx]++;
                    }
                }
            }
            #endregion clac curvature image

            return curImage;
        }

        //-------------------------------------------------------------------------------------
        private static double[] makeRayHistVectorCooc(IImageVolume16bitSlices im, IntPoint3D seed, double maxRadMM)
        {
            int nrRays = 90; double rayStepSizeMM = 0.5; int clampMaxVal = 900;
            int absMaxVal = 2000;
            int maxvalFloor = 100; // maxvalue is rounted down  
            int nrMaxValsInHist = absMaxVal / maxvalFloor + 1;
            int nrRadiiInHist = clampMaxVal / maxvalFloor + 1;
            ImageRWfloat radialHist = new ImageRWfloatSlices(nrMaxValsInHist, nrRadiiInHist, 3, 1, 1, 1);
            // co is a 21 x 21 table indexed by the current sample's value bin and the value bin 2
            // mm further in along the same ray. Each sample adds its Laplacian to that cell.
            double[,] co = new double[nrMaxValsInHist, nrMaxValsInHist];

            // calculate the direction for each ray - global coordinates in mm units
            DoubleVector3D[] rays = new DoubleVector3D[nrRays];
            for (int r = 0; r < nrRays; r++)
            {
                double alpha = (r / (double)nrRays) * 2 * Math.PI;
                rays[r] = new DoubleVector3D(Math.Sin(alpha) / im.VoxelSizeX,
                                             Math.Cos(alpha) / im.VoxelSizeY,
                                             0);
            }

            DoublePoint3D sMM = new DoublePoint3D(seed);
            int[] rayMaxVal = new int[nrRays];
            int[] rayMaxLaplace = new int[nrRays];
            int[] rayMaxValDif = new int[nrRays];
            double[] rayRadMM = new double[nrRays];
            int seedValue = im[seed.z, seed.y, seed.x];
            seedValue = Math.Min(clampMaxVal, seedValue);
            int histIdx = seedValue;
            for (int cr = 0; cr < nrRays; cr++) rayMaxVal[cr] = seedValue;
            for (int cr = 0; cr < nrRays; cr++) rayRadMM[cr] = 0;
            double nrOfRaysMaxScaled = nrRays; // nr of rays if scaled to the maximal value of each ray
            double tmpStat = 0;
            double tmpStat2 = 0;

            // feat holds one copy of co per level, 10 x 441 = 4410 values. co is never cleared, so
            // each copy includes all earlier levels, and slots for levels not reached stay 0.
            double[] feat = new double[nrRadiiInHist * co.Length];
            int fi = 0;
            while ((histIdx > 0) && (nrOfRaysMaxScaled / nrRays >= 0.5))
            {
                histIdx -= maxvalFloor;
                double radStatUnscaled_Sum = 0;
                DoublePoint3D mTmp = new DoublePoint3D();
                double mWeight = 0;

                for (int cr = 0; cr < nrRays; cr++)
                {
                    if (rayRadMM[cr] > maxRadMM) continue;

                    mTmp = mTmp + sMM + rayRadMM[cr] * rays[cr];
                    mWeight++;

                    List<int> centsTmp = new List<int>();
                    List<int> cent2Tmp = new List<int>();
                    List<int> difTmp = new List<int>();
                    List<double> radsTmp = new List<double>();
                    while ((rayMaxVal[cr] >= histIdx) && (rayRadMM[cr] <= maxRadMM))
                    {
                        rayRadMM[cr] += rayStepSizeMM;
                        IntPoint3D aTmpMM = new IntPoint3D(sMM + rayRadMM[cr] * rays[cr]);
                        if (((aTmpMM.x < 0) || (aTmpMM.x >= im.NrOfVoxelsX) ||
                             (aTmpMM.y < 0) || (aTmpMM.y >= im.NrOfVoxelsY)))
                        {
                            rayRadMM[cr] = maxRadMM + 1;
                            break;
                        };
                        int maxVal = Math.Min(absMaxVal, im[aTmpMM.z, aTmpMM.y, aTmpMM.x]);
                        rayMaxLaplace[cr] = ImageClasses.ImageVolumeUtilities.GetLaplaceSimpleClamped(im, aTmpMM, absMaxVal);
                        rayMaxValDif[cr] = rayMaxVal[cr] - maxVal;
                        rayMaxVal[cr] = maxVal;
                        tmpStat += maxVal;
                        tmpStat2++;

                        // The comparison point lies 2 mm closer to the seed along the ray, or at
                        // the seed when the radius is under 2 mm.
                        IntPoint3D lastPos = new IntPoint3D(sMM + Math.Max(0, rayRadMM[cr]-2) * rays[cr]);
                        int lastMaxVal = Math.Min(absMaxVal, im[lastPos.z, lastPos.y, lastPos.x]);
                        co[maxVal / maxvalFloor, lastMaxVal / maxvalFloor] += rayMaxLaplace[cr];

                        if (rayMaxVal[cr] >= histIdx)
                        {
                            centsTmp.Add(rayMaxVal[cr]);
                            cent2Tmp.Add(rayMaxLaplace[cr]);
                            difTmp.Add(rayMaxValDif[cr]);
                            radsTmp.Add(rayRadMM[cr]);
                        }
                    }

                    if (rayRadMM[cr] <= maxRadMM)
                    {
                        for (int h = 0; h < centsTmp.Count; h++)
                        {
                            radialHist[0, histIdx / maxvalFloor, centsTmp[h] / maxvalFloor] += 1;
                            radialHist[1, histIdx / maxvalFloor, centsTmp[h] / maxvalFloor] += cent2Tmp[h];
                        }
                        radStatUnscaled_Sum += rayMaxValDif[cr];
                    }
                    else
                    {
                        nrOfRaysMaxScaled--;
                    }
                }

                // Copies the co-occurrence table into the next slot of feat after this level.
                for (int y = 0; y < nrMaxValsInHist; y++)
                {
                    for (int x = 0; x < nrMaxValsInHist; x++)
                    {
                        feat[fi] = co[y, x];
                        fi++;
                    }
                }
            }

            for (int l = 0; l < radialHist.NrOfVoxelsZ; l++)
            {
                for (int x = nrMaxValsInHist - 1; x >= 0; x--)
                {
                    for (int y = nrRadiiInHist - 2; y >= 0; y--)
                    {
                        radialHist[l, y, x] += radialHist[l, y + 1, x];
                    }
                }
                for (int y = 0; y < nrRadiiInHist; y++)
                {
                    for (int x = 1; x < nrMaxValsInHist; x++)
                    {
                        radialHist[l, y, x] += radialHist[l, y, x - 1];
                    }
                }
            }

            // Only the co-occurrence snapshots are returned. For example, a seed of 450 gives
            // levels 350, 250, 150, 50 and -50, filling 5 of the 10 slots.
            return feat;
        }
        //-------------------------------------------------------------------------------------
        private static double[] makeRayHistVectorNoHist(IImageVolume16bitSlices im, IntPoint3D seed, double maxRadMM)
        {
            int nrRays = 90; double rayStepSizeMM = 0.5; int clampMaxVal = 900;
            int absMaxVal = 2000;
            int maxvalFloor = 100; // maxvalue is rounted down  
            int nrMaxValsInHist = absMaxVal / maxvalFloor + 1;
            int nrRadiiInHist = clampMaxVal / maxvalFloor + 1;

            // calculate the direction for each ray - global coordinates in mm units
            DoubleVector3D[] rays = new DoubleVector3D[nrRays];
            for (int r = 0; r < nrRays; r++)
            {
                double alpha = (r / (double)nrRays) * 2 * Math.PI;
                rays[r] = new DoubleVector3D(Math.Sin(alpha) / im.VoxelSizeX,
                                             Math.Cos(alpha) / im.VoxelSizeY,
                                             0);
            }

            DoublePoint3D sMM = new DoublePoint3D(seed);

            int[] rayMaxVal = new int[nrRays];
            int[] rayMaxLapVal = new int[nrRays];
            int[] rayMaxValDif = new int[nrRays];
            double[] rayRadMM = new double[nrRays];
            int seedValue = im[seed.z, seed.y, seed.x];
            seedValue = Math.Min(clampMaxVal, seedValue);
            int histIdx = seedValue;
            for (int cr = 0; cr < nrRays; cr++) rayMaxVal[cr] = seedValue;
            for (int cr = 0; cr < nrRays; cr++) rayRadMM[cr] = 0;
            double nrOfRaysMaxScaled = nrRays; // nr of rays if scaled to the maximal value of each ray
            double tmpStat = 0;
            double tmpStat2 = 0;

            // Collects 27 summary values per threshold row: 9 deciles each of sample values, ray
            // radii and last-step drops.
            List<double>[] centsByMax = new List<double>[nrRadiiInHist];
            for (int i = 0; i < nrRadiiInHist; i++) centsByMax[i] = new List<double>();
            int nr = 9;

            List<double> centsByRadUnscaled = new List<double>();
            // The value pool starts with the seed value. At later levels it starts with the
            // previous level's drop list instead.
            centsByRadUnscaled.Add(seedValue);

            while ((histIdx > 0) && (nrOfRaysMaxScaled / nrRays >= 0.5))
            {
                histIdx -= maxvalFloor;
                double radStatUnscaled_Sum = 0;
                List<double> radsUnscaled = new List<double>();
                List<double> centsByRadUnscaled_next = new List<double>();

                DoublePoint3D mTmp = new DoublePoint3D();
                double mWeight = 0;

                for (int cr = 0; cr < nrRays; cr++)
                {
                    if (rayRadMM[cr] > maxRadMM) continue;

                    mTmp = mTmp + sMM + rayRadMM[cr] * rays[cr];
                    mWeight++;

                    List<int> centsTmp = new List<int>();
                    List<int> lapTmp = new List<int>();
                    List<int> difTmp = new List<int>();
                    List<double> radsTmp = new List<double>();
                    while ((rayMaxVal[cr] >= histIdx) && (rayRadMM[cr] <= maxRadMM))
                    {
                        rayRadMM[cr] += rayStepSizeMM;
                        IntPoint3D aTmpMM = new IntPoint3D(sMM + rayRadMM[cr] * rays[cr]);
                        if (((aTmpMM.x < 0) || (aTmpMM.x >= im.NrOfVoxelsX) ||
                             (aTmpMM.y < 0) || (aTmpMM.y >= im.NrOfVoxelsY)))
                        {
                            rayRadMM[cr] = maxRadMM + 1;
                            break;
                        };
                        int maxVal = Math.Min(absMaxVal, im[aTmpMM.z, aTmpMM.y, aTmpMM.x]);
                        rayMaxLapVal[cr] = ImageClasses.ImageVolumeUtilities.GetLaplaceSimpleClamped(im, aTmpMM, absMaxVal);
                        rayMaxValDif[cr] = rayMaxVal[cr] - maxVal;
                        rayMaxVal[cr] = maxVal;
                        tmpStat += maxVal;
                        tmpStat2++;
                        if (rayMaxVal[cr] >= histIdx)
                        {
                            centsTmp.Add(rayMaxVal[cr]);
                            lapTmp.Add(rayMaxLapVal[cr]);
                            difTmp.Add(rayMaxValDif[cr]);
                            radsTmp.Add(rayRadMM[cr]);
                        }
                    }

                    // Every ray processed at this level adds its radius and its last drop, whether
                    // it ended in range or not. Its sample values enter the pool only if it ended
                    // in range.
                    radsUnscaled.Add(rayRadMM[cr]);
                    centsByRadUnscaled_next.Add(rayMaxValDif[cr]);

                    if (rayRadMM[cr] <= maxRadMM)
                    {
                        for (int h = 0; h < centsTmp.Count; h++)
                        {
                            centsByRadUnscaled.Add(centsTmp[h]);
                        }
                        radStatUnscaled_Sum += rayMaxValDif[cr];
                    }
                    else
                    {
                        nrOfRaysMaxScaled--;
                    }
                }

                #region find percentiles in histogram
                {
                    centsByRadUnscaled.Sort();
                    int n1 = centsByRadUnscaled.Count;
                    for (int i = 0; i < nr; i++)
                    {
                        // Decile i takes index n1 * (i + 1) / 10 of the sorted list, for example
                        // 2, 4, ... 18 for 20 entries; the list must not be empty.
                        double tmpMax = centsByRadUnscaled[n1 * (i + 1) / (nr + 1)];
                        centsByMax[histIdx / maxvalFloor].Add(tmpMax);
                    }

                    // The pool variable is reused: it takes this level's radii and then the drops.
                    // The drop list then becomes the starting pool for the next level's values.
                    centsByRadUnscaled = radsUnscaled;
                    centsByRadUnscaled.Sort();
                    n1 = centsByRadUnscaled.Count;
                    for (int i = 0; i < nr; i++)
                    {
                        double tmpRad = centsByRadUnscaled[n1 * (i + 1) / (nr + 1)];
                        centsByMax[histIdx / maxvalFloor].Add(tmpRad);
                    }

                    centsByRadUnscaled = centsByRadUnscaled_next;
                    centsByRadUnscaled.Sort();
                    n1 = centsByRadUnscaled.Count;
                    for (int i = 0; i < nr; i++)
                    {
                        double tmpMax = centsByRadUnscaled[n1 * (i + 1) / (nr + 1)];
                        centsByMax[histIdx / maxvalFloor].Add(tmpMax);
                    }
                }
                #endregion
            }

            int n = 3 * nr;
            List<double> percTmp = new List<double>();
            for (int i = 0; i < nrRadiiInHist; i++)
            {
                // Rows with anything other than exactly 27 entries are written as 27 zeros,
                // whether they were never reached or filled at two levels. For example, levels 50
                // and -50 both map to row 0.
                if (centsByMax[i].Count == n)
                {
                    percTmp.AddRange(centsByMax[i]);
                }
                else
                {
                    for (int j = 0; j < n; j++) percTmp.Add(0);
                }
            }

            double[] results = percTmp.ToArray();
            if (results.Length != nrRadiiInHist * n) Console.WriteLine();

            return results;
        }
        //-------------------------------------------------------------------------------------
        private static ImageRWfloat makeRayHistIm2D(IImageVolume16bitSlices im, IntPoint3D seed, double maxRadMM, out double[,] histWeights, out DoublePoint3D cenMean)
        {
            int nrRays = 90; double rayStepSizeMM = 0.5; int clampMaxVal = 900;
            int absMaxVal = 2000;
            // With 20-wide bins the image has 101 value columns (0 to 2000) and 46 threshold rows
            // (0 to 900). These are the sizes that normalizeRadialHist2D and compareRadialHists2D
            // see for every example.
            int maxvalFloor = 20; // maxvalue is rounted down  
            int nrMaxValsInHist = absMaxVal / maxvalFloor + 1;
            int nrRadiiInHist = clampMaxVal / maxvalFloor + 1;
            ImageRWfloat res = new ImageRWfloatSlices(nrMaxValsInHist, nrRadiiInHist, 1, 1, 1, 1);
            // Row 0 of histWeights holds one weight per threshold row. Row 1 holds the running
            // mean of all values sampled up to that level. Rows never reached stay 0.
            histWeights = new double[2, nrRadiiInHist];
            // cenMean is returned in voxel coordinates, which is why callers turn it straight into
            // the next seed.
            cenMean = new DoublePoint3D();
            double weightSum = 0;

            // calculate the direction for each ray - global coordinates in mm units
            DoubleVector3D[] rays = new DoubleVector3D[nrRays];
            for (int r = 0; r < nrRays; r++)
            {
                double alpha = (r / (double)nrRays) * 2 * Math.PI;
                rays[r] = new DoubleVector3D(Math.Sin(alpha) / im.VoxelSizeX,
                                             Math.Cos(alpha) / im.VoxelSizeY,
                                             0);
            }

            DoublePoint3D sMM = new DoublePoint3D(seed);
            int[] rayMaxVal = new int[nrRays];
            int[] rayMaxValDif = new int[nrRays];
            double[] rayRadMM = new double[nrRays];
            int seedValue = im[seed.z, seed.y, seed.x];
            seedValue = Math.Min(clampMaxVal, seedValue);
            int histIdx = seedValue;
            for (int cr = 0; cr < nrRays; cr++) rayMaxVal[cr] = seedValue;
            for (int cr = 0; cr < nrRays; cr++) rayRadMM[cr] = 0;
            double nrOfRaysMaxScaled = nrRays; // nr of rays if scaled to the maximal value of each ray
            double tmpStat = 0;
            double tmpStat2 = 0;
            // Rays are walked as in makeRayHistVector, but thresholds step by 20. For example, a
            // seed of 95 gives levels 75, 55, 35, 15 and -5, and -5 / 20 truncates to row 0.
            while ((histIdx > 0) && (nrOfRaysMaxScaled / nrRays >= 0.5))
            {
                histIdx -= maxvalFloor;
                double radStatUnscaled_Sum = 0;
                DoublePoint3D mTmp = new DoublePoint3D();
                double mWeight = 0;
                for (int cr = 0; cr < nrRays; cr++)
                {
                    if (rayRadMM[cr] > maxRadMM) continue;

                    // Sums the ray end positions from before this level's walk; dividing by
                    // mWeight below gives their mean point.
                    mTmp = mTmp + sMM + rayRadMM[cr] * rays[cr];
                    mWeight++;

                    List<int> centsTmp = new List<int>();
                    List<double> radsTmp = new List<double>();
                    if (rayMaxVal[cr] >= histIdx)
                    {
                        centsTmp.Add(rayMaxVal[cr]);
                        radsTmp.Add(rayRadMM[cr]);
                    }
                    while ((rayMaxVal[cr] >= histIdx) && (rayRadMM[cr] <= maxRadMM))
                    {
                        rayRadMM[cr] += rayStepSizeMM;
                        IntPoint3D aTmpMM = new IntPoint3D(sMM + rayRadMM[cr] * rays[cr]);
                        if (((aTmpMM.x < 0) || (aTmpMM.x >= im.NrOfVoxelsX) ||
                             (aTmpMM.y < 0) || (aTmpMM.y >= im.NrOfVoxelsY)))
                        {
                            rayRadMM[cr] = maxRadMM + 1;
                            break;
                        };
                        int maxVal = Math.Min(absMaxVal, im[aTmpMM.z, aTmpMM.y, aTmpMM.x]);
                        rayMaxValDif[cr] = rayMaxVal[cr] - maxVal;
                        rayMaxVal[cr] = maxVal;
                        tmpStat += maxVal;
                        tmpStat2++;
                        if (rayMaxVal[cr] >= histIdx)
                        {
                            centsTmp.Add(rayMaxVal[cr]);
                            radsTmp.Add(rayRadMM[cr]);
                        }
                    }

                    if (rayRadMM[cr] <= maxRadMM)
                    {
                        for (int h = 0; h < centsTmp.Count; h++)
                        {
                            // Adds the square root of the radius as in makeRayHistVector, with the
                            // column capped at the last index, 100.
                            res[0, histIdx / maxvalFloor, Math.Min(nrMaxValsInHist - 1, centsTmp[h] / maxvalFloor)] += (float)Math.Sqrt(radsTmp[h]);
                        }
                        radStatUnscaled_Sum += rayMaxValDif[cr];
                    }
                    else
                    {
                        nrOfRaysMaxScaled--;
                    }
                }

                #region weight outlying histograms (in the FOV boundary) with 0
                // Weights and the centroid are recorded only while at least half of the rays are
                // still in range. Levels where most rays have hit maxRadMM or the image border
                // keep weight 0.
                if (nrOfRaysMaxScaled / nrRays >= 0.5)
                {
                    if (radStatUnscaled_Sum < 0) Console.WriteLine("??");
                    // A level's weight is the sum of the rays' last-step drops, so rays stopping
                    // on steep falls weigh more than rays that fade out gradually.
                    histWeights[0, histIdx / maxvalFloor] = radStatUnscaled_Sum;
                    // tmpStat and tmpStat2 run across all levels, so this is the mean of every
                    // sample taken so far, not only this level's samples.
                    histWeights[1, histIdx / maxvalFloor] = tmpStat / tmpStat2;
                    if (mWeight > 0) mTmp = mTmp / mWeight;
                    // cenMean becomes a drop-weighted average of the levels' mean ray endpoints.
                    // For example, weights 3 and 1 with mean x = 10 and x = 14 give x = (30 + 14)
                    // / 4 = 11.
                    cenMean = cenMean + radStatUnscaled_Sum * mTmp;
                    weightSum += radStatUnscaled_Sum;
                }
                #endregion weight outlying histograms (in the FOV boundary) with 0
            }
            // Without any positive level weight, cenMean stays at the origin.
            if (weightSum > 0) cenMean = cenMean / weightSum;
            double sumHW = 0;
            for (int i = 0; i < histWeights.GetLength(1); i++) sumHW += histWeights[0, i];
            if (sumHW > 0)
            {
                // Normalised so that the weights of all levels sum to 1 when any weight is
                // positive.
                for (int i = 0; i < histWeights.GetLength(1); i++) histWeights[0, i] = histWeights[0, i] / sumHW;
            }
            // The last row is never reached, because the seed value is capped at 900 and the
            // threshold drops before use, so it copies the row before it. When that row is
            // non-zero, the weights then sum to more than 1.
            histWeights[0, histWeights.GetLength(1) - 1] = histWeights[0, histWeights.GetLength(1) - 2];
            histWeights[1, histWeights.GetLength(1) - 1] = histWeights[1, histWeights.GetLength(1) - 2];

            return res;
        }
        //-------------------------------------------------------------------------------------
        private static ImageRWfloat makeRayHistImLap2D(IImageVolume16bitSlices im, IntPoint3D seed, double maxRadMM, out double[,] histWeights, out DoublePoint3D cenMean)
        {
            int nrRays = 90; double rayStepSizeMM = 0.5; int clampMaxVal = 900;
            int absMaxVal = 2000;
            int maxvalFloor = 20; // maxvalue is rounted down  
            int nrMaxValsInHist = absMaxVal / maxvalFloor + 1;
            int nrRadiiInHist = clampMaxVal / maxvalFloor + 1;
            // Uses the same walk, weights and centroid as makeRayHistIm2D. Layer 0 counts samples,
            // and layer 1 adds Laplacian values instead of square roots of the radius.
            ImageRWfloat res = new ImageRWfloatSlices(nrMaxValsInHist, nrRadiiInHist, 3, 1, 1, 1);
            histWeights = new double[2, nrRadiiInHist];
            cenMean = new DoublePoint3D();
            double weightSum = 0;

            // calculate the direction for each ray - global coordinates in mm units
            DoubleVector3D[] rays = new DoubleVector3D[nrRays];
            for (int r = 0; r < nrRays; r++)
            {
                double alpha = (r / (double)nrRays) * 2 * Math.PI;
                rays[r] = new DoubleVector3D(Math.Sin(alpha) / im.VoxelSizeX,
                                             Math.Cos(alpha) / im.VoxelSizeY,
                                             0);
            }

            DoublePoint3D sMM = new DoublePoint3D(seed);
            int[] rayMaxVal = new int[nrRays];
            int[] rayMaxLapVal = new int[nrRays];
            int[] rayMaxValDif = new int[nrRays];
            double[] rayRadMM = new double[nrRays];
            int seedValue = im[seed.z, seed.y, seed.x];
            seedValue = Math.Min(clampMaxVal, seedValue);
            int histIdx = seedValue;
            for (int cr = 0; cr < nrRays; cr++) rayMaxVal[cr] = seedValue;
            for (int cr = 0; cr < nrRays; cr++) rayRadMM[cr] = 0;
            double nrOfRaysMaxScaled = nrRays; // nr of rays if scaled to the maximal value of each ray
            double tmpStat = 0;
            double tmpStat2 = 0;
            while ((histIdx > 0) && (nrOfRaysMaxScaled / nrRays >= 0.5))
            {
                histIdx -= maxvalFloor;
                double radStatUnscaled_Sum = 0;
                DoublePoint3D mTmp = new DoublePoint3D();
                double mWeight = 0;
                for (int cr = 0; cr < nrRays; cr++)
                {
                    if (rayRadMM[cr] > maxRadMM) continue;

                    mTmp = mTmp + sMM + rayRadMM[cr] * rays[cr];
                    mWeight++;

                    List<int> centsTmp = new List<int>();
                    List<double> radsTmp = new List<double>();
                    if (rayMaxVal[cr] >= histIdx)
                    {
                        centsTmp.Add(rayMaxVal[cr]);
                        radsTmp.Add(rayRadMM[cr]);
                    }
                    while ((rayMaxVal[cr] >= histIdx) && (rayRadMM[cr] <= maxRadMM))
                    {
                        rayRadMM[cr] += rayStepSizeMM;
                        IntPoint3D aTmpMM = new IntPoint3D(sMM + rayRadMM[cr] * rays[cr]);
                        if (((aTmpMM.x < 0) || (aTmpMM.x >= im.NrOfVoxelsX) ||
                             (aTmpMM.y < 0) || (aTmpMM.y >= im.NrOfVoxelsY)))
                        {
                            rayRadMM[cr] = maxRadMM + 1;
                            break;
                        };
                        int maxVal = Math.Min(absMaxVal, im[aTmpMM.z, aTmpMM.y, aTmpMM.x]);
                        rayMaxLapVal[cr] = ImageClasses.ImageVolumeUtilities.GetLaplaceSimpleClamped(im, aTmpMM, absMaxVal);
                        rayMaxValDif[cr] = rayMaxVal[cr] - maxVal;
                        rayMaxVal[cr] = maxVal;
                        tmpStat += maxVal;
                        tmpStat2++;
                        if (rayMaxVal[cr] >= histIdx)
                        {
                            centsTmp.Add(rayMaxVal[cr]);
                            radsTmp.Add(rayRadMM[cr]);
                        }
                    }

                    if (rayRadMM[cr] <= maxRadMM)
                    {
                        for (int h = 0; h < centsTmp.Count; h++)
                        {
                            res[0, histIdx / maxvalFloor, Math.Min(nrMaxValsInHist - 1, centsTmp[h] / maxvalFloor)] += 1;
                            // Every recorded sample of the ray adds the Laplacian from the ray's
                            // last sample, not from its own position.
                            res[1, histIdx / maxvalFloor, Math.Min(nrMaxValsInHist - 1, centsTmp[h] / maxvalFloor)] += rayMaxLapVal[cr];
                        }
                        radStatUnscaled_Sum += rayMaxValDif[cr];
                    }
                    else
                    {
                        nrOfRaysMaxScaled--;
                    }
                }

                #region weight outlying histograms (in the FOV boundary) with 0
                if (nrOfRaysMaxScaled / nrRays >= 0.5)
                {
                    if (radStatUnscaled_Sum < 0) Console.WriteLine("??");
                    histWeights[0, histIdx / maxvalFloor] = radStatUnscaled_Sum;
                    histWeights[1, histIdx / maxvalFloor] = tmpStat / tmpStat2;

                    if (mWeight > 0) mTmp = mTmp / mWeight;
                    cenMean = cenMean + radStatUnscaled_Sum * mTmp;
                    weightSum += radStatUnscaled_Sum;
                }
                #endregion weight outlying histograms (in the FOV boundary) with 0
            }
            if (weightSum > 0) cenMean = cenMean / weightSum;
            double sumHW2 = 0;
            for (int i = 0; i < histWeights.GetLength(1); i++) sumHW2 += histWeights[0, i];
            if (sumHW2 > 0)
            {
                for (int i = 0; i < histWeights.GetLength(1); i++) histWeights[0, i] = histWeights[0, i] / sumHW2;
            }
            histWeights[0, histWeights.GetLength(1) - 1] = histWeights[0, histWeights.GetLength(1) - 2];
            histWeights[1, histWeights.GetLength(1) - 1] = histWeights[1, histWeights.GetLength(1) - 2];

            return res;
        }
        //-------------------------------------------------------------------------------------
        private static ImageRWfloat makeRayHistIm2D_withProbIm(IImageVolume16bitSlices im, IntPoint3D seed, double maxRadMM, out double[,] histWeights, out DoublePoint3D cenMean,
                                                        IImageVolume16bitSlices segIm, ImageRWfloat probIm)
        {
            int nrRays = 90; double rayStepSizeMM = 0.5; int clampMaxVal = 900;
            int absMaxVal = 2000;
            int maxvalFloor = 20; // maxvalue is rounted down  
            int nrMaxValsInHist = absMaxVal / maxvalFloor + 1;
            int nrRadiiInHist = clampMaxVal / maxvalFloor + 1;
            ImageRWfloat res = new ImageRWfloatSlices(nrMaxValsInHist, nrRadiiInHist, 1, 1, 1, 1);
            histWeights = new double[2, nrRadiiInHist];
            cenMean = new DoublePoint3D();
            double weightSum = 0;

            // Every slice of segIm receives a copy of the seed slice of im, capped at 2000, so
            // segIm must be at least as large as im in x and y. Each level's contour is later
            // drawn into the slice whose index is that level's row.
            if (segIm != null)
            {
                for (int z = 0; z < segIm.NrOfVoxelsZ; z++)
                {
                    for (int y = 0; y < im.NrOfVoxelsY; y++)
                    {
                        for (int x = 0; x < im.NrOfVoxelsX; x++)
                        {
                            segIm[z, y, x] = Math.Min(absMaxVal, im[seed.z, y, x]);
                        }
                    }
                }
            }

            // calculate the direction for each ray - global coordinates in mm units
            DoubleVector3D[] rays = new DoubleVector3D[nrRays];
            for (int r = 0; r < nrRays; r++)
            {
                double alpha = (r / (double)nrRays) * 2 * Math.PI;
                rays[r] = new DoubleVector3D(Math.Sin(alpha) / im.VoxelSizeX,
                                             Math.Cos(alpha) / im.VoxelSizeY,
                                             0);

            }

            DoublePoint3D sMM = new DoublePoint3D(seed);
            int[] rayMaxVal = new int[nrRays];
            int[] rayMaxValDif = new int[nrRays];
            double[] rayRadMM = new double[nrRays];
            // Keeps each ray's radius from the latest level at which it was still in range. A ray
            // that left at the first level keeps 0, the seed itself.
            double[] rayRadMMlastValid = new double[nrRays]; // last valid radius (before reaching the FOV boundary)
            int seedValue = im[seed.z, seed.y, seed.x];
            seedValue = Math.Min(clampMaxVal, seedValue);
            int histIdx = seedValue;
            for (int cr = 0; cr < nrRays; cr++) rayMaxVal[cr] = seedValue;
            for (int cr = 0; cr < nrRays; cr++) rayRadMM[cr] = 0;
            double nrOfRaysMaxScaled = nrRays; // nr of rays if scaled to the maximal value of each ray
            double tmpStat = 0;
            double tmpStat2 = 0;
            while ((histIdx > 0) && (nrOfRaysMaxScaled / nrRays >= 0.5))
            {
                histIdx -= maxvalFloor;
                double radStatUnscaled_Sum = 0;
                DoublePoint3D mTmp = new DoublePoint3D();
                double mWeight = 0;
                for (int cr = 0; cr < nrRays; cr++)
                {
                    if (rayRadMM[cr] > maxRadMM) continue;

                    mTmp = mTmp + sMM + rayRadMM[cr] * rays[cr];
                    mWeight++;

                    List<int> centsTmp = new List<int>();
                    List<double> centsTmpRadMM = new List<double>();
                    if (rayMaxVal[cr] >= histIdx)
                    {
                        centsTmp.Add(rayMaxVal[cr]);
                        centsTmpRadMM.Add(rayRadMM[cr]);
                    }
                    while ((rayMaxVal[cr] >= histIdx) && (rayRadMM[cr] <= maxRadMM))
                    {
                        rayRadMM[cr] += rayStepSizeMM;
                        IntPoint3D aTmpMM = new IntPoint3D(sMM + rayRadMM[cr] * rays[cr]);
                        if (((aTmpMM.x < 0) || (aTmpMM.x >= im.NrOfVoxelsX) ||
                             (aTmpMM.y < 0) || (aTmpMM.y >= im.NrOfVoxelsY)))
                        {
                            rayRadMM[cr] = maxRadMM + 1;
                            break;
                        };
                        int maxVal = Math.Min(absMaxVal, im[aTmpMM.z, aTmpMM.y, aTmpMM.x]);
                        rayMaxValDif[cr] = rayMaxVal[cr] - maxVal;
                        rayMaxVal[cr] = maxVal;
                        tmpStat += maxVal;
                        tmpStat2++;
                        if (rayMaxVal[cr] >= histIdx)
                        {
                            centsTmp.Add(rayMaxVal[cr]);
                            centsTmpRadMM.Add(rayRadMM[cr]);
                        }
                    }

                    if (rayRadMM[cr] <= maxRadMM)
                    {
                        for (int h = 0; h < centsTmp.Count; h++)
                        {
                            res[0, histIdx / maxvalFloor, Math.Min(nrMaxValsInHist - 1, centsTmp[h] / maxvalFloor)] += (float)Math.Sqrt(centsTmpRadMM[h]);
                        }
                        radStatUnscaled_Sum += rayMaxValDif[cr];
                    }
                    else
                    {
                        nrOfRaysMaxScaled--;
                    }
                }

                #region weight outlying histograms (in the FOV boundary) with 0
                if (nrOfRaysMaxScaled / nrRays >= 0.5)
                {
                    if (radStatUnscaled_Sum < 0) Console.WriteLine("??");
                    histWeights[0, histIdx / maxvalFloor] = radStatUnscaled_Sum;
                    histWeights[1, histIdx / maxvalFloor] = tmpStat / tmpStat2;
                    if (mWeight > 0) mTmp = mTmp / mWeight;
                    cenMean = cenMean + radStatUnscaled_Sum * mTmp;
                    weightSum += radStatUnscaled_Sum;
                }
                #endregion weight outlying histograms (in the FOV boundary) with 0

                #region draw probability image outlining the lesion
                // The contour uses the ray radii as they stand after this level's walk.
                if (segIm != null)
                {
                    // for point out of range take the last valid point
                    for (int i = 0; i < nrRays; i++)
                    {
                        if (rayRadMM[i] <= maxRadMM)
                        {
                            rayRadMMlastValid[i] = rayRadMM[i];
                        }
                    }
                    // draw lines between neighbouring ray points
                    for (int i = 0; i < nrRays; i++)
                    {
                        DoublePoint3D pointA = sMM + rayRadMM[i] * rays[i];
                        if (rayRadMM[i] > maxRadMM) pointA = sMM + rayRadMMlastValid[i] * rays[i];

                        int iNext = (i + 1) % nrRays;
                        DoublePoint3D pointB = sMM + rayRadMM[iNext] * rays[iNext];
                        if (rayRadMM[iNext] > maxRadMM) pointB = sMM + rayRadMMlastValid[iNext] * rays[iNext];
                        // The threshold index is the slice. With 20-wide bins it reaches at most
                        // 44, so segIm needs at least 45 slices.
                        drawLine(segIm, pointA, pointB, histIdx / maxvalFloor);
                    }

                    // histWeights still holds the raw drop sum here, because normalisation happens
                    // after the loop. Only levels with a positive sum are added to probIm, with
                    // that sum as the fill value. probIm needs at least two slices.
                    if (histWeights[0, histIdx / maxvalFloor] > 0)
                    {
                        fillShape(probIm, sMM, (float)histWeights[0, histIdx / maxvalFloor], nrRays, maxRadMM, rayRadMM, rayRadMMlastValid, rays);
                    }
                }
                #endregion draw probability image outlining the lesion
            }
            if (weightSum > 0) cenMean = cenMean / weightSum;
            double sumHW2 = 0;
            for (int i = 0; i < histWeights.GetLength(1); i++) sumHW2 += histWeights[0, i];
            if (sumHW2 > 0)
            {
                for (int i = 0; i < histWeights.GetLength(1); i++) histWeights[0, i] = histWeights[0, i] / sumHW2;
            }
            histWeights[0, histWeights.GetLength(1) - 1] = histWeights[0, histWeights.GetLength(1) - 2];
            histWeights[1, histWeights.GetLength(1) - 1] = histWeights[1, histWeights.GetLength(1) - 2];

            return res;
        }
        //-------------------------------------------------------------------------------------
        private static void fillShapeXY(ImageRWfloat probIm, DoublePoint3D s, float fillVal, int nRays, double maxRadMM,
                                            double[] radMM, double[] radMMlastValid, DoubleVector3D[] rays)
        {
            // Slice 1 is scratch space: it is cleared, the polygon through the ray ends is drawn
            // on it, the inside is flood-filled from the seed, and the result is added to slice 0.
            int z = 1;
            {
                for (int y = 0; y < probIm.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < probIm.NrOfVoxelsX; x++)
                    {
                        probIm[z, y, x] = 0;
                    }
                }
            }

            // The fill value is at least 1 because the flood fill treats 0 as unvisited; with 0 it
            // would keep pushing the same pixels.
            fillVal = Math.Max(1, fillVal);
            for (int r = 0; r < nRays; r++)
            {
                DoublePoint3D pointA = s + radMM[r] * rays[r];
                if (radMM[r] > maxRadMM) pointA = s + radMMlastValid[r] * rays[r];

                int rNext = (r + 1) % nRays;
                DoublePoint3D pointB = s + radMM[rNext] * rays[rNext];
                if (radMM[rNext] > maxRadMM) pointB = s + radMMlastValid[rNext] * rays[rNext];
                drawLine(probIm, pointA, pointB, z, fillVal);
            }

            IntPoint2D seed = new IntPoint2D(s.x, s.y);
            Stack<IntPoint2D> stack = new Stack<IntPoint2D>();
            // Runs a 4-neighbour flood fill with an explicit stack, bounded by the drawn outline,
            // which must enclose the seed without gaps. The seed pixel itself is only filled when
            // a neighbour pushes back to it.
            stack.Push(seed);
            while (stack.Count > 0)
            {
                seed = stack.Pop();
                IntPoint2D w = seed; // move coordinate left
                w.y--;
                if ((w.y >= 0) && (probIm[z, w.y, w.x] == 0)) { probIm[z, w.y, w.x] = fillVal; stack.Push(w); }
                w.y += 2; // move coordinate right
                if ((w.y < probIm.NrOfVoxelsY) && (probIm[z, w.y, w.x] == 0)) { probIm[z, w.y, w.x] = fillVal; stack.Push(w); }

                w.y--; // move coordinate up
                w.x--;
                if ((w.x >= 0) && (probIm[z, w.y, w.x] == 0)) { probIm[z, w.y, w.x] = fillVal; stack.Push(w); }
                w.x += 2; // move coordinate down
                if ((w.x < probIm.NrOfVoxelsX) && (probIm[z, w.y, w.x] == 0)) { probIm[z, w.y, w.x] = fillVal; stack.Push(w); }
                w.x--;
            }

            // Adds the filled shape to slice 0, which accumulates across calls.
            for (int y = 0; y < probIm.NrOfVoxelsY; y++)
            {
                for (int x = 0; x < probIm.NrOfVoxelsX; x++)
                {
                    probIm[0, y, x] = probIm[0, y, x] + probIm[z, y, x];
                }
            }
        }
        //-------------------------------------------------------------------------------------
        private static void fillShape(ImageRWfloat probIm, DoublePoint3D s, float fillVal, int nRays, double maxRadMM, 
                                            double[] radMM, double[] radMMlastValid, DoubleVector3D[] rays)
        {
            int z = 1;
            // Fills the triangle between the seed and each pair of neighbouring ray ends by
            // drawing lines from the seed to points 0.25 apart along the edge between them.
            for (int r = 0; r < nRays; r++)
            {
                DoublePoint3D pointA = s + radMM[r] * rays[r];
                if (radMM[r] > maxRadMM) pointA = s + radMMlastValid[r] * rays[r];

                int rNext = (r + 1) % nRays;
                DoublePoint3D pointB = s + radMM[rNext] * rays[rNext];
                if (radMM[rNext] > maxRadMM) pointB = s + radMMlastValid[rNext] * rays[rNext];
                drawStarLines(probIm, s, pointA, pointB, z, fillVal);
            }

            // melting sum
            for (int y = 0; y < probIm.NrOfVoxelsY; y++)
            {
                // Pixels covered by several triangles hold fillVal only once in slice 1, so each
                // covered pixel adds fillVal exactly once to slice 0.
                for (int x = 0; x < probIm.NrOfVoxelsX; x++)
                {
                    probIm[0, y, x] = probIm[0, y, x] + probIm[z, y, x];
                }
            }

            // clear z level
            for (int y = 0; y < probIm.NrOfVoxelsY; y++)
            {
                // Clearing slice 1 leaves it empty for the next call.
                for (int x = 0; x < probIm.NrOfVoxelsX; x++)
                {
                    probIm[z, y, x] = 0;
                }
            }
        }
        //-------------------------------------------------------------------------------------
        private static void drawLine(IImageVolume16bitSlices segIm, DoublePoint3D p1, DoublePoint3D p0, int z)
        {
            // Steps from p0 toward p1 every 0.25, starting at p0, and sets each pixel inside the
            // slice to 0. The points are read as voxel coordinates, and their z is replaced by the
            // given slice index.
            DoubleVector3D dir = (p1 - p0).Normalized();
            double totalLen = (p1 - p0).Length();
            for (double len = 0; len <= totalLen; len += 0.25)
            {
                DoublePoint3D p = new DoublePoint3D(p0 + len * dir);
                IntPoint3D pi = new IntPoint3D(p.x, p.y, 0);
                if ((pi.x >= 0) && (pi.x < segIm.NrOfVoxelsX) && (pi.y >= 0) && (pi.y < segIm.NrOfVoxelsY))
                {
                    segIm[z, pi.y, pi.x] = 0;
                }
            }
        }
        //-------------------------------------------------------------------------------------
        private static void drawLine(ImageRWfloat floatIm, DoublePoint3D p1, DoublePoint3D p0, int z, float fillVal)
        {
            DoubleVector3D dir = (p1 - p0).Normalized();
            double totalLen = (p1 - p0).Length();
            // Uses the same walk as the other drawLine but writes fillVal into the float image.
            for (double len = 0; len <= totalLen; len += 0.25)
            {
                DoublePoint3D p = new DoublePoint3D(p0 + len * dir);
                IntPoint3D pi = new IntPoint3D(p.x, p.y, 0);
                if ((pi.x >= 0) && (pi.x < floatIm.NrOfVoxelsX) && (pi.y >= 0) && (pi.y < floatIm.NrOfVoxelsY))
                {
                    floatIm[z, pi.y, pi.x] = fillVal;
                }
            }
        }
        //-------------------------------------------------------------------------------------
        private static void drawStarLines(ImageRWfloat floatIm, DoublePoint3D s, DoublePoint3D p1, DoublePoint3D p0, int z, float fillVal)
        {
            // Walks the edge from p0 to p1; for each point inside the image it draws a line
            // starting at s and ending at that point.
            DoubleVector3D dir = (p1 - p0).Normalized();
            double totalLen = (p1 - p0).Length();
            for (double len = 0; len <= totalLen; len += 0.25)
            {
                DoublePoint3D p = new DoublePoint3D(p0 + len * dir);
                IntPoint3D pi = new IntPoint3D(p.x, p.y, 0);
                if ((pi.x >= 0) && (pi.x < floatIm.NrOfVoxelsX) && (pi.y >= 0) && (pi.y < floatIm.NrOfVoxelsY))
                {
                    drawLine(floatIm, p, s, z, fillVal);
                }
            }
        }
        //-------------------------------------------------------------------------------------
        private static void saveHistWeights(double[,] histWeights, string outFilename)
        {
            // Deletes the file first because OpenWrite does not truncate. It then writes one line
            // per threshold row: the row index, the normalised weight and the running mean value.
            FileInfo fi = new FileInfo(outFilename);
            if (fi.Exists) fi.Delete();
            StreamWriter writer = new StreamWriter(new FileInfo(outFilename).OpenWrite());
            for (int i = 0; i < histWeights.GetLength(1); i++)
            {
                writer.Write("{0} \t  {1} \t  {2} \t", i, histWeights[0, i], histWeights[1, i]);
                writer.WriteLine();
            }
            writer.Close();
        }
    }
 }
