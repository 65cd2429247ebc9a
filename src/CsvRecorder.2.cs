namespace Collect
{
    /// <summary>CSV 导出格式。</summary>
    public enum CsvFormat
    {
        /// <summary>
        /// The numeric values are explicit, so stored settings keep their meaning if members are
        /// reordered.
        /// </summary>
        Simple = 0,
        Detailed = 1
    }

    /// <summary>
    /// 采样值单位。
    /// </summary>
    public enum SampleUnit
    {
        /// <summary>
        /// Explicit numeric values, kept stable for the same reason as CsvFormat.
        /// </summary>
        Raw = 0,
        G = 1,
        Mps2 = 2
    }
}
