using System.Windows.Controls;

namespace TavoliAsztalPro.Controls;

/// <summary>Az RdpTile RDP-területén látszik, amíg nincs élő kapcsolat.</summary>
public partial class VoidScene : UserControl
{
    public VoidScene()
    {
        InitializeComponent();
    }
}
