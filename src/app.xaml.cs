using System.Windows;

namespace test19xx
{
    public partial class App : Application
    {
    }
}
