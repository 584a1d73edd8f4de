using System.Windows;

namespace TavoliAsztalPro;

public partial class App : Application
{
}
