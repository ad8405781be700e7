namespace TaldeTo.Engine.Analyzers.Microstructure;

/// <summary>
/// 微结构检测结果状态。
/// 包含：盘口深度、挂单撤单、大单拆分、价格冲击等分析结果。
/// </summary>
public sealed class MicroState
{
    // [计算字段]

    /// <summary>当前价格。</summary>
    public double CurrPrice;
    
    /// <summary>总卖单量。</summary>
    public double TotalAskQty;
    
    /// <summary>总买单量。</summary>
    public double TotalBidQty;
    
    /// <summary>深度比率：卖单量/买单量，大于1表示卖压更大。</summary>
    public double DepthRatio;
    
    /// <summary>加权深度比率：近端挂单权重更大。</summary>
    public double WeightedDepthRatio;
    
    /// <summary>不平衡度：买单相对于总买卖单的比率，大于0.5表示买压更大。</summary>
    public double Imbalance;
    
    /// <summary>卖单集中度（赫芬达尔指数）：越高表示越集中。</summary>
    public double AskConcentration;
    
    /// <summary>买单集中度（赫芬达尔指数）：越高表示越集中。</summary>
    public double BidConcentration;
    
    /// <summary>不平衡度趋势：正值表示买压增强。</summary>
    public double ImbalanceTrend;
    
    /// <summary>压力方向：基于不平衡度判断的买卖压力方向。</summary>
    public double PressureLevel;

    // [异常信号]

    /// <summary>层叠挂单异常：(方向 0=卖/1=买, 异常档位数, 大单变化数, 置信度) 异常层叠挂单列表。</summary>
    public System.Collections.Generic.List<(int Side, int Layer, int Change, double Conf)> Layering = new();
    
    /// <summary>拉砸异常：(价格变化%, 量能比, 置信度) 异常拉砸价格波动列表。</summary>
    public System.Collections.Generic.List<(double PriceChange, double VolRate, double Conf)> PumpDump = new();
    
    /// <summary>冰山订单异常：(方向, 档位, 挂单量, 重复次数, 置信度, 风险) 异常冰山订单列表。</summary>
    public System.Collections.Generic.List<(string Side, int Level, double OrderQty, int RepCount, double Confidence, double Risk)> Iceberg = new();
    
    /// <summary>止损狙杀异常：(快照位置, 价格下跌%, 量能比, 置信度, 风险, 反弹 0/1) 异常止损狙杀列表。</summary>
    public System.Collections.Generic.List<(int Idx, double PriceDrop, double VolRate, double Conf, double Risk, int Rebound)> StopHunt = new();

    // [综合评估]

    /// <summary>总信号数。</summary>
    public int TotalSignals;
    
    /// <summary>最大置信度：所有异常信号中的最高置信度。</summary>
    public double MaxConfidence;
    
    /// <summary>总风险值：综合风险评分。</summary>
    public double TotalRisk;
    
    /// <summary>风险等级：HIGH/MEDIUM/LOW。</summary>
    public string RiskLevel = "LOW";
}
