/*
 * Fixed-size ring buffer holding the last maxlen book snapshots of one code. Each row stores
 * price, imbalance, volumes and weighted depth, plus per-level prices and quantities. Append
 * overwrites the oldest row once the buffer is full. Every Get method builds a new array in
 * oldest-first order, so callers can keep or change the result without affecting the buffer.
 */
namespace TaldeTo.Engine.Analyzers.Microstructure;

/// <summary>
/// (maxlen, levels) 스냅샷을 담는 원형 버퍼.
///  · _ptr: 다음에 쓸 인덱스
///  · _count: 현재까지 저장된 스냅샷 수 (최대 maxlen)
/// Get*Array 는 시간 순서로 재배열한 사본을 반환합니다.
/// </summary>
public sealed class HistoryBuffer
{
    private readonly int _maxlen;
    private readonly int _levels;
    private int _ptr;
    private int _count;

    // 1D (maxlen)
    private readonly double[] _currPrice;
    private readonly double[] _imbalance;
    private readonly double[] _buyVolume;
    private readonly double[] _sellVolume;
    private readonly double[] _totalVolume;
    private readonly double[] _weightedDepth;
    // 2D (maxlen x levels)
    private readonly double[,] _askPrices;
    private readonly double[,] _bidPrices;
    private readonly double[,] _askQtys;
    private readonly double[,] _bidQtys;

    public int Count => _count;

    /// <summary>
    /// maxlen must be positive, because Append takes the write position modulo maxlen. All arrays
    /// are allocated once here and reused for the buffer's lifetime.
    /// </summary>
    public HistoryBuffer(int maxlen, int levels = 5)
    {
        _maxlen = maxlen;
        _levels = levels;
        _currPrice = new double[maxlen];
        _imbalance = new double[maxlen];
        _buyVolume = new double[maxlen];
        _sellVolume = new double[maxlen];
        _totalVolume = new double[maxlen];
        _weightedDepth = new double[maxlen];
        _askPrices = new double[maxlen, levels];
        _bidPrices = new double[maxlen, levels];
        _askQtys = new double[maxlen, levels];
        _bidQtys = new double[maxlen, levels];
    }

    public void Append(double currPrice, double imbalance, double buyVolume, double sellVolume,
        double totalVolume, double weightedDepthRatio,
        ReadOnlySpan<double> askPrices, ReadOnlySpan<double> bidPrices,
        ReadOnlySpan<double> askQtys, ReadOnlySpan<double> bidQtys)
    {
        int p = _ptr;
        _currPrice[p] = currPrice;
        _imbalance[p] = imbalance;
        _buyVolume[p] = buyVolume;
        _sellVolume[p] = sellVolume;
        _totalVolume[p] = totalVolume;
        _weightedDepth[p] = weightedDepthRatio;
        // Each span must hold at least levels entries, and only the first levels values are
        // copied.
        for (int i = 0; i < _levels; i++)
        {
            _askPrices[p, i] = askPrices[i];
            _bidPrices[p, i] = bidPrices[i];
            _askQtys[p, i] = askQtys[i];
            _bidQtys[p, i] = bidQtys[i];
        }
        // Example with maxlen 4: after six appends, _ptr is 2 and _count stays 4, so rows sit at
        // indexes 2, 3, 0, 1 from oldest to newest.
        _ptr = (_ptr + 1) % _maxlen;
        if (_count < _maxlen) _count++;
    }

    public double[] GetPricesArray() => Rotate(_currPrice);
    public double[] GetVolumesArray() => Rotate(_totalVolume);
    public double[] GetImbalanceArray() => Rotate(_imbalance);

    public (double[,] AskQtys, double[,] BidQtys) GetQtysArrays()
        => (Rotate2(_askQtys), Rotate2(_bidQtys));

    public (double[,] AskPrices, double[,] BidPrices) GetPricesArrays()
        => (Rotate2(_askPrices), Rotate2(_bidPrices));

    private double[] Rotate(double[] src)
    {
        var dst = new double[_count];
        // Before the first wrap, _ptr equals _count, so the data already starts at index 0.
        if (_count < _maxlen)
        {
            // 버퍼가 차지 않은 상태: [0, count) 가 시간 순서
            Array.Copy(src, dst, _count);
            return dst;
        }
        // _ptr = 가장 오래된 원소의 인덱스 → _ptr..end, 0.._ptr 순서로
        Array.Copy(src, _ptr, dst, 0, _maxlen - _ptr);
        Array.Copy(src, 0, dst, _maxlen - _ptr, _ptr);
        return dst;
    }

    private double[,] Rotate2(double[,] src)
    {
        var dst = new double[_count, _levels];
        for (int r = 0; r < _count; r++)
        {
            // Same oldest-first mapping as Rotate, row by row. With maxlen 4 and _ptr 2, output
            // row 0 reads stored row 2 and row 3 reads stored row 1.
            int s = _count < _maxlen ? r : (_ptr + r) % _maxlen;
            for (int c = 0; c < _levels; c++)
                dst[r, c] = src[s, c];
        }
        return dst;
    }
}
