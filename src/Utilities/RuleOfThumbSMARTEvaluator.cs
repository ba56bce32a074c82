/*
 * Reads "level;expression" rules from a text file, then for one drive evaluates each rule with
 * NCalc. In the rules, [Sxx] is a SMART raw value, and PowerOnHours and Temperature are passed in.
 * CreateExpression supplies the same [Sxx] lookup to the machine-learning evaluator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NCalc;

namespace RenleRo.Utilities;

// HDD の劣化度（1～5）を経験則から求める。規則は1行に「劣化度;NCalc の式」で、真になった最も高い劣化度を返す
internal class RuleOfThumbSMARTEvaluator
{
    private readonly List<(int level, string expression)> rules = [];

    // rulesPath が "" の場合は exe の横の Resources/RuleOfThumb.txt
    public RuleOfThumbSMARTEvaluator(string rulesPath)
    {
        foreach (string line in File.ReadAllLines(rulesPath == "" ? DefaultFilePath("RuleOfThumb.txt") : rulesPath))
        {
            // Blank lines and lines starting with '#' are skipped; a '#' after leading spaces does
            // not count.
            if (line.Trim() == "" || line.StartsWith('#')) continue;
            // Split at the first ';' only, so an expression may itself contain ';'; every
            // remaining line needs a ';' after its level.
            string[] rule = line.Split(';', 2);
            rules.Add((int.Parse(rule[0]), rule[1]));
        }
    }

    /// <summary>
    /// Used by both HDD evaluators for their default files.
    /// </summary>
    internal static string DefaultFilePath(string name) => Path.Combine(Initializer.GetDDPExeDirPath(), "Resources", name);

    // 式の中の [Sxx] は S.M.A.R.T. の ID xx（16進）の生の値。ドライブにない ID は 0
    internal static Expression CreateExpression(string expressionText, List<CDIParser.SMARTEntry> entries)
    {
        var expression = new Expression(expressionText);
        expression.EvaluateParameter += (name, args) =>
        {
            // Only three-character names starting with 'S' are handled here; other names are left
            // to the expression's Parameters.
            if (name.Length == 3 && name[0] == 'S')
            {
                // Example: [S05] looks up ID "05", and [Sc5] matches "C5" because case is ignored;
                // the ulong raw value becomes a double.
                args.Result = (double)(entries.Find(entry => entry.Id.Equals(name[1..], StringComparison.OrdinalIgnoreCase))?.RawValue ?? 0);
            }
        };
        return expression;
    }

    public int Evaluate(List<CDIParser.SMARTEntry> entries, ulong powerOnHours, ulong temperature)
    {
        int level = 1;
        foreach ((int ruleLevel, string expressionText) in rules)
        {
            Expression expression = CreateExpression(expressionText, entries);
            expression.Parameters["PowerOnHours"] = (double)powerOnHours;
            expression.Parameters["Temperature"] = (double)temperature;
            // Levels not above the current one are skipped without evaluation, and a non-bool
            // result counts as false; with rules 3 true, 5 false and 2 true, the result is 3 in
            // any order.
            if (ruleLevel > level && expression.Evaluate() is true)
            {
                level = ruleLevel;
            }
        }
        return level;
    }
}
