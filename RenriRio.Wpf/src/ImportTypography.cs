using System.Windows.Media;
using RenriRio.Wpf.Services;

namespace RenriRio.Wpf;

/// <summary>Fonts of the BOQ import page: its titles and its helper text.</summary>
internal static class ImportTypography
{
    private static readonly FontFamily English = new("Segoe UI Semibold");
    private static readonly FontFamily Helper = new("Segoe UI");

    public static FontFamily Family(bool arabic) => arabic ? ArabicHeaderTypography.Family : English;

    public static FontFamily HelperFamily(bool arabic) => arabic ? ArabicHeaderTypography.Family : Helper;
}
