using System.Windows;

namespace Wc3gymnasium
{
    public partial class App : Application
    {
    }
}
