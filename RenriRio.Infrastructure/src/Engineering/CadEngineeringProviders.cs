/*
 * Two CAD providers that differ only in display name and in the one file extension each accepts,
 * compared without regard to case and with its leading dot.
 */
namespace RenriRio.Infrastructure.Engineering;

public sealed class DwgEngineeringProvider : CadEngineeringProvider
{
    public override string Name => "DWG CAD";
    public override bool Supports(string extension) => extension.Equals(".dwg", StringComparison.OrdinalIgnoreCase);
}

public sealed class DxfEngineeringProvider : CadEngineeringProvider
{
    public override string Name => "DXF CAD";
    public override bool Supports(string extension) => extension.Equals(".dxf", StringComparison.OrdinalIgnoreCase);
}
