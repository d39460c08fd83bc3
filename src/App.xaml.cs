using System.Windows;

namespace EBD_Ixvito
{
    public partial class App : Application
    {
    }
}
