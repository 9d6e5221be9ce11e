namespace DrabeNor.Core;

/// <summary>
/// A release version such as "v1.6.0+abc"; the "v" and the build tail are ignored and missing
/// parts count as 0.
/// </summary>
public sealed class ProductVersion : IComparable<ProductVersion>
{
    private readonly Version value;

    private ProductVersion(Version value) => this.value = value;

    public static ProductVersion Parse(string text)
    {
        var core = text.Trim().Split('+')[0];
        if (core.StartsWith('v') || core.StartsWith('V')) core = core[1..];
        if (!Version.TryParse(core, out var version)) throw new FormatException("版本号格式无效：" + text);
        // Version leaves unparsed parts at -1, which would make "1.6" sort below "1.6.0". Raising
        // them to 0 makes the two equal.
        return new(new Version(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision)));
    }

    /// <summary>
    /// Null sorts below every version.
    /// </summary>
    public int CompareTo(ProductVersion? other) => other is null ? 1 : value.CompareTo(other.value);

    public override string ToString() => value.ToString();

    public static bool operator <(ProductVersion left, ProductVersion right) => left.CompareTo(right) < 0;
    public static bool operator >(ProductVersion left, ProductVersion right) => left.CompareTo(right) > 0;
    public static bool operator <=(ProductVersion left, ProductVersion right) => left.CompareTo(right) <= 0;
    public static bool operator >=(ProductVersion left, ProductVersion right) => left.CompareTo(right) >= 0;
}
