using System.Net.Mail;
using Windows.Storage;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Input;
using TvBroadcaster.App.Panels;
using TvBroadcaster.App.Services;
using TvBroadcaster.Core;
using TvBroadcaster.Media.Network;
using TvBroadcaster.Media.Video;

namespace TvBroadcaster.App.Pages;

public sealed partial class StudioPage : IComponentConnector
{
}
