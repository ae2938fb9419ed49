using System.Windows;
namespace Rs232Tester;
public partial class App : Application
{
}
