namespace Obtalix.Ui;

public static partial class BoqWindow
{
}
