using System.Windows;

namespace TrackMap3DExample
{
    public partial class App : Application
    {
    }
}
