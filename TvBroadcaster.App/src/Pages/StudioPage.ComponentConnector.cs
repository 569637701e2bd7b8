using Microsoft.UI.Xaml.Markup;

namespace TvBroadcaster.App.Pages;

public sealed partial class StudioPage : IComponentConnector
{
}
