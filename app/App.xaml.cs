using System.Windows;

namespace ElteRel.App
{
    public partial class App : Application
    {
    }
}
