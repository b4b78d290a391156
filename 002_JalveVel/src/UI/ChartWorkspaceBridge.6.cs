namespace JalveVel.UI;

public sealed partial class ChartWorkspaceBridge
{
}
