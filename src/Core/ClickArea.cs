/*
 * Keeps the page's latest reported click area and hides it once no report has come for longer than
 * StaleSeconds.
 */
namespace SoldeZo.Core;

/// <summary>
/// The click area a page last reported. An area not heard within
/// <see cref="StaleSeconds"/> counts as empty.
/// </summary>
internal sealed class ClickArea
{
    public const double StaleSeconds = 3;

    private HitArea _area = HitArea.Empty;
    private double _heardAt;

    public void Heard(HitArea area, double now)
    {
        _area = area;
        _heardAt = now;
    }

    public void Forget() => _area = HitArea.Empty;

    /// <summary>
    /// The test is strictly greater, so an area exactly three seconds old is still returned.
    /// </summary>
    public HitArea At(double now) =>
        now - _heardAt > StaleSeconds ? HitArea.Empty : _area;
}
