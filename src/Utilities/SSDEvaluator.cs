/*
 * Maps an SSD health percentage to a level, where a lower health gives a higher level.
 */
namespace RenleRo.Utilities;

// SSD の劣化度（1～5）をヘルスステータス（%）から求める
internal class SSDEvaluator
{
    /// <summary>
    /// Example: 80 gives 1, 50 gives 2, and 9 or any negative value gives 5.
    /// </summary>
    public int Evaluate(int healthPercent) => healthPercent switch
    {
        >= 75 => 1,
        >= 50 => 2,
        >= 25 => 3,
        >= 10 => 4,
        _ => 5,
    };
}
