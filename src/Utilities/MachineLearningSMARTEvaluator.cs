/*
 * Turns a drive's SMART entries into a level by evaluating the model expression with the same
 * [Sxx] lookup as the rule-of-thumb evaluator, then counting the thresholds the result reaches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace RenleRo.Utilities;

// HDD の劣化度（1～5）を学習済みのロジスティックモデルから求める
// モデルは [Sxx] を使う NCalc の式で故障確率を返し、しきい値ファイルは昇順の確率4つ（1行に1つ）
internal class MachineLearningSMARTEvaluator
{
    private readonly string model;
    private readonly double[] thresholds;

    // "" の場合は経験則の規則と同じ場所の MLModel.txt と MLThresholds.txt
    public MachineLearningSMARTEvaluator(string modelPath, string thresholdsPath)
    {
        model = File.ReadAllText(modelPath == "" ? RuleOfThumbSMARTEvaluator.DefaultFilePath("MLModel.txt") : modelPath);
        // Blank lines are skipped, and the numbers parse with a dot separator whatever the system
        // culture.
        thresholds = File.ReadAllLines(thresholdsPath == "" ? RuleOfThumbSMARTEvaluator.DefaultFilePath("MLThresholds.txt") : thresholdsPath)
            .Where(line => line.Trim() != "")
            .Select(line => double.Parse(line, CultureInfo.InvariantCulture))
            .ToArray();
    }

    // 1 に、故障確率が達したしきい値の数を足したもの
    public int Evaluate(List<CDIParser.SMARTEntry> entries)
    {
        double probability = Convert.ToDouble(RuleOfThumbSMARTEvaluator.CreateExpression(model, entries).Evaluate(), CultureInfo.InvariantCulture);
        // Example: thresholds 0.1, 0.3, 0.5 and 0.7 with probability 0.4 reach two, giving 3; the
        // order of the thresholds does not change the count.
        return 1 + thresholds.Count(threshold => probability >= threshold);
    }
}
