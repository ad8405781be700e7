using System;

namespace TaldeTo.Engine.Market;

/// <summary>
/// Factor × time grid as named contiguous double columns. Column order is
/// <see cref="FactorIndex"/>; rows are time. Capacity is fixed up front (one day's
/// session) — no growth on the hot path.
/// <para>Values are raw upstream numbers: prices stay ×100, times stay
/// time×100 + ms, tick volumes negative — the layouts hold verbatim. Strings never
/// enter; symbols are coded by the caller.</para>
/// </summary>
public sealed class TickSeries
{
    /// <summary>
    /// Columns stay null until set or first read, so unused factors cost no memory.
    /// </summary>
    readonly double[][] _cols; // [factor] -> [rows], null until set

    public int Rows { get; }
    public int Factors { get; }

    public TickSeries(int rows, int factors)
    {
        Rows = rows; Factors = factors;
        _cols = new double[factors][];
    }

    /// <summary>Assigns a column zero-copy (the loader produces columns whole).</summary>
    public void SetColumn(int index, double[] values)
    {
        // Rejects any column whose length differs from Rows, since every row index assumes that
        // exact length.
        if (values.Length != Rows)
            throw new ArgumentException($"column {index}: length {values.Length} != rows {Rows}");
        // Stores the caller's array itself; later writes by either side are visible to both.
        _cols[index] = values;
    }

    /// <summary>
    /// Lazily allocates a zeroed column on first access, so reading an unset factor yields 0, not
    /// an error.
    /// </summary>
    public double[] Col(int index) => _cols[index] ?? (_cols[index] = new double[Rows]);

    /// <summary>Live prefix slice ending at <paramref name="endInclusive"/> (no copy).</summary>
    public ReadOnlySpan<double> ColSlice(int index, int endInclusive) =>
        Col(index).AsSpan(0, endInclusive + 1);

    /// <summary>
    /// Reading an unset column allocates it as a side effect.
    /// </summary>
    public double At(int row, int index) => Col(index)[row];

    /// <summary>Copy the last <paramref name="keep"/> rows of every column from
    /// <c>src[srcRows-keep..srcRows)</c> to <c>this[0..keep)</c> — the day-roll
    /// keep-on-roll. Columns unset in the source are skipped.</summary>
    public void CopyTailFrom(TickSeries src, int srcRows, int keep)
    {
        // Silently does nothing on a non-positive keep or on a keep larger than either table.
        if (keep <= 0 || keep > srcRows || keep > Rows) return;
        for (int f = 0; f < Factors && f < src.Factors; f++)
        {
            var s = src._cols[f];
            if (s == null) continue;
            // Destination columns are created if needed; source columns left null are never
            // allocated by this copy.
            Array.Copy(s, srcRows - keep, Col(f), 0, keep);
        }
    }
}
