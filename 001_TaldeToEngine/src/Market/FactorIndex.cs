using System;
using System.Collections.Generic;

namespace TaldeTo.Engine.Market;

/// <summary>팩터 스냅샷 헤더의 이름→열 index (한국어 원키와 영문 정식명 모두 조회).</summary>
public sealed class FactorIndex
{
    private readonly Dictionary<string, int> _map;

    public FactorIndex(IReadOnlyDictionary<string, int> map)
    {
        // Copies the map so later aliases never change the caller's dictionary.
        _map = new Dictionary<string, int>(map);
        AddCanonicalAliases();
    }

    public FactorIndex(IReadOnlyList<string> factors)
    {
        _map = new Dictionary<string, int>(factors.Count);
        // Duplicate names keep the last column.
        for (int i = 0; i < factors.Count; i++) _map[factors[i]] = i;
        AddCanonicalAliases();
    }

    // 전략 코드는 영문 정식명으로 조회하고 원본 키는 한글일 수 있으므로, 없는 영문 별칭을 추가한다
    private void AddCanonicalAliases()
    {
        List<(string En, int Col)>? add = null;
        // Aliases are collected first and added after the loop, because changing a Dictionary
        // during enumeration throws.
        foreach (var (k, c) in _map)
            if (FactorNameMap.KrToEn.TryGetValue(k, out string? en) && !_map.ContainsKey(en))
                (add ??= new List<(string, int)>()).Add((en, c));
        if (add != null)
            foreach (var (en, c) in add) _map[en] = c;
    }

    /// <summary>
    /// An unknown name throws KeyNotFoundException; call Contains first.
    /// </summary>
    public int this[string name] => _map[name];
    public bool Contains(string name) => _map.ContainsKey(name);
    public int Count => _map.Count;
}
