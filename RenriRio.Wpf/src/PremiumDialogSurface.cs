using System.Windows.Controls;

namespace RenriRio.Wpf;

internal static class PremiumDialogSurface{internal static Grid Wrap(Border surface)
{var host=new Grid();var shadow=Shadow();shadow.HorizontalAlignment=System.Windows.HorizontalAlignment.Stretch;shadow.VerticalAlignment=System.Windows.VerticalAlignment.Stretch;host.Children.Add(shadow);host.Children.Add(surface);return host;}
internal static Border Shadow()=>new(){HorizontalAlignment=System.Windows.HorizontalAlignment.Center,VerticalAlignment=System.Windows.VerticalAlignment.Center,IsHitTestVisible=false,CornerRadius=new(15),Background=System.Windows.Media.Brushes.White,CacheMode=new System.Windows.Media.BitmapCache(),Effect=System.Windows.SystemParameters.HighContrast||System.Windows.Media.RenderCapability.Tier==0?null:new System.Windows.Media.Effects.DropShadowEffect{Color=System.Windows.Media.Color.FromRgb(29,45,65),BlurRadius=15,ShadowDepth=3,Opacity=.18}};}
