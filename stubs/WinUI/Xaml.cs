// Stand-in for WinUI 3's FrameworkElement.RequestedTheme and ElementTheme, the only WinUI members
// the view models use; WinUI itself neither builds nor runs off Windows.
namespace Microsoft.UI.Xaml;

public enum ElementTheme { Default, Light, Dark }

public class FrameworkElement
{
    public ElementTheme RequestedTheme { get; set; }
}
