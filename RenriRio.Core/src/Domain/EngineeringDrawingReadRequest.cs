/*
 * Holds the inputs for reading one engineering drawing as an immutable record: a file path,
 * optional page, layer and scale-calibration selections, and three size caps, with constructor and
 * Deconstruct sharing one order.
 */
namespace RenriRio.Core.Domain;

public sealed record EngineeringDrawingReadRequest
{
    /// <summary>
    /// Stores each argument as given without checks; the MaximumBytes default is 128 × 1024 × 1024
    /// = 134,217,728 bytes.
    /// </summary>
    public EngineeringDrawingReadRequest(
        string FilePath,
        IReadOnlyList<int>? Pages = null,
        IReadOnlyList<string>? Layers = null,
        IReadOnlyList<EngineeringScaleCalibration>? Calibrations = null,
        int MaximumEntities = 100_000,
        int MaximumPages = 12,
        long MaximumBytes = 128L * 1024L * 1024L)
    {
        this.FilePath = FilePath;
        this.Pages = Pages;
        this.Layers = Layers;
        this.Calibrations = Calibrations;
        this.MaximumEntities = MaximumEntities;
        this.MaximumPages = MaximumPages;
        this.MaximumBytes = MaximumBytes;
    }

    public string FilePath { get; init; }

    /// <summary>
    /// Record equality compares these lists by reference, so two requests with equal but separate
    /// page lists are unequal.
    /// </summary>
    public IReadOnlyList<int>? Pages { get; init; }

    public IReadOnlyList<string>? Layers { get; init; }

    public IReadOnlyList<EngineeringScaleCalibration>? Calibrations { get; init; }

    public int MaximumEntities { get; init; }

    public int MaximumPages { get; init; }

    public long MaximumBytes { get; init; }

    /// <summary>
    /// Returns values in constructor order, so a new property must go into both parameter lists.
    /// </summary>
    public void Deconstruct(
        out string FilePath,
        out IReadOnlyList<int>? Pages,
        out IReadOnlyList<string>? Layers,
        out IReadOnlyList<EngineeringScaleCalibration>? Calibrations,
        out int MaximumEntities,
        out int MaximumPages,
        out long MaximumBytes)
    {
        FilePath = this.FilePath;
        Pages = this.Pages;
        Layers = this.Layers;
        Calibrations = this.Calibrations;
        MaximumEntities = this.MaximumEntities;
        MaximumPages = this.MaximumPages;
        MaximumBytes = this.MaximumBytes;
    }
}
