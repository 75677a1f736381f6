namespace RenriRio.Core.UseCases;

/// <summary>Limits of the source register built from a workbook.</summary>
public static class RegisterBuilder
{
    /// <summary>The last cell a worksheet can hold: row 1,048,576, column 16,384 (XFD).</summary>
    public static readonly (int Row, int Column) MaxSupportedCoordinate = (1048576, 16384);
}
