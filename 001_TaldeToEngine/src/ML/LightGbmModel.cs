/*
 * Reads a LightGBM text model line by line into per-tree arrays. It scores one feature vector by
 * walking every tree and applying a sigmoid to the summed leaf values. From the header, Parse
 * keeps max_feature_idx and feature_names; inside tree blocks it keeps the six arrays a walk needs
 * and ignores every other key. PredictBinary indexes features by the split indices stored in the
 * trees, so the span must be longer than every index used.
 */
using System;
using System.Globalization;
using System.IO;
using System.Collections.Generic;

namespace TaldeTo.Engine.ML;

/// <summary>
/// LightGBM 텍스트 모델 파서 + 추론 — num_class=1 (이진분류) 모델 전용.
/// </summary>
public sealed class LightGbmModel
{
    /// <summary>
    /// Parallel arrays indexed by internal node, except LeafValue, which is indexed by leaf number.
    /// </summary>
    private sealed class Tree
    {
        public required int[] SplitFeature;
        public required double[] Threshold;
        public required int[] DecisionType;
        public required int[] LeftChild;
        public required int[] RightChild;
        public required double[] LeafValue;
    }

    private readonly List<Tree> _trees;

    /// <summary>max_feature_idx + 1.</summary>
    public int FeatureCount { get; }
    public IReadOnlyList<string> FeatureNames { get; }

    private LightGbmModel(List<Tree> trees, int featureCount, string[] featureNames)
    {
        _trees = trees;
        FeatureCount = featureCount;
        FeatureNames = featureNames;
    }

    public static LightGbmModel LoadFromFile(string path) => Parse(File.ReadAllLines(path));

    public static LightGbmModel Parse(string[] lines)
    {
        int featureCount = 0;
        string[] featureNames = Array.Empty<string>();
        var trees = new List<Tree>();
        int[]? splitFeature = null, decisionType = null, leftChild = null, rightChild = null;
        double[]? threshold = null, leafValue = null;
        // Header keys are read only outside a tree block, and tree keys only inside one.
        bool inTree = false;

        void Flush()
        {
            // A tree is kept only when all six arrays were seen, so an incomplete block is
            // dropped. The arrays are reset in either case so that no values carry into the next
            // tree.
            if (inTree && splitFeature != null && threshold != null && decisionType != null &&
                leftChild != null && rightChild != null && leafValue != null)
            {
                trees.Add(new Tree
                {
                    SplitFeature = splitFeature,
                    Threshold = threshold,
                    DecisionType = decisionType,
                    LeftChild = leftChild,
                    RightChild = rightChild,
                    LeafValue = leafValue
                });
            }
            splitFeature = null; threshold = null; decisionType = null;
            leftChild = null; rightChild = null; leafValue = null;
        }

        foreach (string raw in lines)
        {
            string line = raw.Trim();
            // Each Tree= header closes the previous block.
            if (line.StartsWith("Tree=", StringComparison.Ordinal)) { Flush(); inTree = true; continue; }
            if (line.StartsWith("end of trees", StringComparison.Ordinal)) { Flush(); inTree = false; continue; }

            int eq = line.IndexOf('=');
            // Skips lines with no '=' or with '=' as the first character.
            if (eq <= 0) continue;
            string key = line[..eq];
            string val = line[(eq + 1)..];

            if (!inTree)
            {
                // The feature count is the maximum index plus one: max_feature_idx=25 gives 26.
                if (key == "max_feature_idx") featureCount = int.Parse(val, CultureInfo.InvariantCulture) + 1;
                else if (key == "feature_names") featureNames = val.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                continue;
            }

            switch (key)
            {
                case "split_feature": splitFeature = ParseInts(val); break;
                case "threshold": threshold = ParseDoubles(val); break;
                case "decision_type": decisionType = ParseInts(val); break;
                case "left_child": leftChild = ParseInts(val); break;
                case "right_child": rightChild = ParseInts(val); break;
                case "leaf_value": leafValue = ParseDoubles(val); break;
            }
        }
        // Closes the last block when the text lacks an end-of-trees line.
        Flush();

        if (trees.Count == 0) throw new InvalidDataException("LightGBM 모델 텍스트에서 트리를 찾지 못했습니다");
        return new LightGbmModel(trees, featureCount, featureNames);
    }

    /// <summary>
    /// 단일 샘플 확률 — 트리 순서대로 리프 값을 double 로 누산한 뒤 sigmoid.
    /// NaN 입력은 decision_type 의 default_left 비트(2)를 따른다.
    /// </summary>
    public double PredictBinary(ReadOnlySpan<double> features)
    {
        double sum = 0.0;
        foreach (Tree t in _trees)
        {
            // A tree with no splits is a single leaf and adds its value directly.
            if (t.SplitFeature.Length == 0) { sum += t.LeafValue[0]; continue; }
            int node = 0;
            while (true)
            {
                double v = features[t.SplitFeature[node]];
                int dt = t.DecisionType[node];
                // Only bit 2 of decision_type is read, and a NaN goes left when it is set. Other
                // values go left when they are at or below the threshold.
                bool left = double.IsNaN(v)
                    ? (dt & 2) != 0          // NaN -> default_left
                    : v <= t.Threshold[node];
                int next = left ? t.LeftChild[node] : t.RightChild[node];
                // Negative child ids encode leaves as a bitwise complement: -1 is leaf 0 and -3 is
                // leaf 2.
                if (next < 0) { sum += t.LeafValue[~next]; break; }
                node = next;
            }
        }
        // Logistic of the raw score: a sum of 0 gives 0.5, and a sum of 2 gives about 0.88.
        return 1.0 / (1.0 + Math.Exp(-sum));
    }

    private static int[] ParseInts(string s)
    {
        string[] parts = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var arr = new int[parts.Length];
        // The invariant culture makes '.' the decimal point whatever the locale. A bad token
        // throws FormatException, which AutopilotGate.TryFile turns into null.
        for (int i = 0; i < parts.Length; i++) arr[i] = int.Parse(parts[i], CultureInfo.InvariantCulture);
        return arr;
    }

    private static double[] ParseDoubles(string s)
    {
        string[] parts = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var arr = new double[parts.Length];
        for (int i = 0; i < parts.Length; i++) arr[i] = double.Parse(parts[i], CultureInfo.InvariantCulture);
        return arr;
    }
}
