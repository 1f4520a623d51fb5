namespace AdsLib.My
{
    /// <summary>
    /// The Visual Basic "My" application and computer objects of a class library, handed out by
    /// MyProject.
    /// </summary>
    internal sealed class MyApplication : Microsoft.VisualBasic.ApplicationServices.ApplicationBase
    {
    }

    internal sealed class MyComputer : Microsoft.VisualBasic.Devices.Computer
    {
    }
}
