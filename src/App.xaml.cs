using System.Windows;

namespace ZalvoZa
{
    public partial class App : Application
    {
    }
}
